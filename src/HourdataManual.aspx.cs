/*
 * Fetches one clock hour of interaction records from an HTTP API, writes the raw reply to a log
 * file, and passes the records to a stored procedure as one table. The fetch runs on a new thread
 * started by the page's first load, or synchronously when the button posts back.
 * Interactionapiexec builds the time window and makes the request, CallLogFile records the reply,
 * and ConvertJsonToDataTable turns each record into a DataTable row and inserts the table over a
 * connection from OpenConnection. Failures are mailed through SendEmailError and SendEmail, with a
 * digit on the subject that names the catch that fired.
 */
using System;
using System.IO;
using System.Data;
using System.Configuration;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;

namespace ALRENIA
{
    public partial class HourdataManual : System.Web.UI.Page
    {
        /// <summary>
        /// Set on the first load of the page only; a postback (the button) fetches on the request.
        /// </summary>
        private Thread downloadThread;
        /// <summary>
        /// Opens a new connection from the dsn setting and hands it over open; the caller owns it
        /// and must close it. A failure to open propagates to the caller.
        /// </summary>
        public static SqlConnection OpenConnection()
        {
            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(dsn);
                connection.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return connection;
        }

        /// <summary>
        /// Read once, when the type initializes. The dsn app setting must exist, because ToString
        /// on a missing value throws and the page type then cannot load.
        /// </summary>
        static string dsn = System.Web.Configuration.WebConfigurationManager.AppSettings["dsn"].ToString();


