using System;
using System.Collections;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Net.Mime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// Builds the SAT mails from their templates and sends them through System.Net.Mail (web.config's mailSettings).
    /// </summary>
    public class MailHelper
    {
        /// <summary>
        /// Pattern (a regular expression such as \%USERNAME\%) → the value put in its place.
        /// </summary>
        public Hashtable MailValues { get; set; }

        /// <summary>
        /// The logo linked into HTML mails as the resource Logo.
        /// </summary>
        public FileInfo ImageLogoFile { get; set; }

        /// <summary>
        /// The template file's text with each MailValues pattern replaced.
        /// </summary>
        public string GetMailContentFromTemplate(string templateFile)
        {
            string content = File.ReadAllText(templateFile);

            // MailValues must be set, or this throws. Hashtable order is not defined, so no
            // pattern may rely on another running first.
            foreach (DictionaryEntry value in MailValues)
            {
                // A null value becomes an empty string.
                string replacement = Convert.ToString(value.Value);
                // An evaluator is used, so a '$' in the value is inserted literally instead of
                // read as a group substitution.
                content = Regex.Replace(content, (string)value.Key, m => replacement);
            }
            return content;
        }

        public void SendMessage(string From, string To, string Cc, string Bcc, string Subject, string Body, bool SendMeCopy, bool HighPriority)
        {
            using (MailMessage message = new MailMessage())
            {
                bool html = Configuration.MailContent.EmailTemplateFormat == EmailTemplateFormatTypes.HTML;

                message.From = new MailAddress(From);
                AddAddresses(message.To, To);
                AddAddresses(message.CC, Cc);
                AddAddresses(message.Bcc, Bcc);
                if (SendMeCopy)
                {
                    // The sender's copy goes to CC, so the other recipients can see it.
                    AddAddresses(message.CC, From);
                }
                message.Subject = Subject;
                message.Priority = HighPriority ? MailPriority.High : MailPriority.Normal;
                message.IsBodyHtml = html;

                if (html && !Configuration.MailContent.RemoveImageLogoAttachment && ImageLogoFile != null)
                {
                    // A plain-text alternative first: Mono's SmtpClient drops the linked resources of a lone alternate view.
                    message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(Regex.Replace(Body, "<[^>]+>", ""), null, MediaTypeNames.Text.Plain));
                    AlternateView view = AlternateView.CreateAlternateViewFromString(Body, null, MediaTypeNames.Text.Html);
                    LinkedResource logo = new LinkedResource(ImageLogoFile.FullName, "image/png");
                    // HTML bodies reach the image through cid:Logo, so this id must match them.
                    logo.ContentId = "Logo";
                    view.LinkedResources.Add(logo);
                    message.AlternateViews.Add(view);
                }
                else
                {
                    // Without the logo, the body goes out as is, as HTML or plain text according
                    // to IsBodyHtml.
                    message.Body = Body;
                }

                using (SmtpClient client = CreateClient())
                {
                    client.Send(message);
                }
            }
        }

        /// <summary>
        /// Sends the message PasswordEmailOffset seconds from now.
        /// </summary>
        public void SendMessageAsync(string From, string To, string Cc, string Bcc, string Subject, string Body, bool SendMeCopy, bool HighPriority)
        {
            // This returns at once and the caller never learns of a failure. Errors only reach the
            // log, and a zero offset sends right away on the thread pool.
            Task.Delay(TimeSpan.FromSeconds(Configuration.Adhoc.PasswordEmailOffset)).ContinueWith(t =>
            {
                try
                {
                    SendMessage(From, To, Cc, Bcc, Subject, Body, SendMeCopy, HighPriority);
                }
                catch (Exception ex)
                {
                    GlobalFunction.Log(String.Format("Delayed e-mail to {0} failed: {1}", To, ex.Message), LogLevelTypes.Error);
                }
            });
        }

        /// <summary>
        /// A client set up by web.config's mailSettings. Mono's SmtpClient doesn't read them, so they are applied here;
        /// a relative pickup folder is taken from the application's folder.
        /// </summary>
        private static SmtpClient CreateClient()
        {
            SmtpClient client = new SmtpClient();
            SmtpSection smtp = System.Configuration.ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;

            if (smtp != null && smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                client.DeliveryMethod = smtp.DeliveryMethod;
                // Path.Combine keeps an absolute configured folder unchanged.
                client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, smtp.SpecifiedPickupDirectory.PickupDirectoryLocation);
                // The pickup folder must exist before Send, and this call does nothing if it
                // already exists.
                Directory.CreateDirectory(client.PickupDirectoryLocation);
            }
            else if (smtp != null && !String.IsNullOrEmpty(smtp.Network.Host))
            {
                // With no host configured, the client keeps its defaults.
                client.Host = smtp.Network.Host;
                client.Port = smtp.Network.Port;
            }
            return client;
        }

        private static void AddAddresses(MailAddressCollection addresses, string list)
        {
            // Addresses may be separated by ';' or ','. A null list adds nothing.
            foreach (string address in (list ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (address.Trim().Length > 0)
                {
                    // An address that cannot be parsed throws here and stops the send.
                    addresses.Add(address.Trim());
                }
            }
        }
    }
}
