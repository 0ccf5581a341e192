-- What Insert_interactionAPIV2 needs on the production database: run once.
CREATE TYPE dbo.InteractionAPIV2Type AS TABLE (
    unique_id nvarchar(max),
    conversation_type nvarchar(max),
    ticket_number nvarchar(max),
    agent_email nvarchar(max),
    customer_email nvarchar(max),
    order_id nvarchar(max),
    customer_primary_mobile nvarchar(max),
    customer_secondary_mobile nvarchar(max),
    agent_name nvarchar(max),
    call_ucid nvarchar(max),
    call_datetime nvarchar(max),
    call_duration int,
    call_link nvarchar(max),
    ticket_link nvarchar(max),
    primary_disposition nvarchar(max),
    secondary_disposition nvarchar(max),
    tertiary_disposition nvarchar(max),
    lob nvarchar(max),
    campaign_type nvarchar(max),
    call_type nvarchar(max),
    hangup_by nvarchar(max),
    level_4 nvarchar(max),
    level_5 nvarchar(max),
    start_time nvarchar(max),
    end_time nvarchar(max)
);
GO
-- The table takes its columns, in order, from the table type, so the procedure's SELECT * fits it.
DECLARE @columns dbo.InteractionAPIV2Type;
SELECT * INTO dbo.InteractionAPIV2 FROM @columns;
GO
CREATE PROCEDURE dbo.Insert_interactionAPIV2
    @tblDisposition dbo.InteractionAPIV2Type READONLY
AS
BEGIN
    INSERT INTO dbo.InteractionAPIV2 SELECT * FROM @tblDisposition;
END
GO
