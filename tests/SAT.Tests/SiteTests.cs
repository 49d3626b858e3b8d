/*
 * Tests drive the running site through the shared fixture. Call and Post send named arguments to
 * service methods, Get fetches pages, and Server is queried with Descendants to check the stored
 * users, permissions, transactions, files and emails. An account must be created before it is
 * finished, and finished before notifications are sent. A second FinishAccount or
 * SendEmailNotifications on the same account is expected to fail with error code 10030. Mail
 * checks pick the one message in MailFolder that contains a value unique to the test. Tests that
 * edit web.config, eftserver.xml or the HTTP client's headers undo the change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Xml.Linq;
using Xunit;

namespace SAT.Tests
{
    /// <summary>Each job as a user runs it: the site started by the README's command, called over HTTP.</summary>
    [Collection("site")]
    public class SiteTests
    {
        /// <summary>
        /// The "site" collection makes xUnit hand every test in this class the same fixture
        /// instance, so the site, its data and its HTTP client persist across tests.
        /// </summary>
        private readonly SiteFixture site;

        public SiteTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Pairs alternate key and value, so Args("email", "a@b") gives {email: "a@b"}. An odd
        /// count throws at pairs[i + 1], and a repeated key throws from Dictionary.Add.
        /// </summary>
        private static Dictionary<string, object> Args(params object[] pairs)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) args.Add((string)pairs[i], pairs[i + 1]);
            return args;
        }

        private XElement User(string name)
        {
            // Single throws when no user, or more than one user, has this name, so each lookup
            // also checks that the name is unique.
            return site.Server.Descendants("user").Single(u => (string)u.Attribute("name") == name);
        }

        /// <summary>
        /// GeneratePassword takes the generated username, so the two calls must run in this order.
        /// The returned array holds the username at index 0 and the password at index 1, which the
        /// argument helpers below rely on.
        /// </summary>
        private string[] CreateAccount()
        {
            string user = site.Call<string>("GenerateUsername");
            string password = site.Call<string>("GeneratePassword", Args("username", user));
            Assert.True(site.Call<bool>("CreateAccount", Args("TemporaryUserName", user, "TemporaryPassword", password)));
            return new[] { user, password };
        }

        private Dictionary<string, object> FinishArgs(string[] account)
        {
            // The file list is one pipe-separated string, which the audit test expects to be
            // stored as q1.pdf then q2.pdf. To, Cc and Bcc are each given a different address so
            // that three email rows can be told apart.
            return Args("TemporaryUserName", account[0], "TemporaryPassword", account[1], "FullName", "Ann Lee", "Description", "Quarterly files",
                "Phone", "555", "Fax", "", "Email", "ann@example.com", "Custom1", "", "Custom2", "", "Custom3", "", "Comments", "", "AllowUploads", false,
                "From", "bob@example.com", "To", "ann@example.com", "Cc", "carl@example.com", "Bcc", "dora@example.com", "Subject", "Reports",
                "Body", "Here they are", "arTemporaryUploadedFiles", "q1.pdf|q2.pdf");
        }

        private Dictionary<string, object> SendArgs(string[] account)
        {
            // The same pipe-separated file list is used here, with Cc and Bcc left empty.
            return Args("TemporaryUserName", account[0], "TemporaryPassword", account[1], "To", "ann@example.com", "From", "bob@example.com",
                "Cc", "", "Bcc", "", "Subject", "Reports", "Body", "Here they are", "AllowUploads", false, "SendMeCopy", false, "arTemporaryUploadedFiles", "q1.pdf|q2.pdf");
        }

        [Fact]
        public void ServiceChecksAddresses()
        {
            Assert.True(site.Call<bool>("isValidEmailAddress", Args("email", "ann@example.com")));
            Assert.False(site.Call<bool>("isValidEmailAddress", Args("email", "not an address")));
            // A space after a semicolon and trailing commas are still accepted as a valid list.
            Assert.True(site.Call<bool>("isValidEmailAddress", Args("email", "ann@example.com; bob@example.com,,")));
            // One part without an @ makes the whole list invalid.
            Assert.False(site.Call<bool>("isValidEmailAddress", Args("email", "ann@example.com;bob")));
            Assert.True(site.Call<bool>("isValidEmailDomain", Args("email", "ann@anywhere.example")));
        }

        [Fact]
        public void GetDisplayEmailTurnsNamesIntoAddresses()
        {
            string[] answer = site.Call<string[]>("GetDisplayEmail", Args("id", "ToTextBox", "email", "john.smith@example.com;Mary"));

            Assert.Equal(new[] { "ToTextBox", "john.smith@example.com;mary.jones@example.com", "(John Smith);(Mary Jones)" }, answer);
        }

        [Fact]
        public void GenerateUsernameGivesANewNameEachCall()
        {
            string first = site.Call<string>("GenerateUsername"), second = site.Call<string>("GenerateUsername");

            // The name must be exactly eight ASCII letters or digits.
            Assert.Matches("^[A-Za-z0-9]{8}$", first);
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void CreateAndPrepareAccount()
        {
            string[] account = CreateAccount();
            XElement user = User(account[0]);

            // A fresh account marks its state inside FullName as (STATE=0) and expires one day
            // out. FinishAccount moves it to STATE=1 with seven days, and sending moves it to
            // STATE=2.
            Assert.Equal("(STATE=0)", (string)user.Attribute("FullName"));
            Assert.Equal("/SAT/" + account[0], (string)user.Attribute("HomeFolder"));
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), (string)user.Attribute("ExpirationDate"));
            Assert.Equal("true", (string)user.Attribute("Enable"));
            // Asking again for the same username yields a different password from the one used at
            // creation.
            Assert.NotEqual(account[1], site.Call<string>("GeneratePassword", Args("username", account[0])));

            // Preparing grants upload, append, folder create and list on the home folder, but not
            // download.
            Assert.True(site.Call<bool>("PrepareAccountforTempUpload", Args("TemporaryUserName", account[0])));
            XElement permission = site.Server.Descendants("permission").Single(p => (string)p.Attribute("client") == account[0]);
            Assert.Equal("/SAT/" + account[0], (string)permission.Attribute("folder"));
            foreach (string on in new[] { "FileUpload", "FileAppend", "DirCreate", "DirList" }) Assert.Equal("true", (string)permission.Attribute(on));
            Assert.Equal("false", (string)permission.Attribute("FileDownload"));
        }

        [Fact]
        public void FinishAccountStoresDetailsAndAudits()
        {
            string[] account = CreateAccount();

            Assert.True(site.Call<bool>("FinishAccount", FinishArgs(account)));

            XElement user = User(account[0]);
            // After finishing, FullName holds the state marker, then the full name, then a URL
            // marker.
            Assert.Equal("(STATE=1)Ann Lee(URL=https://localhost:443)", (string)user.Attribute("FullName"));
            Assert.Equal(DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"), (string)user.Attribute("ExpirationDate"));
            Assert.Equal("ann@example.com", (string)user.Attribute("Email"));
            XElement permission = site.Server.Descendants("permission").Single(p => (string)p.Attribute("client") == account[0]);
            // Finishing flips the permission from upload-only to download.
            Assert.Equal("true", (string)permission.Attribute("FileDownload"));
            Assert.Equal("false", (string)permission.Attribute("FileUpload"));

            // Single also checks that finishing wrote exactly one transaction for the user. Its id
            // links the file and email rows.
            XElement transaction = site.Server.Descendants("transaction").Single(t => (string)t.Attribute("user") == account[0]);
            Assert.Equal("127.0.0.1", (string)transaction.Attribute("ip"));
            string id = (string)transaction.Attribute("id");
            Assert.Equal(new[] { "q1.pdf", "q2.pdf" }, site.Server.Descendants("file").Where(f => (string)f.Attribute("transaction") == id).Select(f => (string)f.Attribute("name")));
            // The types follow the argument fields: ann was To (0), carl Cc (1), dora Bcc (2).
            Assert.Equal(new[] { "ann@example.com:0", "carl@example.com:1", "dora@example.com:2" },
                site.Server.Descendants("email").Where(e => (string)e.Attribute("transaction") == id).Select(e => e.Attribute("address").Value + ":" + e.Attribute("type").Value));

            // Post is used instead of Call so that the failed response can be inspected. It must
            // fail with error code 10030.
            HttpResponseMessageAssert.Fails(site.Post("FinishAccount", FinishArgs(account)), "Error Code 10030");
        }

        [Fact]
        public void SendEmailNotificationsMailsTheRecipientOnce()
        {
            string[] account = CreateAccount();
            site.Call<bool>("FinishAccount", FinishArgs(account));

            Assert.True(site.Call<bool>("SendEmailNotifications", SendArgs(account)));

            // The unique username selects this account's mail among those from other tests.
            string mail = Local.Mails(site.MailFolder).Single(m => m.Contains("User name: " + account[0]));
            Assert.Contains("To: ann@example.com", mail);
            Assert.Contains("From: bob@example.com", mail);
            // The password is matched HTML-encoded, and the file names are expected joined by
            // <BR>.
            Assert.Contains("Password: " + HttpUtility.HtmlEncode(account[1]), mail);
            Assert.Contains("q1.pdf<BR>q2.pdf", mail);
            Assert.Contains("(STATE=2)", (string)User(account[0]).Attribute("FullName"));

            HttpResponseMessageAssert.Fails(site.Post("SendEmailNotifications", SendArgs(account)), "Error Code 10030");
            // The refused second send must not have produced another mail.
            Assert.Single(Local.Mails(site.MailFolder), m => m.Contains("User name: " + account[0]));
        }

        [Fact]
        public void ReportProblemMailsTheAdministrator()
        {
            // The Guid makes the text unique, so Single finds this test's mail.
            string data = "Problem " + Guid.NewGuid();

            Assert.True(site.Call<bool>("ReportProblem", Args("data", data)));

            string mail = Local.Mails(site.MailFolder).Single(m => m.Contains(data));
            Assert.Contains("To: administrator@example.com", mail);
            Assert.Contains("From: sat@example.com", mail);
        }

        [Fact]
        public void SendPageShowsTheFormAndTrial()
        {
            string page = site.Get("sendmail.aspx");

            Assert.Contains("id=\"ToTextBox\"", page);
            Assert.Contains("id=\"EnableEmailFiltering\" type=\"text\" style=\"display:none\" value=\"false\"", page);
            Assert.Contains("running in TRIAL mode. There are", page);
            // The first entry includes the function body with a newline and sixteen spaces, so a
            // change to the page's indentation fails it.
            foreach (string function in new[] { "GetWebVersionNumber() {\n                return \"3.1\"", "GetEFTAdhocVersionNumber", "GetApplicationPath", "GetURL", "GetScheme" })
                Assert.Contains("function " + function, page);

            // The header is added to the shared client's defaults and removed in finally, so later
            // tests do not send the currentUser cookie.
            site.Http.DefaultRequestHeaders.Add("Cookie", "currentUser=bob@example.com");
            try { Assert.Contains("id=\"FromTextBox\" type=\"text\" value=\"bob@example.com\"", site.Get("sendmail.aspx")); }
            finally { site.Http.DefaultRequestHeaders.Remove("Cookie"); }
        }

        [Fact]
        public void PagesUseTheMasterPage()
        {
            foreach (string page in new[] { "AccessDenied.aspx", "ExpiredVersion.aspx", "ConfigurationError.aspx" })
            {
                string html = site.Get(page);
                Assert.Contains("Secure Ad Hoc Transfer Module 3.1.1", html);
                Assert.Contains("/jQuery/jQuery.js", html);
                Assert.Contains("/assets/js/jqModal.js", html);
            }
            // Substring throws if the script is shorter than 200 characters.
            Assert.Contains("jQuery", site.Get("jQuery/jQuery.js").Substring(0, 200));
            Assert.Contains(".jqmWindow", site.Get("assets/css/jqModal.css"));
        }

        [Fact]
        public void ErrorPageShowsTheModalAndLogsIt()
        {
            string log = Path.Combine(SiteFixture.Web, "App_Data", "errors.log");
            // The size is taken before the request, with 0 when no log exists, so growth shows
            // that this request logged.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;

            string html = site.Get("Error.aspx");

            Assert.Contains("<div class=\"jqmWindow exWindow\" id=\"exWindow\"><h2>Secure Ad Hoc Transfer has met an error</h2>", html);
            Assert.Contains("$('#exWindow').jqm({modal:true}).jqmShow();", html);
            // FileInfo.Length throws if the log still does not exist.
            Assert.True(new FileInfo(log).Length > before);
        }

        [Fact]
        public void SendPageGoesToTheErrorPages()
        {
            // The original text is kept so that every edit starts from it and it can be written
            // back.
            string config = Path.Combine(SiteFixture.Web, "web.config"), original = File.ReadAllText(config);
            string data = Path.Combine(SiteFixture.Web, "App_Data", "eftserver.xml");
            try
            {
                // Replace needs the exact quoted setting. If the text differs, the config stays
                // unchanged and the next assertion fails.
                site.Restart(() => File.WriteAllText(config, original.Replace("\"SiteName\" value=\"MySite\"", "\"SiteName\" value=\"Nowhere\"")));
                Assert.Contains("<li>EFT Site &#39;Nowhere&#39; doesn&#39;t exist in EFT Server.</li>", site.Get("sendmail.aspx"));

                site.Restart(() => File.WriteAllText(config, original.Replace("\"SetFromFieldWithEmail\" value=\"false\"", "\"SetFromFieldWithEmail\" value=\"true\"")));
                string error = site.Get("sendmail.aspx");
                Assert.Contains("An error has occurred", error);
                Assert.Contains("unable to retrieve your e-mail address", error);
            }
            finally
            {
                // Restoring in finally keeps later tests on the original configuration even when
                // an assertion above fails.
                site.Restart(() => File.WriteAllText(config, original));
            }

            XDocument server = XDocument.Load(data);
            // Moving the trial start 31 days back makes the page report that the trial ended.
            server.Root.SetAttributeValue("trialStarted", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"));
            server.Save(data);
            try { Assert.Contains("Trial ended", site.Get("sendmail.aspx")); }
            finally
            {
                // The file is reloaded and its trial start set to today, not to its earlier value.
                server = XDocument.Load(data);
                server.Root.SetAttributeValue("trialStarted", DateTime.Today.ToString("yyyy-MM-dd"));
                server.Save(data);
            }
        }

        /// <summary>The send from the page, in headless Chromium driven by playwright-core.</summary>
        [Fact]
        public void SendFromThePageInChromium()
        {
            // A random eight-character local part lets the mail be found by its To line.
            string to = "page" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            // Node runs send.e2e.js from the test project folder with the page URL and recipient
            // as arguments.
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("node", "send.e2e.js http://127.0.0.1:" + SiteFixture.Port + "/sendmail.aspx " + to)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.Combine(SiteFixture.Root, "tests", "SAT.Tests")
            };
            using (System.Diagnostics.Process node = System.Diagnostics.Process.Start(start))
            {
                // Both streams are read to the end, then the process is awaited. The combined text
                // becomes the assertion message if the exit code is not 0.
                string output = node.StandardOutput.ReadToEnd() + node.StandardError.ReadToEnd();
                node.WaitForExit();
                Assert.True(node.ExitCode == 0, output);
            }
            string mail = Local.Mails(site.MailFolder).Single(m => m.Contains("To: " + to));
            Assert.Contains("From: bob@example.com", mail);
            // Besides the recipient, the mail must carry this Cc address and the notes.txt file
            // name after the browser send.
            Assert.Contains("Cc: mary.jones@example.com", mail);
            Assert.Contains("notes.txt", mail);
        }
    }

    public static class HttpResponseMessageAssert
    {
        /// <summary>
        /// This passes only when the status is not a success code and the body contains the
        /// expected text. Result blocks until the body has been read.
        /// </summary>
        public static void Fails(System.Net.Http.HttpResponseMessage response, string message)
        {
            Assert.False(response.IsSuccessStatusCode);
            Assert.Contains(message, response.Content.ReadAsStringAsync().Result);
        }
    }
}
