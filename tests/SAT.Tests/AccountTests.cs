using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTAdhoc.Services;
using Xunit;

namespace SAT.Tests
{
    /// <summary>The rules the account jobs rest on, run in the test process against the EFT stand-in.</summary>
    public class AccountTests
    {
        public AccountTests()
        {
            Local.Reset();
        }

        /// <summary>
        /// Single throws unless exactly one permission element names the user as client, so a
        /// missing or duplicated permission fails the test here.
        /// </summary>
        private static XElement Permission(string user)
        {
            return Local.Server.Descendants("permission").Single(p => (string)p.Attribute("client") == user);
        }

        [Fact]
        public void FullNameMarkerIsReadAndWritten()
        {
            // The value is read up to the closing parenthesis after the marker; a name without the
            // marker gives "".
            Assert.Equal("1", GlobalFunction.ExtractValueFromFullName("(STATE=1)Ann(URL=https://x)", "(STATE="));
            Assert.Equal("", GlobalFunction.ExtractValueFromFullName("Ann", "(STATE="));
            // An existing marker has its value replaced in place; a missing one is put in front of
            // the name, so "Ann" becomes "(STATE=0)Ann".
            Assert.Equal("(STATE=2)Ann(URL=https://x)", GlobalFunction.InsertValueToFullName("(STATE=1)Ann(URL=https://x)", "(STATE=", "2"));
            Assert.Equal("(STATE=0)Ann", GlobalFunction.InsertValueToFullName("Ann", "(STATE=", "0"));
        }

        [Fact]
        public void AccountStateMovesOneStepAtATime()
        {
            string[] account = Local.NewAccount();

            // Traced order: Send before Finish, a second Finish and Send with a wrong password are
            // each refused with 10030; Send after Finish works once, and a repeat Send is refused
            // again.
            Assert.Contains("10030", Assert.Throws<ApplicationException>(() => Local.Send(account)).Message);
            Local.Finish(account[0]);
            Assert.Contains("10030", Assert.Throws<ApplicationException>(() => Local.Finish(account[0])).Message);
            Assert.Contains("10030", Assert.Throws<ApplicationException>(() => Local.Send(new[] { account[0], "wrong password" })).Message);
            Local.Send(account);
            Assert.Contains("10030", Assert.Throws<ApplicationException>(() => Local.Send(account)).Message);
            // Only the one accepted Send wrote a mail; the refused calls left the pickup folder
            // untouched.
            Assert.Single(Local.Mails());
        }

        [Fact]
        public void PermissionsComeFromTheMasks()
        {
            string[] plain = Local.NewAccount(), or = Local.NewAccount(), and = Local.NewAccount();

            Local.Finish(plain[0]);
            // The Setting scope puts PermissionOperator back as soon as Finish returns, so each
            // account sees only its own operator.
            using (Local.Setting("PermissionOperator", "OR")) Local.Finish(or[0], true);
            using (Local.Setting("PermissionOperator", "AND")) Local.Finish(and[0], true);

            // DefaultPermissionMask 1154: download, list, show in list; UploadPermissionMask 49: upload, append, folder create.
            Func<XElement, string> on = p => string.Join(",", p.Attributes().Where(a => a.Value == "true" && a.Name != "removeInherited").Select(a => a.Name.LocalName));
            // Without uploads, the default mask alone decides; with OR the upload flags join it,
            // and with AND only DirShowInList is left. The names appear in the XML attribute
            // order, and removeInherited is skipped so that only the other true attributes are
            // compared.
            Assert.Equal("FileDownload,DirList,DirShowInList", on(Permission(plain[0])));
            Assert.Equal("FileUpload,FileDownload,FileAppend,DirCreate,DirList,DirShowInList", on(Permission(or[0])));
            Assert.Equal("DirShowInList", on(Permission(and[0])));
        }

        [Fact]
        public void TrialCountsDownAndRefusesWhenNoneRemain()
        {
            // The private static field is kept so that the finally block can refill it; otherwise
            // the lowered count would carry into later tests in the same process.
            FieldInfo counter = typeof(Registration).GetField("remainingTransactions", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(Registration.RegType.Trial, Registration.RegistrationType);
            try
            {
                int before = Registration.RemainingTransactions;
                Local.Finish(Local.NewAccount()[0]);
                // One finished account uses exactly one trial transaction.
                Assert.Equal(before - 1, Registration.RemainingTransactions);

                while (Registration.RemainingTransactions > 0) Registration.DecreaseTotalTransaction(false);
                string[] account = Local.NewAccount();
                // With the count at zero, finishing an account is refused with 10019, and
                // DecreaseTotalTransaction(true) throws too.
                Assert.Contains("10019", Assert.Throws<ApplicationException>(() => Local.Finish(account[0])).Message);
                Assert.Throws<ApplicationException>(() => Registration.DecreaseTotalTransaction(true));
            }
            finally
            {
                // Refills the counter to TrialTransactions even when an assertion fails, so later
                // tests start with the full trial.
                counter.SetValue(null, Registration.TrialTransactions);
            }
        }

        [Fact]
        public void TrialExpiresAfterTheServersTrialPeriod()
        {
            Assert.False(Registration.IsVersionExpired());

            XDocument server = XDocument.Load(Local.ServerFile);
            // Moving trialStarted 31 days back is enough to pass the server's trial period, which
            // the fresh seed file does not.
            server.Root.SetAttributeValue("trialStarted", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"));
            server.Save(Local.ServerFile);

            Assert.True(Registration.IsVersionExpired());
        }

        [Fact]
        public void TryConnectCreatesTheTemplateAndReportsAMissingSite()
        {
            // The SAT template and its /SAT/ folder already exist here because the constructor's
            // Reset ran TryConnect.
            XElement template = Local.Server.Descendants("template").Single(t => (string)t.Attribute("name") == "SAT");
            Assert.Equal("/SAT/", (string)template.Attribute("homeFolder"));
            Assert.Contains(Local.Server.Descendants("folder"), f => (string)f.Attribute("path") == "/SAT/");

            using (Local.Setting("SiteName", "Nowhere"))
            {
                List<string> errors = new List<string>();
                // With a site name the server lacks, TryConnect adds exactly one message to the
                // list instead of throwing, and GeneratePassword then returns an empty string.
                EFTAdhoc.TryConnect(ref errors);
                Assert.Equal(new[] { "EFT Site 'Nowhere' doesn't exist in EFT Server." }, errors);
                Assert.Equal("", EFTAdhoc.GeneratePassword("someone"));
            }
        }

        [Fact]
        public void NoAuditRowsWithArmOff()
        {
            XDocument server = XDocument.Load(Local.ServerFile);
            // With armEnabled off, the call below still returns true, but no rows appear under the
            // arm element.
            server.Root.SetAttributeValue("armEnabled", false);
            server.Save(Local.ServerFile);

            Assert.True(EFTAdhoc.logTransactionToDatabase("127.0.0.1", "user", "pw", 7, "bob@example.com", "ann@example.com", "", "", "s", "b", new List<EFTFileInfo>()));
            Assert.Empty(Local.Server.Element("arm").Elements());
        }
    }
}
