/*
 * Reads the SAT settings from the custom satConfiguration section on each property access and
 * turns the text into the type each property needs. Adhoc, MailContent and
 * ActiveDirectoryExtensions group the settings, and each property passes its own key to Get. Get
 * finds the section, walks its appSettings collection through ElementInformation, and throws
 * ConfigurationErrorsException when the section or the key is missing. GetBool, GetInt, GetEnum
 * and GetPath parse or resolve that text. A value that does not parse throws from the parse call
 * of that property.
 */
using System;
using System.Configuration;
using System.IO;

namespace CaldaVel.EFTAdhoc.Common
{
    /// <summary>
    /// The SAT settings: the &lt;add key="…" value="…"/&gt; entries of the satConfiguration section's appSettings,
    /// each read by the name of the property that gives it.
    /// </summary>
    public static class Configuration
    {
        private static string Get(string key)
        {
            // ConfigurationManager.GetSection gives null when no satConfiguration section is
            // declared. The as cast gives null when the returned object is not a
            // ConfigurationSection, so both cases reach the exception below.
            ConfigurationSection section = ConfigurationManager.GetSection("satConfiguration") as ConfigurationSection;

            if (section == null)
            {
                throw new ConfigurationErrorsException("The satConfiguration section is missing.");
            }

            // The code reads the entries through the element's property metadata and does not use
            // a typed class. It expects the section to expose a collection property named
            // appSettings whose elements have key and value properties.
            foreach (ConfigurationElement setting in (ConfigurationElementCollection)section.ElementInformation.Properties["appSettings"].Value)
            {
                // The string comparison is ordinal and case-sensitive, so "sitename" does not
                // match "SiteName". The first entry with the key wins, and a later duplicate is
                // never read.
                if ((string)setting.ElementInformation.Properties["key"].Value == key)
                {
                    // The value is returned as written, with no trimming, so surrounding spaces
                    // reach the callers.
                    return (string)setting.ElementInformation.Properties["value"].Value;
                }
            }

            throw new ConfigurationErrorsException(String.Format("The setting '{0}' is missing from satConfiguration.", key));
        }

        /// <summary>
        /// bool.Parse ignores case and surrounding white space, so " True " gives true. The text
        /// "1" or "yes" throws FormatException.
        /// </summary>
        private static bool GetBool(string key) { return bool.Parse(Get(key)); }

        /// <summary>
        /// The text is parsed with the current culture. A value outside the Int32 range throws
        /// OverflowException.
        /// </summary>
        private static int GetInt(string key) { return int.Parse(Get(key)); }

        /// <summary>
        /// The last argument true makes the parse ignore case, so "html" gives
        /// EmailTemplateFormatTypes.HTML. Enum.Parse also accepts a numeric string such as "4",
        /// even one that names no member.
        /// </summary>
        private static T GetEnum<T>(string key) { return (T)Enum.Parse(typeof(T), Get(key), true); }

        /// <summary>
        /// A path setting that starts with ~/ is taken from the application's folder.
        /// </summary>
        private static string GetPath(string key)
        {
            string value = Get(key);
            // With BaseDirectory "/srv/sat/", the value "~/templates/a.htm" gives
            // "/srv/sat/templates/a.htm". Only the forward-slash form "~/" is resolved, and any
            // other value is returned unchanged.
            return value.StartsWith("~/") ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value.Substring(2)) : value;
        }

        /// <summary>
        /// Every property here calls Get again when it is read, so reading one in a loop repeats
        /// the section lookup and the parse each time.
        /// </summary>
        public static class Adhoc
        {
            public static string FileServerHostURL { get { return Get("FileServerHostURL"); } }
            public static string SiteName { get { return Get("SiteName"); } }
            public static string SettingsLevel { get { return Get("SettingsLevel"); } }
            public static int TempUserNameLength { get { return GetInt("TempUserNameLength"); } }
            /// <summary>
            /// short.Parse limits the value to -32768..32767. The text "40000" throws
            /// OverflowException.
            /// </summary>
            public static short Expirydays { get { return short.Parse(Get("Expirydays")); } }
            public static bool EnableEmailFiltering { get { return GetBool("EnableEmailFiltering"); } }
            public static string WhiteListDestinationDomain { get { return Get("WhiteListDestinationDomain"); } }
            public static string BlackListDestinationDomain { get { return Get("BlackListDestinationDomain"); } }
            public static bool UseSmartEmailTextBoxes { get { return GetBool("UseSmartEmailTextBoxes"); } }
            public static string SmartEmailUsersSites { get { return Get("SmartEmailUsersSites"); } }
            /// <summary>
            /// The invariant culture fixes the decimal point, so "1.5" means one and a half minutes
            /// whatever the server's culture is. The int settings, by contrast, use the current
            /// culture.
            /// </summary>
            public static double CacheDurationnEFTUsersMins { get { return double.Parse(Get("CacheDurationnEFTUsersMins"), System.Globalization.CultureInfo.InvariantCulture); } }
            public static string SystemEmail { get { return Get("SystemEmail"); } }
            public static string AdminsitratorEmail { get { return Get("AdminsitratorEmail"); } }
            public static int PasswordEmailOffset { get { return GetInt("PasswordEmailOffset"); } }
            public static EmailBehaviorTypes EmailBehavior { get { return GetEnum<EmailBehaviorTypes>("EmailBehavior"); } }
            public static bool LockFromField { get { return GetBool("LockFromField"); } }
            /// <summary>The role a user must be in to send, when the role manager is enabled.</summary>
            public static string SecureRole { get { return Get("SecureRole"); } }
            /// <summary>AND or OR: how UploadPermissionMask is combined with DefaultPermissionMask when uploads are allowed.</summary>
            public static string PermissionOperator { get { return Get("PermissionOperator"); } }

