using System;
using System.Linq;
using System.Threading;
using System.Web;
using Xunit;

namespace SAT.Tests
{
    /// <summary>What each e-mail behaviour and format sends, through EFTAdhoc.sendEmailNotifications and MailHelper.</summary>
    public class MailTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Local is reset before each one and the
        /// mail indexes below count only this test's mails.
        /// </summary>
        public MailTests()
        {
            Local.Reset();
        }

        private static string[] FinishedAccount()
        {
            // account[0] is the user name and account[1] the password. Sending works only on a
            // finished account.
            string[] account = Local.NewAccount();
            Local.Finish(account[0]);
            return account;
        }

        /// <summary>
        /// Each expected mail is written as "from&gt;to:text", and mails are separated by commas in
        /// send order. "bob&gt;ann:Password: " means one mail from bob to ann that contains
        /// "Password: ". The text may hold neither ':' nor ','.
        /// </summary>
        [Theory]
        [InlineData("UsernameAndPasswordInOneEmailToRecipient", "bob>ann:Password: ")]
        [InlineData("UsernameAndPasswordInSeperateEmailsToRecipient", "bob>ann:comes in another,bob>ann:The password of")]
        [InlineData("UsernameAndPasswordInSeperateEmailsToSender", "sat>bob:comes in another,sat>bob:The password of")]
        [InlineData("UsernameToRecipientAndPasswordToSender", "bob>ann:comes in another,sat>bob:The password of")]
        [InlineData("SingleClickAuthentication", "bob>ann:wtcQID=")]
        public void EachBehaviourSendsItsMails(string behaviour, string expected)
        {
            string[] account = FinishedAccount();
            using (Local.Setting("EmailBehavior", behaviour)) Local.Send(account);

            string[] mails = Local.Mails().ToArray();
            string[] wanted = expected.Split(',');
            // Comparing the counts first makes an extra or a missing mail fail the test, not just
            // a wrong one.
            Assert.Equal(wanted.Length, mails.Length);
            for (int i = 0; i < wanted.Length; i++)
            {
                string[] parts = wanted[i].Split(':');
                string[] route = parts[0].Split('>');
                Assert.Contains("From: " + route[0], mails[i]);
                Assert.Contains("To: " + route[1], mails[i]);
                Assert.Contains(parts[1], mails[i]);
            }
            if (behaviour == "SingleClickAuthentication")
            {
                // The link carries Base64 of "user:password", URL-encoded because Base64 can hold
                // '+', '/' and '='. For example, "ab:cd" gives "YWI6Y2Q=", which becomes
                // "YWI6Y2Q%3d".
                string token = HttpUtility.UrlEncode(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(account[0] + ":" + account[1])));
                Assert.Contains("https://localhost/?wtcQID=" + token, mails[0]);
            }
        }

        [Fact]
        public void FormatsAndLogo()
        {
            // Each format gets its own account, so mails[0..2] follow the send order below.
            string[] html = FinishedAccount(), noLogo = FinishedAccount(), plain = FinishedAccount();

            Local.Send(html);
            using (Local.Setting("RemoveImageLogoAttachment", "true")) Local.Send(noLogo);
            using (Local.Setting("EmailTemplateFormat", "TextPlain")) Local.Send(plain);

            string[] mails = Local.Mails().ToArray();
            Assert.Contains("<img src='cid:Logo'>", mails[0]);
            Assert.Contains("content-ID: <Logo>", mails[0]);
            // The HTML body shows the password HTML-encoded, while the plain-text body at mails[2]
            // shows it as is.
            Assert.Contains("Password: " + HttpUtility.HtmlEncode(html[1]), mails[0]);
            Assert.DoesNotContain("Logo", mails[1]);
            Assert.Contains("Content-Type: text/html", mails[1]);
            Assert.Contains("Content-Type: text/plain", mails[2]);
            Assert.Contains("Password: " + plain[1], mails[2]);
            // Removing '\r' lets the line-end check match CRLF and LF bodies alike.
            Assert.Contains("report.pdf\n", mails[2].Replace("\r", ""));
        }

        [Fact]
        public void PasswordMailIsDelayed()
        {
            string[] account = FinishedAccount();
            using (Local.Setting("EmailBehavior", "UsernameAndPasswordInSeperateEmailsToRecipient"))
            using (Local.Setting("PasswordEmailOffset", "2"))
            {
                Local.Send(account);
                Assert.Single(Local.Mails());
                // The wait of 3.5 s is longer than the offset of 2, and it stays inside the using
                // so the setting still holds when the delayed mail goes out.
                Thread.Sleep(3500);
            }
            Assert.Contains("The password of", Local.Mails().Last());
        }

        [Fact]
        public void PasswordToTheSenderIsNotCopied()
        {
            string[] account = FinishedAccount();
            using (Local.Setting("EmailBehavior", "UsernameToRecipientAndPasswordToSender"))
            {
                CaldaVel.EFTAdhoc.Services.EFTAdhoc.sendEmailNotifications(account[0], account[1], "ann@example.com", "bob@example.com", "carl@example.com",
                    "dora@example.com", "Hello", "Notes", false, false, new System.Collections.Generic.List<CaldaVel.EFTAdhoc.Services.EFTFileInfo>());
            }
            string[] mails = Local.Mails().ToArray();
            Assert.Contains("Cc: carl@example.com", mails[0]);
            // mails[1] is the password mail to the sender. Cc and Bcc are copied only on the
            // recipient's mail.
            Assert.DoesNotContain("carl@", mails[1]);
            Assert.DoesNotContain("dora@", mails[1]);
        }

        [Fact]
        public void SendMeCopyCopiesTheSender()
        {
            string[] account = FinishedAccount();

            // The tenth argument asks for a copy to the sender, so bob is appended after the Cc
            // list. An empty file list gives "(No files were sent)".
            CaldaVel.EFTAdhoc.Services.EFTAdhoc.sendEmailNotifications(account[0], account[1], "ann@example.com", "bob@example.com", "carl@example.com",
                "", "Hello", "Notes", false, true, new System.Collections.Generic.List<CaldaVel.EFTAdhoc.Services.EFTFileInfo>());

            string mail = Local.Mails().Single();
            Assert.Contains("Cc: carl@example.com, bob@example.com", mail);
            Assert.Contains("(No files were sent)", mail);
        }
    }
}
