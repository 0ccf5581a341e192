<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="HourdataManual.aspx.cs" Inherits="ALRENIA.HourdataManual" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>HourdataManual</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:TextBox ID="TextBox1" runat="server"></asp:TextBox>
        <asp:TextBox ID="TextBox2" runat="server"></asp:TextBox>
        <asp:Button ID="Button1" runat="server" Text="Button" OnClick="Button1_Click" />
    </form>
</body>
</html>
