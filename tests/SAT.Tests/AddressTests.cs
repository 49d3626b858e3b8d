/*
 * Checks the address rules through GlobalFunction.IsEmail and EFTAdhoc's isValidEmailDomain,
 * validate and GetFriendlyName. Each setting is changed with Local.Setting in a using scope, which
 * rewrites the config file and restores the old value on dispose, so settings never leak into the
 * next test. The smart e-mail test also edits the server file directly and waits in real time to
 * step past the user cache.
 */
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTAdhoc.Services;
using Xunit;
using Status = CaldaVel.EFTAdhoc.Services.EFTAdhoc.EFTAdhocValidationStatus;

namespace SAT.Tests
{
    /// <summary>The address rules: the e-mail check, destination filtering, the send form's status and smart e-mails.</summary>
    public class AddressTests
    {
        public AddressTests()
        {
            // Fresh server file and mail folder for each test.
            Local.Reset();
        }

        [Fact]
        public void IsEmail()
        {
            // Per these cases, an address needs a local part, no spaces and a dotted domain; plus
            // signs and several dots are accepted.
            Assert.True(GlobalFunction.IsEmail("ann.lee+sat@mail.example.co.uk"));
            Assert.False(GlobalFunction.IsEmail("ann@example"));
            Assert.False(GlobalFunction.IsEmail("ann lee@example.com"));
            Assert.False(GlobalFunction.IsEmail("@example.com"));
        }

        /// <summary>
        /// Traced rows: "*" admits every domain except blacklisted ones, and one blacklisted
        /// address in a list separated by ';' or ',' rejects the whole list. A whitelist entry also
        /// matches subdomains in any letter case, but good.com.other.org does not match good.com,
        /// and bad.com does not block notbad.com.
        /// </summary>
        [Theory]
        [InlineData("*", "", "ann@bad.com", true)]
        [InlineData("*", "bad.com", "ann@good.com;bob@bad.com", false)]
        [InlineData("", "bad.com", "ann@good.com", true)]
        [InlineData("good.com", "*", "ann@good.com,bob@good.com", true)]
        [InlineData("good.com", "*", "ann@other.com", false)]
        [InlineData("good.com", "*", "ann@good.com.other.org", false)]
        [InlineData("good.com", "", "ann@other.com", false)]
        [InlineData("good.com", "bad.com", "ann@other.com", false)]
        [InlineData("good.com", "*", "ann@Mail.Good.com", true)]
        [InlineData("*", "bad.com", "ann@notbad.com", true)]
        public void DestinationDomainFilter(string whiteList, string blackList, string addresses, bool allowed)
        {
            using (Local.Setting("EnableEmailFiltering", "true"))
            using (Local.Setting("WhiteListDestinationDomain", whiteList))
            using (Local.Setting("BlackListDestinationDomain", blackList))
            {
                Assert.Equal(allowed, EFTAdhoc.isValidEmailDomain(addresses));
            }
            // With EnableEmailFiltering back at the config file's value, every row passes, even
            // with the blacklist set.
            using (Local.Setting("BlackListDestinationDomain", blackList)) Assert.True(EFTAdhoc.isValidEmailDomain(addresses));
        }

