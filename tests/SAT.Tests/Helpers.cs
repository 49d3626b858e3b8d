using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using CaldaVel.EFTAdhoc.Services;
using Xunit;

// Settings, the stand-in's data file and the mail folder are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAT.Tests
{
    /// <summary>The test process's own SAT: its settings (app.config), the EFT stand-in's data file and the mail pickup folder.</summary>
    public static class Local
    {
        static Local()
        {
            // Mono: System.Web's first use outside ASP.NET (HttpUtility) swaps in the web configuration system, which reads
            // only machine.config in a test process. Put the process's own configuration back once that has happened.
            ConfigurationManager.GetSection("satConfiguration");
            OwnConfiguration = ConfigSystem.GetValue(null).GetType();
            // This forces the swap here, not partway through a test.
            System.Web.HttpUtility.HtmlEncode("");
            ReloadConfiguration();
        }

        private static readonly FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly Type OwnConfiguration;

        /// <summary>A new configuration system reads the file again (Mono's RefreshSection doesn't).</summary>
        private static void ReloadConfiguration()
        {
            // true lets Activator use a non-public constructor.
            ConfigSystem.SetValue(null, Activator.CreateInstance(OwnConfiguration, true));
        }

        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string ServerFile { get { return Path.Combine(Dir, "eftserver.xml"); } }
        public static string MailFolder { get { return Path.Combine(Dir, "Mail"); } }

        /// <summary>Puts the EFT server back to its seed state and empties the mail folder.</summary>
        public static void Reset()
        {
            File.Copy(Path.Combine(Dir, "eftserver.seed.xml"), ServerFile, true);
            // Leftover mails from an earlier test would otherwise show up in Mails.
            if (Directory.Exists(MailFolder)) Directory.Delete(MailFolder, true);
            Directory.CreateDirectory(MailFolder);
            List<string> errors = new List<string>();
            // TryConnect recreates the SAT template and must report no errors, or every test in
            // the class fails in its constructor.
            EFTAdhoc.TryConnect(ref errors);
            Assert.Empty(errors);
        }

        /// <summary>
        /// The file is read again on every use, so it sees writes made by the code under test;
        /// edits to the returned element are never saved.
        /// </summary>
        public static XElement Server { get { return XDocument.Load(ServerFile).Root; } }

        public static XElement User(string name)
        {
            return Server.Descendants("user").Single(u => (string)u.Attribute("name") == name);
        }

        /// <summary>Sets a satConfiguration setting in the test's config file until disposed.</summary>
        public static IDisposable Setting(string key, string value)
        {
            // A missing key makes Single throw before anything changes. Nested usings restore in
            // reverse order, so each one puts back the value it found.
            string old = Set(key, value);
            return new Restore(() => Set(key, old));
        }

        private static string Set(string key, string value)
        {
            string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            XDocument config = XDocument.Load(file);
            XElement setting = config.Descendants("add").Single(a => (string)a.Attribute("key") == key);
            string old = (string)setting.Attribute("value");
            // If the attribute was absent, old is null, and restoring null removes the attribute
            // again.
            setting.SetAttributeValue("value", value);
            config.Save(file);
            ReloadConfiguration();
            return old;
        }

        private class Restore : IDisposable
        {
            private readonly Action restore;
            public Restore(Action restore) { this.restore = restore; }
            public void Dispose() { restore(); }
        }

        /// <summary>The mails in the pickup folder, quoted-printable soft breaks undone.</summary>
        public static List<string> Mails(string folder = null)
        {
            // Oldest mail first. Only soft breaks and =3D are undone, so assertions can match text
            // that was wrapped; other escapes stay.
            return Directory.GetFiles(folder ?? MailFolder, "*.eml").OrderBy(File.GetLastWriteTimeUtc)
                .Select(f => File.ReadAllText(f).Replace("=\r\n", "").Replace("=\n", "").Replace("=3D", "=")).ToList();
        }

        public static string[] NewAccount()
        {
            // The password is made for this exact name before the user is created.
            string user = EFTAdhoc.GenerateTemporaryAccount();
            string password = EFTAdhoc.GeneratePassword(user);
            EFTAdhoc.createTemporaryUser(user, password);
            return new[] { user, password };
        }

        public static void Finish(string user, bool allowUploads = false)
        {
            EFTAdhoc.finalizeTemporaryUserInformation(user, "Ann", "Files", "", "", "ann@example.com", "", "", "", "Notes", allowUploads);
        }

        public static void Send(string[] account, string to = "ann@example.com", string from = "bob@example.com")
        {
            EFTAdhoc.sendEmailNotifications(account[0], account[1], to, from, "", "", "Hello", "Notes", false, false, new List<EFTFileInfo> { new EFTFileInfo("report.pdf") });
        }
    }

    /// <summary>The site started with the README's command on 127.0.0.1, stopped after the tests.</summary>
    public class SiteFixture : IDisposable
    {
        public const int Port = 18080;
        public static readonly string Root = FindRoot();
        public static readonly string Web = Path.Combine(Root, "src", "web");
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Port + "/"), Timeout = TimeSpan.FromMinutes(2) };

        public SiteFixture()
        {
            // The fixture fails unless the start script exits with 0.
            Assert.Equal(0, Run("start", Port.ToString()));
        }

        public void Dispose()
        {
            Run("stop", Port.ToString());
        }

        public static int Run(params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so none may contain a space.
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(Root, "sat.sh") + " " + string.Join(" ", args)) { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "sat.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public string MailFolder { get { return Path.Combine(Web, "App_Data", "Mail"); } }

        public XElement Server { get { return XDocument.Load(Path.Combine(Web, "App_Data", "eftserver.xml")).Root; } }

        /// <summary>Calls a SATProxy.svc operation as CaldaVel.js does: JSON body, and the parameters in the query string too.</summary>
        public HttpResponseMessage Post(string operation, Dictionary<string, object> parameters = null)
        {
            parameters = parameters ?? new Dictionary<string, object>();
            // Bools are lowercased to match JSON's true/false. Values are escaped but keys are
            // not.
            string query = string.Join("&", parameters.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value is bool ? p.Value.ToString().ToLower() : p.Value.ToString())));
            StringContent body = new StringContent(new JavaScriptSerializer().Serialize(parameters), Encoding.UTF8, "application/json");
            return Http.PostAsync("SATProxy.svc/" + operation + (query.Length > 0 ? "?" + query : ""), body).Result;
        }

        public T Call<T>(string operation, Dictionary<string, object> parameters = null)
        {
            HttpResponseMessage response = Post(operation, parameters);
            string text = response.Content.ReadAsStringAsync().Result;
            // The response body is put in the failure message.
            Assert.True(response.IsSuccessStatusCode, operation + ": " + text);
            return new JavaScriptSerializer().Deserialize<T>(text);
        }

        public string Get(string page)
        {
            return Http.GetStringAsync(page).Result;
        }

        /// <summary>Stops the site, makes the change and starts it again (Mono 6.8 can crash restarting in place after a web.config change).</summary>
        public void Restart(Action change)
        {
            // The site is stopped first so the change is never picked up by a running site.
            Run("stop", Port.ToString());
            change();
            Assert.Equal(0, Run("start", Port.ToString()));
        }
    }

    /// <summary>
    /// Tests in the "site" collection share one running site, which is started once and stopped
    /// after the last of them.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }
}
