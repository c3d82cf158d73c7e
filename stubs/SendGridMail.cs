// Stand-in for SendGridMail 1.x, which no registry serves: the message is sent through System.Net.Mail, so that
// Web.config's mail settings decide where it goes (here a pickup folder, relative to the site's root).

namespace SendGridMail
{
    using System.Collections.Generic;
    using System.Net.Mail;

    public class SendGrid
    {
        internal readonly List<string> To = new List<string>();

        public static SendGrid GetInstance()
        {
            return new SendGrid();
        }

        public MailAddress From { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }

        public void AddTo(string address)
        {
            To.Add(address);
        }
    }
}

namespace SendGridMail.Transport
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Net.Configuration;
    using System.Net.Mail;

    public class SMTP
    {
        private readonly NetworkCredential _credentials;
        private readonly string _host;
        private readonly int _port;

        private SMTP(NetworkCredential credentials, string host, int port)
        {
            _credentials = credentials;
            _host = host;
            _port = port;
        }

        public static SMTP GetInstance(NetworkCredential credentials, string host, int port)
        {
            return new SMTP(credentials, host, port);
        }

        public void Deliver(SendGrid message)
        {
            using (var mail = new MailMessage { From = message.From, Subject = message.Subject, Body = message.Text })
            using (var client = new SmtpClient(_host, _port) { Credentials = _credentials })
            {
                message.To.ForEach(mail.To.Add);
                // Mono's SmtpClient does not read the delivery method of the mail settings: take it from them here.
                var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    client.DeliveryMethod = settings.DeliveryMethod;
                    client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings.SpecifiedPickupDirectory.PickupDirectoryLocation);
                }
                client.Send(mail);
            }
        }
    }
}