        /// <summary>
        /// The thread is never joined, so the first response goes out without waiting for the API
        /// call or the insert.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                downloadThread = new Thread(Download);
                downloadThread.Start();
            }
        }
        /// <summary>
        /// Entry point for the thread that Page_Load starts.
        /// </summary>
        private void Download()
        {
            Interactionapiexec();
        }
        protected void Interactionapiexec()
        {
            try
            {
                var start = DateTime.Now;
                // The window is the whole clock hour two hours back. At 14:37 it runs from
                // 12:00:00 to 12:59:59, and at 01:10 it runs from 23:00:00 to 23:59:59 of the
                // previous day.
                var checkStamp = start.AddHours(-2);
                var startDate = checkStamp.ToString("yyyy-MM-dd HH") + ":00:00";
                var endDate = checkStamp.ToString("yyyy-MM-dd HH") + ":59:59";
                // The configured URL must already carry a query string, because the dates are
                // appended after '&'.
                var url = WebConfigurationManager.AppSettings["interactionApiUrl"] + "&start_date=" + startDate + "&end_date=" + endDate;
                string jsonResult = "";
                // ServicePointManager is process-wide, so this protocol set applies to every later
                // outgoing connection in the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Accept = "application/json; charset=utf-8";
                    // No timeout: a stalled reply blocks the worker thread indefinitely.
                    request.Timeout = Timeout.Infinite;
                    request.KeepAlive = true;
                    var response = request.GetResponse();
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        jsonResult = streamReader.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    // The appended digit shows which catch fired: 1 for the HTTP call, 7 for the
                    // conversion, and 6 for both the insert and this method's outer catch. After
                    // this catch, jsonResult stays empty.
                    string ErrorSubject = "Garvenix API Exection Error" + 1;
                    string emailBody = ex.ToString();
                    SendEmailError(ErrorSubject, emailBody);
                }
                // An empty reply deserializes to null, so a failed fetch logs and inserts nothing.
                dynamic results = JsonConvert.DeserializeObject(jsonResult);
                if (!object.ReferenceEquals(null, results))
                {
                    // Expects a JSON array whose first element holds "interaction_details". Any
                    // other shape throws, and the outer catch mails it.
                    if (results[0]["interaction_details"] != null)
                    {
                        // The raw reply is on disk before conversion starts, so it survives a
                        // failed insert.
                        CallLogFile(jsonResult);
                        ConvertJsonToDataTable(jsonResult);
                    }

                }
            }
            catch (Exception ex)
            {
                string ErrorSubject = "Garvenix API Exection Error" + 6;
                string emailBody = ex.ToString();
                // On the worker thread an exception thrown here would end the whole process.
                try { SendEmailError(ErrorSubject, emailBody); } catch (Exception) { }
            }


        }
        /// <summary>
        /// Static, so one lock covers every page instance, request threads and background threads
        /// alike.
        /// </summary>
        static readonly object logFileLock = new object();
        /// <summary>
        /// Writes the raw reply under a name stamped to the second. Two calls within the same
        /// second, from any thread, append to one file instead of creating a second one.
        /// </summary>
        public void CallLogFile(String strvalue)
        {
            lock (logFileLock)
            {
                StreamWriter sw;

                string logFolder = WebConfigurationManager.AppSettings["logFolder"];
                // The name holds the local time to the second in yyyyMMddHHmmss form. The
                // logFolder setting must name an existing folder: StreamWriter creates no
                // directories, and the resulting exception reaches Interactionapiexec's outer
                // catch, which skips the insert.
                var subPath = DateTime.Now.ToString("yyyyMMddHHmmss") + "_HoursLogCall";
                var fileName = subPath + ".txt";
                var fullPath = Path.Combine(logFolder, fileName);
                if (!File.Exists(fullPath))
                {
                    sw = new StreamWriter(fullPath);
                }
                else
                {
                    sw = File.AppendText(fullPath);
                }
                sw.WriteLine("Data Time:" + DateTime.Now);
                sw.WriteLine("DATA:" + strvalue);
                sw.Close();
            }


        }
        /// <summary>
        /// Parses the reply again, builds one row for each element of interaction_details, and
        /// sends the whole table in a single stored-procedure call. A blank string does nothing.
        /// </summary>
        private void ConvertJsonToDataTable(String jsonString)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(jsonString))
                {
                    dynamic array = JsonConvert.DeserializeObject(jsonString);
                    var interactionDetails = array[0]["interaction_details"];
                    // Create a new DataTable.
                    DataTable dt = new DataTable();
                    // Each value is stored by column name, so these names must match the JSON
                    // property names. The order must match the procedure's table type, because a
                    // DataTable parameter is mapped by position.
                    dt.Columns.Add("unique_id", typeof(string));
                    dt.Columns.Add("conversation_type", typeof(string));
                    dt.Columns.Add("ticket_number", typeof(string));
                    dt.Columns.Add("agent_email", typeof(string));
                    dt.Columns.Add("customer_email", typeof(string));
                    dt.Columns.Add("order_id", typeof(string));
                    dt.Columns.Add("customer_primary_mobile", typeof(string));
                    dt.Columns.Add("customer_secondary_mobile", typeof(string));
                    dt.Columns.Add("agent_name", typeof(string));
                    dt.Columns.Add("call_ucid", typeof(string));
                    dt.Columns.Add("call_datetime", typeof(string));
                    // This is the only integer column. A string such as "125" converts on
                    // assignment, while "12.5" fails and the cell stays DBNull.
                    dt.Columns.Add("call_duration", typeof(int));
                    dt.Columns.Add("call_link", typeof(string));
                    dt.Columns.Add("ticket_link", typeof(string));
                    dt.Columns.Add("primary_disposition", typeof(string));
                    dt.Columns.Add("secondary_disposition", typeof(string));
                    dt.Columns.Add("tertiary_disposition", typeof(string));
                    dt.Columns.Add("lob", typeof(string));
                    dt.Columns.Add("campaign_type", typeof(string));
                    dt.Columns.Add("call_type", typeof(string));
                    dt.Columns.Add("hangup_by", typeof(string));
                    dt.Columns.Add("level_4", typeof(string));
                    dt.Columns.Add("level_5", typeof(string));
                    dt.Columns.Add("start_time", typeof(string));
                    dt.Columns.Add("end_time", typeof(string));

                    foreach (var item in interactionDetails)
                    {
                        // Each property of the element becomes one "key": value fragment, so a
                        // comma or a brace inside a value stays in it. A JSON null is left out,
                        // so its cell stays DBNull.
                        string[] fragments = ((JToken)item).Children<JProperty>()
                            .Where(p => p.Value.Type != JTokenType.Null).Select(p => p.ToString()).ToArray();
                        DataRow row = dt.NewRow();

                        foreach (var fragment in fragments)
                        {
                            try
                            {
                                // For the fragment "lob": "Retail", the first colon is at index 5.
                                // The key is the text before the quote ahead of that colon, which
                                // gives lob once quotes are removed. The value is everything after
                                // the colon with every double quote removed and the result
                                // trimmed, which gives Retail.
                                var colonIndex = fragment.IndexOf(":");
                                string key = fragment.Substring(0, colonIndex - 1).Replace("\"", "").Trim();
                                string value = fragment.Substring(colonIndex + 1).Replace("\"", "").Trim();
                                // A key with no matching column, or a value the column rejects,
                                // throws here, and the empty catch drops only that field.
                                row[key] = value;

                            }
                            catch (Exception)
                            {

                            }


                        }

                        // The row is added even when every field was dropped.
                        dt.Rows.Add(row);

                    }


                    // conn stays null if opening fails, which is why the finally block checks it.
                    SqlConnection conn = null;
                    try
                    {
                        conn = OpenConnection();

                        using (SqlCommand cmd = new SqlCommand("Insert_interactionAPIV2"))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Connection = conn;
                            // Zero removes the command timeout, so the insert may run as long as
                            // the database needs.
                            cmd.CommandTimeout = 0;
                            // The table is sent as one table-valued parameter, so the hour's rows
                            // go in a single round trip.
                            cmd.Parameters.AddWithValue("@tblDisposition", dt);
                            cmd.ExecuteNonQuery();
                            conn.Close();
                        }

                    }
                    catch (Exception ex)
                    {
                        // If this mail throws, the outer catch mails the new exception with 7. If
                        // that mail throws as well, Interactionapiexec's outer catch takes it.
                        string ErrorSubject = "Garvenix API Exection Error" + 6;
                        string emailBody = ex.ToString();
                        SendEmailError(ErrorSubject, emailBody);
                    }
                    finally
                    {
                        // close the database connection.
                        if (conn != null)
                        {
                            conn.Close();
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                string ErrorSubject = "Garvenix API Exection Error" + 7;
                string emailBody = ex.ToString();
                SendEmailError(ErrorSubject, emailBody);
            }
        }
        /// <summary>
        /// Wraps the exception text in a one-cell HTML table and sends it to a fixed recipient. A
        /// failure in SendEmail propagates to the calling catch.
        /// </summary>
        private void SendEmailError(string subject, string body)
        {
            Email email = new Email();
            email.From = "noreply@alerts.example";
            email.DisplayName = "noreply";
            email.Password = "SMTP_PASSWORD";
            email.To = "support@alerts.example";
            email.Body = "<table>\r\n<tr>\r\n<td>\r\nDear All,\r\n<br> \r\n <br>" + body + "\r\n\r\n<br> \r\n\r\n <br>\r\nRegards,\r\n<br> \r\n\r\n\r\nTeam ACE\r\n</td>\r\n</tr>\r\n</table>";
            email.Subject = subject;
            SendEmail(email);
        }
        /// <summary>
        /// Holds the message fields that SendEmail reads. AttachList entries are file paths, read
        /// through ToString.
        /// </summary>
        public class Email
        {
            string from = null;
            string to = null;
            string subject = null;
            string body = null;

            ArrayList attachList = new ArrayList();

            string displayname = null;
            string password = null;

            public string From
            {
                get
                {
                    return from;
                }
                set
                {
                    from = value;
                }
            }

            public string To
            {
                get
                {
                    return to;
                }
                set
                {
                    to = value;
                }
            }

            public string Subject
            {
                get
                {
                    return subject;
                }
                set
                {
                    subject = value;
                }
            }

            public string Body
            {
                get
                {
                    return body;
                }
                set
                {
                    body = value;
                }
            }

            public ArrayList AttachList
            {
                get
                {
                    return attachList;
                }
                set
                {
                    attachList = value;
                }
            }
            public string DisplayName
            {
                get
                {
                    return displayname;
                }
                set
                {
                    displayname = value;
                }
            }
            public string Password
            {
                get
                {
                    return password;
                }
                set
                {
                    password = value;
                }
            }
        }

        /// <summary>
        /// Sends through the SMTP server on localhost, port 25, logging in with From and Password.
        /// To may hold several comma-separated addresses. Any exception propagates to the caller.
        /// </summary>
        public void SendEmail(Email email)
        {
            SmtpClient SmtpServer = new SmtpClient();
            MailMessage mail = new MailMessage();

            try
            {
                string smtpServer = "localhost";
                int port = 25;
                SmtpServer.Host = smtpServer;
                SmtpServer.Port = port;
                MailAddress NoReply = new MailAddress(email.From, email.DisplayName);

                mail.From = NoReply;
                mail.To.Add(email.To);
                mail.Subject = email.Subject;
                mail.Body = email.Body;
                mail.IsBodyHtml = true;
                if (email.AttachList != null && email.AttachList.Count > 0)
                {
                    // Each attachment opens its file here, so a missing path throws before
                    // anything is sent.
                    for (int i = 0; i <= email.AttachList.Count - 1; i++)
                    {
                        Attachment attachment;
                        attachment = new Attachment(email.AttachList[i].ToString());
                        mail.Attachments.Add(attachment);
                    }
                }

                SmtpServer.Credentials = new System.Net.NetworkCredential(email.From, email.Password);

                SmtpServer.Send(mail);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Disposing releases attachment file handles and the SMTP connection, also when Send fails.
                mail.Dispose();
                SmtpServer.Dispose();
            }
        }

        /// <summary>
        /// Runs the fetch synchronously on the request thread. Page_Load starts no background
        /// fetch on a postback, so a click fetches the hour once.
        /// </summary>
        protected void Button1_Click(object sender, EventArgs e)
        {
            Interactionapiexec();
        }
    }
}
