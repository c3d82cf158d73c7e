/*
 * Receives crash reports posted by an Android client, writes them to the trace log and mails the
 * formatted text through SendGrid over SMTP. It also renders rows of the WAWSAppLogTable storage
 * table as HTML fragments. Log answers "OK" whether mailing succeeds or it falls back to tracing
 * just the stack trace. The three read actions share one pattern: read the storage connection
 * string from configuration, open a table service context, filter LogRow entities, and append one
 * HTML-encoded paragraph per row followed by a rule. TopLogs filters by partition key from six
 * hours back, while Errors and Logins filter by level over the last day.
 */
namespace PicApp1.Controllers
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Web;
    using PicApp1.Models;
    using System.Data.Services.Client;
    using Microsoft.WindowsAzure.StorageClient;
    using Microsoft.WindowsAzure;
    using System.Web.Mvc;
    using System.Net.Mail;
    using System.Net;
    using SendGridMail;
    using SendGridMail.Transport;

    public class LogsController : Controller
    {

        /// <summary>
        /// Request validation is off so crash text containing angle brackets, as stack traces and
        /// logcat output often do, still binds to the model instead of being rejected.
        /// </summary>
        [ValidateInput(false)]
        public string Log(LogModel logMessage)
        {

            try
            {
                System.Diagnostics.Trace.TraceError("================ User Crash Log =============" + Environment.NewLine);
               

                // All fields are flattened into one line that serves as both the trace entry and
                // the mail body; a null field formats as empty text.
                var all = string.Format("ANDROID_VERSION: {0} BRAND:{1} DEVICE_ID: {2} STACK_TRACE:{3} LOGCAT:{4} USER_EMAIL:{5} BUILD: {6} CUSTOM_DATA: {7}",
                  logMessage.ANDROID_VERSION, logMessage.BRAND, logMessage.DEVICE_ID, logMessage.STACK_TRACE, logMessage.LOGCAT, logMessage.USER_EMAIL, logMessage.BUILD, logMessage.CUSTOM_DATA);

                System.Diagnostics.Trace.TraceError(all);

                ////send email
                var sendgrid = SendGrid.GetInstance();
                sendgrid.AddTo(@"developer@mailer.example");
                sendgrid.From = new MailAddress("noreply@mailer.example", "PicAround Team");
                sendgrid.Subject = "User Exception Android!";
                sendgrid.Text = all;

                var credentials = new NetworkCredential("SENDGRID_USERNAME", "SENDGRID_PASSWORD");
                var transportSMTP = SMTP.GetInstance(credentials, "smtp.sendgrid.net", 25);  //!: azure workers listen to port 25; thus, use SMTP's standart port 25 (no need to define it as in example)
                // Delivery is synchronous, so a network or authentication failure throws here and
                // lands in the catch below.
                transportSMTP.Deliver(sendgrid);

                return "OK";
            }
            catch 
            {
                // Any failure above, including mail delivery, ends here; only the stack trace is
                // traced again so the crash is still recorded, and the client still gets "OK".
                System.Diagnostics.Trace.TraceError("================ MINIMAL User Crash Log =============" + Environment.NewLine);
                var all = string.Format("STACK_TRACE:{0}",
                 logMessage.STACK_TRACE);

                System.Diagnostics.Trace.TraceError(all);
                return "OK";
            }
        }

        public string TopLogs()
        {
            var now = DateTime.Now;
            var sixhourago = now.AddHours(-6);
            var sixhourago_UTC = sixhourago.ToUniversalTime();
            // The key is the four-digit year followed by month, day and hour, each zero-padded to
            // two digits, all in UTC; for example month 3, day 5 and hour 9 give the year followed
            // by "030509".
            string datekey1 = sixhourago_UTC.Year.ToString() + sixhourago_UTC.Month.ToString().PadLeft(2, '0') + sixhourago_UTC.Day.ToString().PadLeft(2, '0') + sixhourago_UTC.Hour.ToString().PadLeft(2, '0');

            string connectionstring = CloudConfigurationManager.GetSetting("StorageConnectionString");
            CloudStorageAccount acc = CloudStorageAccount.Parse(connectionstring);
            TableServiceContext context = acc.CreateCloudTableClient().GetDataServiceContext();
            // Fixed width and zero padding make string order match time order, so CompareTo keeps
            // partitions whose key sorts after the cutoff hour string.
            var query = context.CreateQuery<LogRow>("WAWSAppLogTable").Where(r => r.PartitionKey.CompareTo(datekey1) > 0);

            // ToList runs the table query; the newest-first ordering then happens in memory.
            var list = query.ToList().OrderByDescending(r => r.Timestamp);
            list.Reverse();
            var sb = new StringBuilder();
            foreach (var l in list)
            {
                // Only the message is HTML-encoded, so log text shows literally instead of being
                // read as markup.
                sb.AppendLine("<p>" + "<b>" + l.Timestamp + "</b>" + " : " + HttpUtility.HtmlEncode(l.Message) + "</p>");
                sb.AppendLine("<hr><br>");
            }
            return sb.ToString();
        }

        public string Errors()
        {
            string connectionstring = CloudConfigurationManager.GetSetting("StorageConnectionString");
            CloudStorageAccount acc = CloudStorageAccount.Parse(connectionstring);
            TableServiceContext context = acc.CreateCloudTableClient().GetDataServiceContext();
            // Selects error-level rows whose Timestamp falls after one day before DateTime.Now.
            var query = context.CreateQuery<LogRow>("WAWSAppLogTable").Where(l => l.Level == "Error" && l.Timestamp > DateTime.Now.AddDays(-1));
            var sb = new StringBuilder();

            var list50 = query.ToList().OrderByDescending(r => r.Timestamp);
            foreach (var l in query)
            {
                // Encoding happens before spaces become <br>, so the inserted breaks stay as
                // markup while the message's own characters remain escaped.
                sb.AppendLine("<p>" + l.Timestamp + ":    " + HttpUtility.HtmlEncode(l.Message).Replace(" ", "<br>") + "</p>");
                sb.AppendLine("<hr><br>");
            }
            return sb.ToString();
        }

        public string Logins()
        {
            string connectionstring = CloudConfigurationManager.GetSetting("StorageConnectionString");
            CloudStorageAccount acc = CloudStorageAccount.Parse(connectionstring);
            TableServiceContext context = acc.CreateCloudTableClient().GetDataServiceContext();
            // Same as Errors, but for warning-level rows of the last day.
            var query = context.CreateQuery<LogRow>("WAWSAppLogTable").Where(l => l.Level == "Warning" && l.Timestamp > DateTime.Now.AddDays(-1));
            var sb = new StringBuilder();

            var list50 = query.ToList().OrderByDescending(r => r.Timestamp);
            foreach (var l in query)
            {
                sb.AppendLine("<p>" + l.Timestamp + ":    " + HttpUtility.HtmlEncode(l.Message).Replace(" ", "<br>") + "</p>");
                sb.AppendLine("<hr><br>");
            }
            return sb.ToString();
        }
    }
}
