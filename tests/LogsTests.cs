/*
 * Posts crash reports and logins to the site, then checks the mails written to the pickup folder
 * and the Logs pages that list errors, top logs and logins.
 */
namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;

    public class LogsTests
    {
        /// <summary>
        /// The folder where sent mail lands as .eml files, under the site's root.
        /// </summary>
        private static readonly string MailFolder = Path.Combine(Site.WebRoot, "App_Data", "mail");

        private static string CrashReport(string stackTrace)
        {
            return Site.Post("Logs/Log", "ANDROID_VERSION", "13", "BRAND", "Pixel", "DEVICE_ID", "d-1", "STACK_TRACE", stackTrace,
                "LOGCAT", "logcat", "USER_EMAIL", "user@mail.example", "BUILD", "b-7", "CUSTOM_DATA", "custom", "REPORT_ID", "r-1");
        }

        [Fact]
        public void Log_MailsTheReportToTheDeveloper_AndErrorsAndTopLogsShowIt()
        {
            var stackTrace = Site.Unique("NullPointerException at Album.<init>");
            Assert.Equal("OK", CrashReport(stackTrace));

            // Single also asserts that the report was mailed exactly once, since the stack trace
            // text is unique.
            var mail = Directory.GetFiles(MailFolder, "*.eml").Select(File.ReadAllText).Single(m => m.Contains(stackTrace));
            Assert.Contains("To: developer@mailer.example", mail);
            Assert.Contains("ANDROID_VERSION: 13 BRAND:Pixel DEVICE_ID: d-1 STACK_TRACE:" + stackTrace + " LOGCAT:logcat USER_EMAIL:user@mail.example BUILD: b-7 CUSTOM_DATA: custom", mail);
            // The Errors page shows the trace HTML-encoded and with each space turned into <br>,
            // while TopLogs keeps the spaces.
            var shown = stackTrace.Replace("<", "&lt;").Replace(">", "&gt;");
            Assert.Contains(shown.Replace(" ", "<br>"), Site.Get("Logs/Errors"));
            Assert.Contains(shown, Site.Get("Logs/TopLogs"));
        }

        [Fact]
        public void Log_WhenTheMailCannotBeSent_KeepsTheMinimalLog()
        {
            var stackTrace = Site.Unique("OutOfMemoryError");
            var moved = MailFolder + ".moved";
            // Moving the folder away makes the delivery fail. The finally block puts it back even
            // if the assertion throws, so later tests still find it.
            Directory.Move(MailFolder, moved);
            try
            {
                Assert.Equal("OK", CrashReport(stackTrace));
            }
            finally
            {
                Directory.Move(moved, MailFolder);
            }

            var errors = Site.Get("Logs/Errors");
            Assert.Contains("MINIMAL", errors);
            Assert.Contains("STACK_TRACE:" + stackTrace.Replace(" ", "<br>"), errors);
            // The failed send left no mail for this report, only the MINIMAL entry on the Errors
            // page.
            Assert.DoesNotContain(Directory.GetFiles(MailFolder, "*.eml").Select(File.ReadAllText), m => m.Contains(stackTrace));
        }

        [Fact]
        public void Login_AnswersOK_AndLoginsShowsIt_ButErrorsDoesNot()
        {
            // Spaces are removed so the unique text can be used as an e-mail address.
            var email = Site.Unique("someone") .Replace(" ", "") + "@mail.example";
            Assert.Equal("OK", Site.Post("User/Login", "userID", "12", "email", email, "fullName", "Some One", "platform", "android"));

            Assert.Contains("email=" + email + ",", Site.Get("Logs/Logins"));
            Assert.DoesNotContain(email, Site.Get("Logs/Errors"));
        }
    }
}
