/*
 * Builds and sends one mail message over SMTP using the server's mail settings, either to the
 * configured alert recipients or to an address list the caller supplies. Callers set Subject and
 * Body (HTML by default), then call Send or SendBackupEmail. Both go through one private path that
 * checks the settings, validates every recipient and rejects a blank subject or body. That path
 * reports the outcome as a bool instead of throwing.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Text;
using NLog;
using SolsaVan.Settings;

namespace SolsaVan.Services
{
    public class EmailMessage
    {
        private readonly static ILogger _logger = LogManager.GetCurrentClassLogger();

        private ServerSettings _settings;

        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsBodyHtml { get; set; }

        public EmailMessage(ServerSettings settings)
        {
            _settings = settings;
            IsBodyHtml = true;
        }

        public bool SendBackupEmail(string emailAddress)
        {
            return SendEmail(emailAddress);
        }

        /// <summary>
        /// The settings hold recipients separated by semicolons. They are rejoined with commas
        /// because both MailAddressCollection.Add and the validation in SendEmail split on commas.
        /// </summary>
        public bool Send()
        {
            string emailAddress = string.Join(",", _settings.AlertDefaultEmailSplit);
            return SendEmail(emailAddress);
        }

        private bool EmailAddressLooksValid(string emailAddress)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(emailAddress);
                // Comparing the parsed Address with the input rejects strings that parse but hold
                // more than a bare address, such as a display name followed by an angle-bracketed
                // address. Any parse exception also counts as invalid.
                return addr.Address == emailAddress;
            }
            catch
            {
                return false;
            }
        }

        private bool SendEmail(string emailAddress)
        {
            bool success = false;

            // When this check fails, nothing is logged here and false is returned, because
            // EmailSettingsLookValid logs each missing value itself.
            if (_settings.EmailSettingsLookValid())
            {
                if (false == emailAddress.Split(',').All(EmailAddressLooksValid))
                {
                    _logger.Error("Email address does not look valid. Cannot send message.");
                    return false;
                }
                if (string.IsNullOrEmpty(Subject))
                {
                    _logger.Error("Email subject cannot be blank. Cannot send message.");
                    return false;
                }
                if (string.IsNullOrEmpty(Body))
                {
                    _logger.Error("Email body cannot be empty. Cannot send message.");
                    return false;
                }

                // An empty configured sender name falls back to a fixed display name. The sender
                // address itself has already been checked as non-empty by EmailSettingsLookValid.
                using var email = new System.Net.Mail.MailMessage()
                {
                    From = new MailAddress(_settings.SmtpFromAddress, string.IsNullOrEmpty(_settings.SmtpFromName) ? "PriraTor Authority Server" : _settings.SmtpFromName),
                    Subject = Subject,
                    IsBodyHtml = IsBodyHtml,
                    Body = Body,
                };

                email.To.Add(emailAddress);

                using var smtpClient = new SmtpClient(_settings.SmtpServer, _settings.SmtpPort)
                {
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                };

                // Credentials, and with them SSL, are used only when a username is configured.
                // With no username the message goes out unauthenticated and without SSL.
                if (!string.IsNullOrEmpty(_settings.SmtpUsername))
                {
                    smtpClient.Credentials = new System.Net.NetworkCredential(_settings.SmtpUsername, _settings.SmtpPassword);
                    smtpClient.EnableSsl = true;
                }

                // Only the transport call is guarded. Transport errors are logged with the subject
                // and become false, while validation failures have already returned early.
                try
                {
                    smtpClient.Send(email);
                    success = true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to send email message with subject '{0}'", Subject);
                }
            }
            return success;
        }

        static public bool SendTestEmail(ServerSettings settings)
        {
            var email = new EmailMessage(settings)
            {
                Subject = "Test message from PriraTor Authority Server on " + CommonFunctions.GetServerNameWithDomain(),
            };

            var sb = new StringBuilder("<p><b>Test message from PriraTor Authority Server on " + CommonFunctions.GetServerNameWithDomain() + "</b></p>");
            sb.AppendLine("<p>Sent at " + DateTime.Now.ToString() + "</p>");
            email.Body = sb.ToString();

            if (email.Send())
            {
                _logger.Info("Sent test email message to '{0}'", settings.AlertDefaultEmail);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
