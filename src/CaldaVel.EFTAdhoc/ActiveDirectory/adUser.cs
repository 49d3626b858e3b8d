using System;
using System.DirectoryServices;
using System.Security.Principal;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTAdhoc.ActiveDirectory
{
    /// <summary>
    /// Reads a signed-in user's attributes from the directory (System.DirectoryServices over LDAP).
    /// </summary>
    public class adUser
    {
        private string ldapPath;
        private string ldapUserName;
        private string ldapPassword;

        /// <summary>
        /// The directory attribute that holds the sender's e-mail address.
        /// </summary>
        public string SenderEmailDisplayAttribute { get; private set; }

        /// <summary>
        /// Must run before GetUserProperty: the bind path and credentials are read only here and
        /// kept for later searches.
        /// </summary>
        public void LoadConfiguration()
        {
            ldapPath = Configuration.ActiveDirectoryExtensions.LDAPPath;
            ldapUserName = Configuration.ActiveDirectoryExtensions.LDAPUserName;
            ldapPassword = Configuration.ActiveDirectoryExtensions.LDAPPassword;
            SenderEmailDisplayAttribute = Configuration.ActiveDirectoryExtensions.SenderEmailDisplayAttribute;
        }

        /// <summary>
        /// The attribute of the account named by the identity (DOMAIN\name); empty when no account matches.
        /// </summary>
        public string GetUserProperty(IIdentity identity, string attribute)
        {
            string name = identity == null || identity.Name == null ? "" : identity.Name;
            string account = name.Substring(name.IndexOf('\\') + 1);

            // A null identity or name, or one that ends in the backslash, gives no account, and no
            // directory bind is made.
            if (account.Length == 0)
            {
                return String.Empty;
            }

            using (DirectoryEntry root = new DirectoryEntry(ldapPath, ldapUserName, ldapPassword))
            {
                SearchResult result = null;
                // Set only once FindOne has returned, so the filter below catches only errors
                // raised while the searcher is disposed. A failure inside the search itself still
                // propagates.
                bool searched = false;

                try
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(root, "(sAMAccountName=" + account + ")", new string[] { attribute }))
                    {
                        result = searcher.FindOne();
                        searched = true;
                    }
                }
                catch (NullReferenceException) when (searched)
                {
                    // Mono's LDAP client (Novell.Directory.Ldap) can throw here while the searcher unbinds: its reader
                    // thread clears the reader field that Connection.shutdown reads twice. The search is complete by then.
                }

                // No match, or an entry without the attribute, gives empty. For a multi-valued
                // attribute only the first value is returned.
                if (result == null || result.Properties[attribute].Count == 0)
                {
                    return String.Empty;
                }
                return Convert.ToString(result.Properties[attribute][0]);
            }
        }
    }
}