            // Passed by ref to the EFT server's API, so these are fields.
            public static int DefaultPermissionMask = GetInt("DefaultPermissionMask");
            /// <summary>
            /// Unlike the properties, these two fields are read once, when Adhoc's static fields
            /// are initialized. A missing or non-numeric key then surfaces as a
            /// TypeInitializationException rather than the exception that Get or int.Parse throws.
            /// </summary>
            public static int UploadPermissionMask = GetInt("UploadPermissionMask");
        }

        public static class MailContent
        {
            /// <summary>
            /// MailHelper.SendMessage compares this value with HTML to choose between an HTML body
            /// and a plain body.
            /// </summary>
            public static EmailTemplateFormatTypes EmailTemplateFormat { get { return GetEnum<EmailTemplateFormatTypes>("EmailTemplateFormat"); } }
            public static string URLPattern { get { return Get("URLPattern"); } }
            /// <summary>
            /// The logo path goes through GetPath, but ImageLogoFileName is returned as written and
            /// is not resolved against the application folder.
            /// </summary>
            public static string ImageLogoPath { get { return GetPath("ImageLogoPath"); } }
            public static string ImageLogoFileName { get { return Get("ImageLogoFileName"); } }
            public static bool RemoveImageLogoAttachment { get { return GetBool("RemoveImageLogoAttachment"); } }
            /// <summary>
            /// Each template path is resolved by GetPath, so "~/" values point under the
            /// application folder. Every HTML template has a TextPlain counterpart key.
            /// </summary>
            public static string ErrorReportTemplate { get { return GetPath("ErrorReportTemplate"); } }
            public static string ErrorReportTemplateTextPlain { get { return GetPath("ErrorReportTemplateTextPlain"); } }
            public static string UsernamePasswordTemplate { get { return GetPath("UsernamePasswordTemplate"); } }
            public static string UsernamePasswordTemplateTextPlain { get { return GetPath("UsernamePasswordTemplateTextPlain"); } }
            public static string UsernameMessageTemplate { get { return GetPath("UsernameMessageTemplate"); } }
            public static string UsernameMessageTemplateTextPlain { get { return GetPath("UsernameMessageTemplateTextPlain"); } }
            public static string PasswordMessageTemplate { get { return GetPath("PasswordMessageTemplate"); } }
            public static string PasswordMessageTemplateTextPlain { get { return GetPath("PasswordMessageTemplateTextPlain"); } }
            public static string SingleClickAuthMessageTemplate { get { return GetPath("SingleClickAuthMessageTemplate"); } }
            public static string SingleClickAuthMessageTemplateTextPlain { get { return GetPath("SingleClickAuthMessageTemplateTextPlain"); } }
        }

        /// <summary>
        /// adUser.LoadConfiguration copies the four LDAP and attribute values into its own fields.
        /// Those fields keep the values until it is called again.
        /// </summary>
        public static class ActiveDirectoryExtensions
        {
            /// <summary>
            /// These flags use bool.Parse, so only true or false in any letter case is accepted.
            /// </summary>
            public static bool SetFromFieldWithEmail { get { return GetBool("SetFromFieldWithEmail"); } }
            public static bool ValidateEmailAddressesFromAD { get { return GetBool("ValidateEmailAddressesFromAD"); } }
            public static string LDAPPath { get { return Get("LDAPPath"); } }
            public static string LDAPUserName { get { return Get("LDAPUserName"); } }
            public static string LDAPPassword { get { return Get("LDAPPassword"); } }
            public static string SenderEmailDisplayAttribute { get { return Get("SenderEmailDisplayAttribute"); } }
        }
    }
}
