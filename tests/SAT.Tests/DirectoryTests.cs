/*
 * Runs the directory lookups in adUser against a local slapd that DirectoryFixture starts once for
 * the test class and kills afterwards. The fixture writes a slapd.conf with a custom
 * sAMAccountName attribute, loads alice and bob offline with slapadd, then starts the daemon and
 * waits for its port. The tests read a user's mail through adUser and check that a locked From
 * field turns down another address and accepts the signed-in user's own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using CaldaVel.EFTAdhoc.ActiveDirectory;
using Xunit;

namespace SAT.Tests
{
    /// <summary>Debian's slapd, with sAMAccountName, standing in for Active Directory on 127.0.0.1:13890 (app.config's LDAPPath).</summary>
    public class DirectoryFixture : IDisposable
    {
        /// <summary>
        /// A GUID-named temp folder keeps each fixture's database and config apart and is deleted
        /// whole in Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "sat-slapd-" + Guid.NewGuid().ToString("N"));
        private readonly Process slapd;

        public DirectoryFixture()
        {
            Directory.CreateDirectory(Path.Combine(dir, "db"));
            string conf = Path.Combine(dir, "slapd.conf"), ldif = Path.Combine(dir, "users.ldif");
            File.WriteAllLines(conf, new[] {
                "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema", "include /etc/ldap/schema/inetorgperson.schema",
                "attributetype ( 1.3.6.1.4.1.55555.1.1 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )",
                "objectclass ( 1.3.6.1.4.1.55555.2.1 NAME 'samAccount' SUP top AUXILIARY MAY sAMAccountName )",
                "modulepath /usr/lib/ldap", "moduleload back_mdb", "pidfile " + dir + "/slapd.pid", "database mdb", "suffix \"dc=example,dc=com\"",
                "rootdn \"cn=admin,dc=example,dc=com\"", "rootpw secret", "directory " + dir + "/db" });
            File.WriteAllText(ldif, "dn: dc=example,dc=com\nobjectClass: dcObject\nobjectClass: organization\ndc: example\no: Example\n" +
                string.Concat(new[] { "alice", "bob" }.Select(u => "\ndn: uid=" + u + ",dc=example,dc=com\nobjectClass: inetOrgPerson\nobjectClass: samAccount\n" +
                    "uid: " + u + "\ncn: " + u + "\nsn: " + u + "\nmail: " + u + "@example.com\nsAMAccountName: " + u + "\n")));
            // slapadd writes the LDIF straight into the mdb database before slapd starts, so the
            // daemon serves both users from its first request.
            using (Process add = Process.Start("/usr/sbin/slapadd", "-f " + conf + " -l " + ldif)) add.WaitForExit();
            slapd = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", "-d 0 -f " + conf + " -h ldap://127.0.0.1:13890/") { UseShellExecute = false });
            // Polls the port up to 100 times, 100 ms apart, for about 10 seconds; if slapd never
            // answers, the constructor returns anyway and the tests fail on their first lookup.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 13890)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            slapd.Kill();
            // Waiting for the exit lets the process end before its folder is deleted.
            slapd.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    public class DirectoryTests : IClassFixture<DirectoryFixture>
    {
        public DirectoryTests()
        {
            Local.Reset();
        }

        private static string Mail(string account)
        {
            adUser user = new adUser();
            // LoadConfiguration runs first, so the LDAP settings and SenderEmailDisplayAttribute
            // come from the config file as Local.Setting last wrote it.
            user.LoadConfiguration();
            return user.GetUserProperty(new GenericIdentity(account), user.SenderEmailDisplayAttribute);
        }

        [Fact]
        public void GetUserPropertyReadsTheDirectory()
        {
            // The EXAMPLE\ prefix is optional; an unknown account or an empty name gives "" rather
            // than throwing, while a wrong bind password throws.
            Assert.Equal("alice@example.com", Mail("EXAMPLE\\alice"));
            Assert.Equal("bob@example.com", Mail("bob"));
            Assert.Equal("", Mail("EXAMPLE\\carol"));
            Assert.Equal("", Mail(""));
            using (Local.Setting("LDAPPassword", "wrong")) Assert.ThrowsAny<Exception>(() => Mail("EXAMPLE\\alice"));
        }

        [Fact]
        public void LockedFromMustBeTheDirectorysAddress()
        {
            string[] account = Local.NewAccount();
            Local.Finish(account[0]);
            // The previous principal is kept so that the finally block can restore it and later
            // tests don't run as alice.
            IPrincipal before = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("EXAMPLE\\alice"), new string[0]);
            try
            {
                using (Local.Setting("SetFromFieldWithEmail", "true"))
                using (Local.Setting("LockFromField", "true"))
                using (Local.Setting("ValidateEmailAddressesFromAD", "true"))
                {
                    // The refused send writes no mail; the accepted one writes exactly one, which
                    // is checked after the settings and principal are restored.
                    Assert.Contains("E-mail field validation failed", Assert.Throws<ApplicationException>(() => Local.Send(account, from: "bob@example.com")).Message);
                    Assert.Empty(Local.Mails());
                    Local.Send(account, from: "alice@example.com");
                }
            }
            finally
            {
                Thread.CurrentPrincipal = before;
            }
            Assert.Contains("From: alice@example.com", Local.Mails().Single());
        }
    }
}