        [Fact]
        public void ValidateGivesTheFirstFaultInOrder()
        {
            string[] files = { "a.txt" };
            using (Local.Setting("EnableEmailFiltering", "true"))
            using (Local.Setting("WhiteListDestinationDomain", "*"))
            using (Local.Setting("BlackListDestinationDomain", "bad.com"))
            {
                // Each call fixes the fault the previous one reported, which shows the order: To
                // empty, From empty, files null, To invalid, To restricted, From invalid, then Cc
                // and Bcc invalid or restricted.
                Assert.Equal(Status.Error_ToIsEmpty, EFTAdhoc.validate("", "", "", "", "s", "b", false, false, null));
                Assert.Equal(Status.Error_FromIsEmpty, EFTAdhoc.validate("a@ok.com", "", "", "", "s", "b", false, false, null));
                Assert.Equal(Status.Error_FilesNull, EFTAdhoc.validate("a@ok.com", "b@ok.com", "", "", "s", "b", false, false, null));
                // With the seventh argument true, the null file list no longer stops the check at
                // Error_FilesNull, and the malformed To is reported instead.
                Assert.Equal(Status.Error_ToIsInvalid, EFTAdhoc.validate("a", "b@ok.com", "", "", "s", "b", true, false, null));
                Assert.Equal(Status.Error_ToContainsRestrictedDomains, EFTAdhoc.validate("a@bad.com", "b@ok.com", "", "", "s", "b", false, false, files));
                Assert.Equal(Status.Error_FromIsInvalid, EFTAdhoc.validate("a@ok.com", "b", "", "", "s", "b", false, false, files));
                Assert.Equal(Status.Error_CcIsInvalid, EFTAdhoc.validate("a@ok.com", "b@ok.com", "c", "", "s", "b", false, false, files));
                Assert.Equal(Status.Error_CcContainsRestrictedDomains, EFTAdhoc.validate("a@ok.com", "b@ok.com", "c@bad.com", "", "s", "b", false, false, files));
                Assert.Equal(Status.Error_BccIsInvalid, EFTAdhoc.validate("a@ok.com", "b@ok.com", "", "d", "s", "b", false, false, files));
                Assert.Equal(Status.Error_BccContainsRestrictedDomains, EFTAdhoc.validate("a@ok.com", "b@ok.com", "", "d@bad.com", "s", "b", false, false, files));
                Assert.Equal(Status.Ok, EFTAdhoc.validate("a@ok.com", "b@ok.com", "c@ok.com", "d@ok.com", "s", "b", false, false, files));
            }
        }

        [Fact]
        public void SmartEmailsLeaveOutTheSatTemplateAndFollowTheCache()
        {
            // Finish gives this temporary account the name Ann, yet the lookup below does not
            // return it, which matches the test name's claim that the SAT template is left out.
            Local.Finish(Local.NewAccount()[0]);
            using (Local.Setting("SmartEmailUsersSites", "MySite:Staff,MySite:SAT"))
            using (Local.Setting("CacheDurationnEFTUsersMins", "0.03"))
            {
                // A cache of 0.03 minutes lasts 1.8 seconds, so a 2-second sleep lets any earlier
                // cached list expire before the first lookup.
                Thread.Sleep(2000);
                // An unmatched name comes back unchanged in both slots.
                Assert.Equal(new[] { "Ann", "Ann" }, EFTAdhoc.GetFriendlyName("Ann"));

                XDocument server = XDocument.Load(Local.ServerFile);
                // Adds a Staff user on the first site; it is matched to "Ann" without regard to
                // case.
                server.Descendants("site").First().Add(new XElement("user", new XAttribute("name", "ann"), new XAttribute("UserSettingTemplate", "Staff"),
                    new XAttribute("FullName", "Ann Lee"), new XAttribute("Email", "ann.lee@example.com")));
                server.Save(Local.ServerFile);

                // While the cache period is still running, the new user is not seen yet.
                Assert.Equal("Ann", EFTAdhoc.GetFriendlyName("Ann")[1]);
                Thread.Sleep(2000);
                // After the cache expires, the reply is the full name in parentheses followed by
                // the user's e-mail address.
                Assert.Equal(new[] { "(Ann Lee)", "ann.lee@example.com" }, EFTAdhoc.GetFriendlyName("Ann"));
            }
            using (Local.Setting("UseSmartEmailTextBoxes", "false"))
            {
                // With smart text boxes off, the input, even a list, is returned unchanged in both
                // slots.
                Assert.Equal(new[] { "john.smith@example.com;Mary", "john.smith@example.com;Mary" }, EFTAdhoc.GetFriendlyName("john.smith@example.com;Mary"));
            }
        }
    }
}
