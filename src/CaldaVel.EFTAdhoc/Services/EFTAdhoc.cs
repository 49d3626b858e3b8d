/*
 * Holds the server-side logic for ad hoc file transfers. It checks sender and recipient addresses
 * for format and against the configured destination domain lists, and it creates temporary
 * accounts on the configured EFT site. Each account moves through a state counter stored in its
 * FullName: createTemporaryUser writes 0, finalizeTemporaryUserInformation needs 0 and writes 1,
 * and sendEmailNotifications needs 1 and writes 2 after mailing the credentials. A completed
 * transfer can be audited to the server database. Many public methods serialize on the shared
 * COMLock, entered with Monitor.Enter and released in finally. Because Monitor is re-entrant,
 * nested calls such as validate into isValidEmailAddress do not deadlock.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Configuration;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.IO;
using System.Reflection;
using System.Net.Mail;
using System.ComponentModel;
using System.DirectoryServices;

using System.Collections.Generic;

using System.Security.Principal;
using CaldaVel.EFTAdhoc.ActiveDirectory;
using System.Linq;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
	/// Represents the business logic for the EFT Adhoc Transfer.
	/// </summary>
    public static class EFTAdhoc
    {
        /// <summary>
        /// Object used as lock for the COM components, 
        /// </summary>
        public static object COMLock = new object();

        #region Enums
        /// <summary>
        /// Represents the validation status of the EFT Adhoc object.
        /// </summary>
        public enum EFTAdhocValidationStatus
        {
            /// <summary>
            /// validate reports exactly one of these values per call: Ok on success, otherwise the
            /// first check that failed, in the order that method tests them.
            /// </summary>
            Ok,
            Error_FromIsEmpty,
            Error_ToIsEmpty,
            Error_FilesNull,
            Error_ImageLogoPathEmpty,
            Error_FromIsInvalid,
            Error_ToIsInvalid,
            Error_CcIsInvalid,
            Error_BccIsInvalid,
            Error_FromContainsRestrictedDomains,
            Error_ToContainsRestrictedDomains,
            Error_CcContainsRestrictedDomains,
            Error_BccContainsRestrictedDomains,
            Error_NotEnoughSpaceonTemp,
            Error_NotEnoughSpaceonFileServer
        }
        #endregion

        #region Security
        /// <summary>
        /// Verifies that the user is in a secure role.
        /// </summary>
        /// <param name="currentUser">Thread.CurrentPrincipal.Identity</param>
        /// <returns>True if the user is authenticated.</returns>
        public static Boolean AuthenticateUser(IIdentity currentUser)
        {
            Boolean isSecureRole = false;

            // When the ASP.NET role provider is disabled, every caller is treated as being in the
            // secure role. The check only restricts access once Roles is enabled in configuration.
            if (Roles.Enabled)
            {
                // Membership is looked up by the identity's Name, so currentUser must not be null.
                // The required role name comes from Adhoc.SecureRole.
                isSecureRole = Roles.IsUserInRole(currentUser.Name, Common.Configuration.Adhoc.SecureRole);
            }
            else
            {
                isSecureRole = true;
            }

            return isSecureRole;
        }
        #endregion

        #region Environment
        /// <summary>
        /// Obtiene el Host de EFT.
        /// </summary>
        /// <returns></returns>
        public static string GetEFTHost()
        {
            // Returns the configured file server host URL as stored. Nothing is trimmed or checked
            // here.
            return Common.Configuration.Adhoc.FileServerHostURL;
        }

        #endregion


        #region E-MAIL Methods
        /// <summary>
        /// Validates the email addresses and domains from the user input.
        /// </summary>
        /// <param name="To">To Email address.</param>
        /// <param name="From">From email address.</param>
        /// <param name="Cc">CC email address.</param>
        /// <param name="Bcc">BCC email address.</param>
        /// <param name="Subject">Email subject.</param>
        /// <param name="Body">Notes or title of the email.</param>
        /// <param name="AllowUploads">Predefinded option of the user input to allow uploads.</param>
        /// <param name="SendMeCopy">Predefinded option of the user input to send a copy to the sender email address.</param>
        /// <param name="arTemporaryUploadedFiles">Array of the files uploads already uploaded to the local temporary directory.</param>
        /// <returns></returns>
        public static EFTAdhocValidationStatus validate(string To, string From, string Cc, string Bcc, string Subject, string Body, bool AllowUploads, bool SendMeCopy, string[] arTemporaryUploadedFiles)
        {
            // Checks run in a fixed order and the first failure wins: To empty, From empty,
            // missing files, then format and domain of To, format of From, and format and domain
            // of Cc and Bcc. Subject, Body and SendMeCopy never change the result.
            if (string.IsNullOrEmpty(To))
            {
                return EFTAdhocValidationStatus.Error_ToIsEmpty;
            }


            // Because To is tested first, a request with both To and From empty reports
            // Error_ToIsEmpty, not Error_FromIsEmpty.
            if (string.IsNullOrEmpty(From))
            {
                return EFTAdhocValidationStatus.Error_FromIsEmpty;
            }

            // A null or empty file array is only an error when uploads are not allowed. For
            // example, null files with AllowUploads false gives Error_FilesNull, while null files
            // with AllowUploads true continues to the address checks.
            if (arTemporaryUploadedFiles == null || arTemporaryUploadedFiles.Length == 0)
            {
                if (!AllowUploads)
                {
                    return EFTAdhocValidationStatus.Error_FilesNull;
                }
            }

            // For each field the address format is checked before the domain lists, so a malformed
            // To is reported as invalid even if its domain would also be restricted.
            if (!isValidEmailAddress(To))
            {
                return EFTAdhocValidationStatus.Error_ToIsInvalid;
            }
            if (!isValidEmailDomain(To))
            {
                return EFTAdhocValidationStatus.Error_ToContainsRestrictedDomains;
            }
            // From is checked for format only; it is never passed through the destination domain
            // filter.
            if (!isValidEmailAddress(From))
            {
                return EFTAdhocValidationStatus.Error_FromIsInvalid;
            }
            // Cc and Bcc are optional. Both isValidEmailAddress and isValidEmailDomain return true
            // for null or empty input, so these checks can only fail when addresses are actually
            // supplied.
            if (!isValidEmailAddress(Cc))
            {
                return EFTAdhocValidationStatus.Error_CcIsInvalid;
            }
            if (!isValidEmailDomain(Cc))
            {
                return EFTAdhocValidationStatus.Error_CcContainsRestrictedDomains;
            }
            if (!isValidEmailAddress(Bcc))
            {
                return EFTAdhocValidationStatus.Error_BccIsInvalid;
            }
            if (!isValidEmailDomain(Bcc))
            {
                return EFTAdhocValidationStatus.Error_BccContainsRestrictedDomains;
            }
            return EFTAdhocValidationStatus.Ok;
        }
        /// <summary>
        /// Validates that the email domain to send is valid. (Filtering by WhiteList Destination Domain and BlackList Destination Domain)
        /// </summary>
        /// <param name="emailAddress">Email address of the domain to validate.</param>
        /// <returns>True if the email destination domain is valid. False if the destination domain is not valid.</returns>
        static private bool isValidDestinationDomain(string emailAddress)
        {
            // Both settings are comma- or semicolon-separated domain lists. A whitelist of '*' or
            // blank means any domain, and a blacklist of '*' means only whitelisted domains pass.
            // Trim is called on both values, so neither setting may be null.
            string WL = Common.Configuration.Adhoc.WhiteListDestinationDomain;
            string BL = Common.Configuration.Adhoc.BlackListDestinationDomain;

            // No filtering is configured, because the blacklist is empty and the whitelist is
            // open, so every address is accepted.
            if ((WL.Trim() == "*" || WL.Trim() == "") && BL.Trim() == "")
            {
                return true;
            }

            if (WL.Trim() == "*" || WL.Trim() == "")
            {

                foreach (string DomainBlackListed in BL.Split(new char[] { ',', ';' }))
                {
                    if (isListedDomain(emailAddress, DomainBlackListed))
                    {
                        return false;
                    }
                }

                return true;
            }
            if (BL.Trim() == "*")
            {
                foreach (string DomainWhiteListed in WL.Split(new char[] { ',', ';' }))
                {
                    if (isListedDomain(emailAddress, DomainWhiteListed))
                    {
                        return true;
                    }
                }
                return false;
            }
            return !BL.Split(new char[] { ',', ';' }).Any(d => isListedDomain(emailAddress, d)) && WL.Split(new char[] { ',', ';' }).Any(d => isListedDomain(emailAddress, d));
        }

        /// <summary>
        /// True when the address's domain is the listed domain or one of its subdomains.
        /// </summary>
        static private bool isListedDomain(string emailAddress, string listedDomain)
        {
            // Takes the text after the last '@', trims and lowercases it, and prefixes a dot.
            // Without an '@', LastIndexOf returns -1, so the whole string is used. The leading dot
            // makes suffix matching succeed only on whole labels.
            string domain = "." + emailAddress.Substring(emailAddress.LastIndexOf('@') + 1).Trim().ToLower();
            listedDomain = listedDomain.Trim().TrimStart('@').ToLower();
            return listedDomain != "" && domain.EndsWith("." + listedDomain);
        }

        /// <summary>
        /// Validates a sequence of email domains.
        /// </summary>
        /// <param name="email">email address or sequence of email address separated by comma (,) or semicolon (;).</param>
        /// <returns></returns>
        static public bool isValidEmailDomain(string email)
        {

            // Holds the shared COMLock for the whole check. The finally block releases it even if
            // reading configuration throws.
            Monitor.Enter(COMLock);

            try
            {
                // Null or empty input is accepted, which lets validate pass optional Cc and Bcc
                // fields straight through.
                if (!string.IsNullOrEmpty(email))
                {
                    // The whole string is trimmed once, and individual tokens are not. Surrounding
                    // spaces around the domain do not matter, because isListedDomain trims the
                    // part after '@'.
                    string[] emailTokens = email.Trim().Split(new char[] { ',', ';' });

                    foreach (string emailToken in emailTokens)
                    {
                        if (emailToken.Trim().Length == 0)
                        {
                            continue;
                        }
                        // EnableEmailFiltering is read for each token. When it is off, every token
                        // is accepted whatever the domain lists say.
                        if (Common.Configuration.Adhoc.EnableEmailFiltering)
                        {
                            if (!isValidDestinationDomain(emailToken))
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
                return true;

            }
            finally
            {
                Monitor.Exit(COMLock);
            }
        }
        /// <summary>
        /// Validates the email addres. It can verify a list of email addresses separated by semicolon (;) or comma (,)
        /// </summary>
        /// <param name="email">email address or sequence of email address separated by comma (,) or semicolon (;).</param>
        /// <returns></returns>
        static public bool isValidEmailAddress(string email)
        {

            // Holds COMLock while IsEmail runs on each token, and releases it in finally.
            Monitor.Enter(COMLock);

            try
            {
                if (!string.IsNullOrEmpty(email))
                {
                    String[] emailTokens = email.Trim().Split(new char[] { ',', ';' });

                    foreach (string emailToken in emailTokens)
                    {
                        if (emailToken.Trim().Length == 0)
                        {
                            continue;
                        }
                        if (!Common.GlobalFunction.IsEmail(emailToken.Trim()))
                        {
                            // Returns on the first rejected token; later tokens are not examined.
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    // Null or empty input counts as valid, the same rule isValidEmailDomain uses.
                    return true;
                }
            }
            finally
            {
                Monitor.Exit(COMLock);
            }
        }

        /// <summary>
        /// Gets the from name and the from email of the user input information.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        static public string[] GetFriendlyName(string data)
        {
            // Holds COMLock while the tokens are resolved. The name and address lookups below may
            // load the smart email user list, which re-enters the lock through
            // isValidEmailAddress.
            Monitor.Enter(COMLock);

            try
            {
                // Index 0 receives the display string and index 1 the address string. Both are
                // ';'-separated and keep the input order, so entry n of one belongs to entry n of
                // the other.
                string[] arrayEmailName = new string[2];

                // Commas are turned into ';' first, so both separators split alike. data must not
                // be null. Tokens are not trimmed here, so how a token with spaces is treated
                // depends on IsEmail.
                string[] tokens = data.Replace(",", ";").Split(new char[] { ';' });
                string emailAddress = "";
                string displayAddress = "";

                foreach (string token in tokens)
                {
                    if (Common.GlobalFunction.IsEmail(token))
                    {
                        emailAddress += token + ";";
                        displayAddress += convertEmailtoName(token) + ";";
                    }
                    else
                    {
                        displayAddress += checkName(token) + ";";
                        // checkName runs twice for a non-address token, and each run loads the
                        // user list through LoadEFTUsers. The bracketed name that checkName
                        // returns is what convertNametoEmail can match.
                        emailAddress += convertNametoEmail(checkName(token)) + ";";
                    }
                }

                if (emailAddress.EndsWith(";"))
                {
                    emailAddress = emailAddress.Substring(0, emailAddress.Length - 1);
                }
                if (displayAddress.EndsWith(";"))
                {
                    displayAddress = displayAddress.Substring(0, displayAddress.Length - 1);
                }
                arrayEmailName[0] = displayAddress;
                arrayEmailName[1] = emailAddress;
                return arrayEmailName;
            }
            finally
            {
                Monitor.Exit(COMLock);
            }

        }

        /// <summary>
        /// Returns the input unchanged when smart email boxes are off. Otherwise it trims the text
        /// and strips brackets, then returns '(FullName)' of the first cached user whose FullName
        /// contains the text case-insensitively. With no match, the trimmed, unbracketed text is
        /// returned.
        /// </summary>
        static private string checkName(string name)
        {
            if (Common.Configuration.Adhoc.UseSmartEmailTextBoxes)
            {
                // The list is loaded before the name is inspected, so even a blank name causes a
                // cache lookup or a full user load.
                List<EFTUSERINFO> colUsers = LoadEFTUsers();
                string matched = "";

                name = name.Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    // Replace removes every '(' and, below, every ')', not just the outer pair.
                    // '(Ann (HR))' becomes 'Ann HR'.
                    if (name.StartsWith("("))
                    {
                        name = name.Replace("(", "");
                    }
                    if (name.EndsWith(")"))
                    {
                        name = name.Replace(")", "");
                    }
                    if (!string.IsNullOrEmpty(name))
                    {
                        foreach (EFTUSERINFO eftUser in colUsers)
                        {
                            // This is a partial match, so 'lee' matches 'Ann Lee'. When several
                            // names contain the text, the first user in list order wins.
                            if (eftUser.FullName.ToUpper().Contains(name.ToUpper().Trim()))
                            {
                                //found match, create string
                                matched = "(" + eftUser.FullName + ")";
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(matched))
                        {
                            // name is non-empty here, so replacing it with itself as the pattern
                            // simply yields matched.
                            name = name.Replace(name, matched);
                        }
                    }

                }
            }
            return name;

        }
        /// <summary>
        /// Returns '(FullName)' of the first cached user whose Email equals the trimmed input,
        /// ignoring case. Unknown addresses, and any address when the feature is off, are returned
        /// unchanged.
        /// </summary>
        static private string convertEmailtoName(string email)
        {
            if (Common.Configuration.Adhoc.UseSmartEmailTextBoxes)
            {
                List<EFTUSERINFO> colUsers = LoadEFTUsers();
                string matched = "";
                foreach (EFTUSERINFO eftUser in colUsers)
                {
                    if (eftUser.Email.Equals(email.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        //found match, create string
                        matched = "(" + eftUser.FullName + ")";
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(matched))
                {
                    // email is replaced as a whole, so the result is exactly matched.
                    email = email.Replace(email, matched);
                }
            }
            return email;
        }
        /// <summary>
        /// The input must contain a user's trimmed FullName with exact case, for example '(Ann
        /// Lee)' as produced by checkName. The first such user's Email is returned, otherwise the
        /// input. checkName copies the stored FullName, so its output matches even though its own
        /// search ignored case.
        /// </summary>
        static private string convertNametoEmail(string name)
        {
            if (Common.Configuration.Adhoc.UseSmartEmailTextBoxes)
            {
                List<EFTUSERINFO> colUsers = LoadEFTUsers();
                string matched = "";
                foreach (EFTUSERINFO eftUser in colUsers)
                {
                    if (name.Trim().Contains(eftUser.FullName.Trim()))
                    {
                        //found match, create string
                        matched = eftUser.Email;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(matched))
                {
                    name = matched;
                }
            }
            return name;
        }

        /// <summary>
        /// Serves the smart email user list from the application cache under the key 'EFTUsers'. On
        /// a miss it builds the list with GetUsersforSmartEmails and caches it. Callers in this
        /// class only iterate the list.
        /// </summary>
        static private List<EFTUSERINFO> LoadEFTUsers()
        {
            List<EFTUSERINFO> colUsers = new List<EFTUSERINFO>();

            if (Cache.Current["EFTUsers"] != null)
            {
                // The cached data is cast directly, so anything else stored under 'EFTUsers' would
                // throw InvalidCastException here.
                colUsers = (List<EFTUSERINFO>)Cache.Current["EFTUsers"].GetData();
            }
            else
            {
                colUsers = GetUsersforSmartEmails();
                // The entry lives for CacheDurationnEFTUsersMins minutes. Until it expires,
                // changes to users on the EFT server do not reach the smart boxes.
                Cache.Current.Add("EFTUsers", new CacheItem(TimeSpan.FromMinutes(Common.Configuration.Adhoc.CacheDurationnEFTUsersMins), colUsers));
            }
            return colUsers;
        }


        /// <summary>
        /// Report a software problem to the Administrator.
        /// </summary>
        /// <param name="data">Exception data provided by the web site.</param>
        /// <returns>True if the Administrator was notified.</returns>
        public static Boolean ReportProblem(string data)
        {
            // The try has no catch, so any failure propagates to the caller. A normal return
            // therefore always reports true.
            Boolean notified = false;

            Monitor.Enter(COMLock);

            try
            {
                // Each report uses a fresh MailHelper and MailValues table. The placeholder keys
                // use the same backslash-escaped form as every other MailValues key in this class.
                MailHelper mail = new MailHelper();
                mail.MailValues = new Hashtable();
                mail.MailValues.Add(@"\%DATA\%", data);

                mail.MailValues.Add(@"\%SERVER_TIME\%", Convert.ToString(DateTime.Now));
                Common.GlobalFunction.Log("START -> ReportProblem", Common.LogLevelTypes.Events);

                string MessageBody;
                // The template variant follows EmailTemplateFormat: the HTML error template for
                // HTML, and the plain-text one for any other format.
                if (Common.Configuration.MailContent.EmailTemplateFormat == Common.EmailTemplateFormatTypes.HTML)
                {
                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.ErrorReportTemplate);
                }
                else
                {
                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.ErrorReportTemplateTextPlain);
                }


                //El mensaje es enviado al administrador del Portal, este usua los mismos datos de envio de email.
                mail.SendMessage(Common.Configuration.Adhoc.SystemEmail, Common.Configuration.Adhoc.AdminsitratorEmail, "", "", "SAT Error Report system", MessageBody, false, false);

                // Set only after SendMessage returned; reaching this line is what makes the result
                // true.
                notified = true;
                Common.GlobalFunction.Log("END -> ReportProblem", Common.LogLevelTypes.Events);
            }
            finally
            {
                Monitor.Exit(COMLock);
            }

            return notified;
        }

        /// <summary>
        /// Sends the Custom email to the destination user in the user input.
        /// </summary>
        /// <param name="TemporaryUserName">The temporary username of the process.</param>
        /// <param name="TemporaryPassword">The temporary password of the process.</param>
        /// <param name="To">User input "To" value.</param>
        /// <param name="From">User input "From" value.</param>
        /// <param name="Cc">User input "CC" value.</param>
        /// <param name="Bcc">User input "BCC" value.</param>
        /// <param name="Subject">User input "Subject" value.</param>
        /// <param name="Body">User input "Body" value.</param>
        /// <param name="AllowUploads">Defined Option of upload permission to the user input.</param>
        /// <param name="SendMeCopy">Defined Option to send a copy to the sender of the process to the sender.</param>
        /// <param name="TemporaryUploadedFiles">List of the files uploaded in the local temporary folder.</param>
        public static void sendEmailNotifications(String TemporaryUserName, String TemporaryPassword, String To, String From, String Cc, String Bcc, String Subject, String Body, bool AllowUploads, bool SendMeCopy, List<EFTFileInfo> TemporaryUploadedFiles)
        {
            // The state check, the sends and the final state change all run under COMLock. No
            // other locked method here can run between checking state 1 and writing state 2.
            Monitor.Enter(COMLock);

            try
            {
                Common.GlobalFunction.Log("START -> Send Email", Common.LogLevelTypes.Events);

                // The stored state must be exactly 1: finalizeTemporaryUserInformation has run and
                // no email has been sent yet. Any other state logs and throws error code 10030.
                // Because the password is passed, ValidateAccountState also verifies it against
                // the site.
                if (ValidateAccountState(TemporaryUserName, TemporaryPassword, 2))
                {
                    //Adding security check here, to ensure the "from" is the authenticated person.

                    if (FromFieldIsLocked() && Common.Configuration.ActiveDirectoryExtensions.ValidateEmailAddressesFromAD)
                    {
                        // When the From field is locked and AD validation is on, From must equal
                        // the current principal's sender attribute under an exact, case-sensitive
                        // comparison. A mismatch throws before any mail is built or sent.
                        adUser aduser = new adUser();
                        aduser.LoadConfiguration();

                        if (From != aduser.GetUserProperty(Thread.CurrentPrincipal.Identity, aduser.SenderEmailDisplayAttribute))
                        {
                            throw new ApplicationException("E-mail field validation failed. Missing or non-matching values.");
                        }
                    }
                    // Builds one filename per line for FILE_LIST, ending each with '<BR>' in HTML
                    // mode or a newline in plain text. TemporaryUploadedFiles must not be null,
                    // because foreach would throw.
                    String FileList = "";

                    foreach (EFTFileInfo file in TemporaryUploadedFiles)
                    {
                        if (Common.Configuration.MailContent.EmailTemplateFormat == Common.EmailTemplateFormatTypes.HTML)
                        {
                            FileList += file.Filename + "<BR>";
                        }
                        else
                        {
                            FileList += file.Filename + "\n";
                        }
                    }


                    // One MailValues table collects every placeholder, and every template rendered
                    // in this call reuses it. The username and password messages therefore share
                    // the same values.
                    MailHelper mail = new MailHelper();
                    mail.MailValues = new Hashtable();

                    if (Common.Configuration.MailContent.EmailTemplateFormat == Common.EmailTemplateFormatTypes.HTML)
                    {
                        // In HTML mode the notes and subject are HTML-encoded and newlines in the
                        // notes become '<BR>'. In plain text they are inserted as typed.
                        mail.MailValues.Add(@"\%NOTES\%", HttpUtility.HtmlEncode(Body).Replace("\n", "<BR>"));
                        mail.MailValues.Add(@"\%SUBJECT\%", HttpUtility.HtmlEncode(Subject));
                    }
                    else
                    {
                        mail.MailValues.Add(@"\%NOTES\%", Body);
                        mail.MailValues.Add(@"\%SUBJECT\%", Subject);
                    }

                    // An empty list, which covers transfers without files, puts ' (No files were
                    // sent)' in FILE_LIST.
                    if (FileList == "")
                    {
                        mail.MailValues.Add(@"\%FILE_LIST\%", " (No files were sent)");
                    }
                    else
                    {
                        mail.MailValues.Add(@"\%FILE_LIST\%", FileList);
                    }

                    // Seeded from Environment.TickCount and used only for the EID placeholder.
                    // Next(0, 1000) gives a value from 0 to 999.
                    Random srnd = new Random(Environment.TickCount);

                    #region Truncate the port
                    String URLString = Common.Configuration.MailContent.URLPattern;
                    if (Common.Configuration.MailContent.URLPattern.Contains("https://") && Common.Configuration.MailContent.URLPattern.EndsWith(":443"))
                    {
                        URLString = Common.Configuration.MailContent.URLPattern.Substring(0, (Common.Configuration.MailContent.URLPattern.Length - 4));

                    }
                    else if (Common.Configuration.MailContent.URLPattern.Contains("http://") && Common.Configuration.MailContent.URLPattern.EndsWith(":80"))
                    {
                        URLString = Common.Configuration.MailContent.URLPattern.Substring(0, (Common.Configuration.MailContent.URLPattern.Length - 3));

                    }
                    #endregion

                    mail.MailValues.Add(@"\%EID\%", srnd.Next(0, 1000));
                    mail.MailValues.Add(@"\%URL\%", URLString);


                    // The single-click link carries the temporary username and password joined by
                    // ':'. The pair goes through Encode64 and is then URL-encoded for the wtcQID
                    // query parameter. It is added for every behavior, whether or not the chosen
                    // template refers to it.
                    string str = Common.GlobalFunction.Encode64(TemporaryUserName + ":" + TemporaryPassword);
                    string encodedstr = HttpUtility.UrlEncode(str);
                    mail.MailValues.Add(@"\%SINGLE_CLICK_URL\%", URLString + @"/?wtcQID=" + encodedstr);

                    mail.MailValues.Add(@"\%USERNAME\%", TemporaryUserName);
                    // In HTML mode the password is HTML-encoded so characters such as '<' or '&'
                    // display literally. Plain text inserts it raw.
                    if (Common.Configuration.MailContent.EmailTemplateFormat == Common.EmailTemplateFormatTypes.HTML)
                    {
                        mail.MailValues.Add(@"\%PASSWORD\%", HttpUtility.HtmlEncode(TemporaryPassword));
                    }
                    else
                    {
                        mail.MailValues.Add(@"\%PASSWORD\%", TemporaryPassword);
                    }

                    // The inline logo reference 'cid:Logo' is written only for HTML templates, and
                    // only when RemoveImageLogoAttachment is false. Otherwise the placeholder
                    // becomes empty.
                    if (Common.Configuration.MailContent.EmailTemplateFormat == Common.EmailTemplateFormatTypes.HTML)
                    {
                        if (Common.Configuration.MailContent.RemoveImageLogoAttachment == true)
                        {
                            mail.MailValues.Add(@"\%IMAGE_LOGO\%", "");
                        }
                        else
                        {
                            mail.MailValues.Add(@"\%IMAGE_LOGO\%", "<img src='cid:Logo'>");
                        }
                    }
                    else
                        mail.MailValues.Add(@"\%IMAGE_LOGO\%", "");

                    // EXPIRY_DAYS receives a DateTime, today plus Expirydays, not a number of
                    // days. With Expirydays 7, the mail gets the date a week from today.
                    mail.MailValues.Add(@"\%EXPIRY_DAYS\%", DateTime.Today.AddDays(Common.Configuration.Adhoc.Expirydays));
                    mail.MailValues.Add(@"\%FROM\%", From);
                    mail.MailValues.Add(@"\%SERVER_TIME\%", Convert.ToString(DateTime.Now));
                    mail.MailValues.Add(@"\%TO_USER_EMAIL\%", To);
                    // The path is plain string concatenation of ImageLogoPath and
                    // ImageLogoFileName, so ImageLogoPath needs its own trailing separator.
                    mail.ImageLogoFile = new FileInfo(Common.Configuration.MailContent.ImageLogoPath + Common.Configuration.MailContent.ImageLogoFileName);

                    if (Common.Configuration.MailContent.EmailTemplateFormat == Common.EmailTemplateFormatTypes.HTML)
                    {
                        // EmailBehavior decides who gets which template. The options are one
                        // combined message to To; username and password in two messages to To;
                        // both messages to the sender; username to To and password to the sender;
                        // or a single-click message to To. Any other value falls back to the
                        // combined message.
                        switch (Common.Configuration.Adhoc.EmailBehavior)
                        {
                            case Common.EmailBehaviorTypes.UsernameAndPasswordInOneEmailToRecipient:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernamePasswordTemplate);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);

                                    break;
                                }
                            case Common.EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToRecipient:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernameMessageTemplate);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);

                                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.PasswordMessageTemplate);
                                    // With PasswordEmailOffset 0 the password message is sent
                                    // synchronously right after the username message; any other
                                    // value uses SendMessageAsync. The offset itself is not passed
                                    // to either call.
                                    if (Common.Configuration.Adhoc.PasswordEmailOffset == 0)
                                    {
                                        mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }
                                    else
                                    {

                                        mail.SendMessageAsync(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }
                                    break;

                                }
                            case Common.EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToSender:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernameMessageTemplate);
                                    // In this behavior the sender is the one notified. SystemEmail
                                    // is the From address, the user's From address is the
                                    // recipient, and the original Cc and Bcc are kept.
                                    mail.SendMessage(Common.Configuration.Adhoc.SystemEmail, From, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);

                                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.PasswordMessageTemplate);
                                    if (Common.Configuration.Adhoc.PasswordEmailOffset == 0)
                                    {
                                        mail.SendMessage(Common.Configuration.Adhoc.SystemEmail, From, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }
                                    else
                                    {

                                        mail.SendMessageAsync(Common.Configuration.Adhoc.SystemEmail, From, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }

                                    break;

                                }
                            case Common.EmailBehaviorTypes.UsernameToRecipientAndPasswordToSender:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernameMessageTemplate);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);

                                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.PasswordMessageTemplate);
                                    if (Common.Configuration.Adhoc.PasswordEmailOffset == 0)
                                    {
                                        // The password goes only to the sender, with Cc and Bcc
                                        // emptied. The username message above still reaches To, Cc
                                        // and Bcc.
                                        mail.SendMessage(Common.Configuration.Adhoc.SystemEmail, From, "", "", Subject, MessageBody, SendMeCopy, false);
                                    }
                                    else
                                    {

                                        mail.SendMessageAsync(Common.Configuration.Adhoc.SystemEmail, From, "", "", Subject, MessageBody, SendMeCopy, false);
                                    }

                                    break;

                                }
                            case Common.EmailBehaviorTypes.SingleClickAuthentication:
                                {
                                    // Single-click mode sends one message to the recipients,
                                    // rendered from the single-click template, which has the
                                    // SINGLE_CLICK_URL value available.
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.SingleClickAuthMessageTemplate);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);
                                    break;
                                }
                            default:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernamePasswordTemplate);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);
                                    break;
                                }
                        }
                    }
                    else
                    {
                        // Mirrors the HTML switch case for case, using the TextPlain variant of
                        // each template.
                        switch (Common.Configuration.Adhoc.EmailBehavior)
                        {
                            case Common.EmailBehaviorTypes.UsernameAndPasswordInOneEmailToRecipient:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernamePasswordTemplateTextPlain);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);

                                    break;
                                }
                            case Common.EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToRecipient:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernameMessageTemplateTextPlain);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);

                                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.PasswordMessageTemplateTextPlain);
                                    if (Common.Configuration.Adhoc.PasswordEmailOffset == 0)
                                    {
                                        mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }
                                    else
                                    {

                                        mail.SendMessageAsync(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }
                                    break;

                                }
                            case Common.EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToSender:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernameMessageTemplateTextPlain);
                                    mail.SendMessage(Common.Configuration.Adhoc.SystemEmail, From, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);

                                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.PasswordMessageTemplateTextPlain);
                                    if (Common.Configuration.Adhoc.PasswordEmailOffset == 0)
                                    {
                                        mail.SendMessage(Common.Configuration.Adhoc.SystemEmail, From, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }
                                    else
                                    {

                                        mail.SendMessageAsync(Common.Configuration.Adhoc.SystemEmail, From, Cc, Bcc, Subject, MessageBody, SendMeCopy,false);
                                    }

                                    break;

                                }
                            case Common.EmailBehaviorTypes.UsernameToRecipientAndPasswordToSender:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernameMessageTemplateTextPlain);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);

                                    MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.PasswordMessageTemplateTextPlain);
                                    if (Common.Configuration.Adhoc.PasswordEmailOffset == 0)
                                    {
                                        mail.SendMessage(Common.Configuration.Adhoc.SystemEmail, From, "", "", Subject, MessageBody, SendMeCopy, false);
                                    }
                                    else
                                    {

                                        mail.SendMessageAsync(Common.Configuration.Adhoc.SystemEmail, From, "", "", Subject, MessageBody, SendMeCopy, false);
                                    }

                                    break;

                                }
                            case Common.EmailBehaviorTypes.SingleClickAuthentication:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.SingleClickAuthMessageTemplateTextPlain);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);
                                    break;
                                }
                            default:
                                {
                                    string MessageBody = mail.GetMailContentFromTemplate(Common.Configuration.MailContent.UsernamePasswordTemplateTextPlain);
                                    mail.SendMessage(From, To, Cc, Bcc, Subject, MessageBody, SendMeCopy, false);
                                    break;
                                }
                        }
                    }

                    //SO that we don't send multiple emails for the same process
                    ChangeAccountState(TemporaryUserName, TemporaryPassword, 2, false);
                    // By now the state has been set to 2 without a second validation. A repeated
                    // call for the same account fails the state check and throws 10030 instead of
                    // mailing again.
                    Common.GlobalFunction.Log(string.Format("   Email sent successfully."), Common.LogLevelTypes.Info);
                }
                else
                {
                    Common.GlobalFunction.Log("Account user state is invalid", Common.LogLevelTypes.Error);
                    // Any state other than 1, a wrong password, a missing user or a missing site
                    // all end here with the same error code.
                    throw new ApplicationException("An Internal error has occurred. Error Code 10030");
                }
            }
            finally
            {
                Monitor.Exit(COMLock);
            }
            // Logged only on success. An exception skips this line after the finally has released
            // the lock.
            Common.GlobalFunction.Log("END-> Send Email", Common.LogLevelTypes.Events);

        }

        #endregion
        #region File functions

        /// <summary>
        /// Gets the quantity of days to expire out of the Exchange of Files.
        /// </summary>
        /// <returns></returns>
        public static short GetExpirationDays()
        {
            // The same setting drives the account expiry in finalizeTemporaryUserInformation and
            // the EXPIRY_DAYS date in notification emails.
            return Common.Configuration.Adhoc.Expirydays;
        }


        #endregion

        #region Account Functions
        /// <summary>
        /// Validates if the process username has the same state as the process requires.
        /// </summary>
        /// <param name="TemporaryUserName">The username of the process.</param>
        /// <param name="TemporaryPassword">The password of the user. This one is optional.</param>
        /// <param name="NewState">The new state the process is about to change. The state must be sequential order. State 1 is required to upgrade to state 2.</param>
        /// <returns>True if the new state request is valid.</returns>
        private static Boolean ValidateAccountState(String TemporaryUserName, String TemporaryPassword, Int32 NewState)
        {

            // Returns true only when the site exists, the password (if given) validates, the user
            // exists and the stored state equals NewState minus 1. Every failure path only logs
            // and returns false; this method throws for none of them.
            Boolean Success = false;
            Common.GlobalFunction.Log("START-> ValidateAccountState", Common.LogLevelTypes.Events);

            string SettingsLevel = Common.Configuration.Adhoc.SettingsLevel;

            // The checks run in this order: site, password, user, state. Each failure stops the
            // remaining checks.
            CaldaVel.EFTServices.Server Server = new CaldaVel.EFTServices.Server();



            Common.GlobalFunction.Log(string.Format("   Searching for Site '{0}' ", Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);
            if (Server.SiteExist(Common.Configuration.Adhoc.SiteName))
            {

                Common.GlobalFunction.Log(string.Format("   '{0}' Site Name Found on EFT Server...", Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);


                CaldaVel.EFTServices.Site eftSite = new CaldaVel.EFTServices.Site(Common.Configuration.Adhoc.SiteName);
                Common.GlobalFunction.Log(string.Format("   Validating Password for [{0}] account...", TemporaryUserName), Common.LogLevelTypes.Info);

                // An empty password skips verification. finalizeTemporaryUserInformation relies on
                // this by passing ''.
                if (string.IsNullOrEmpty(TemporaryPassword) || eftSite.ValidatePassword(TemporaryUserName, TemporaryPassword))
                {
                    Common.GlobalFunction.Log(string.Format("   Searching for Account '{0}' on {1} ", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);
                    CaldaVel.EFTServices.User eftUser = new CaldaVel.EFTServices.User(Common.Configuration.Adhoc.SiteName, TemporaryUserName);
                    if (eftUser.Exist())
                    {
                        Common.GlobalFunction.Log(string.Format("   User account '{0}' found on {1} ", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Info);

                        // FullName is read only after LoadGeneralSettings has filled the user
                        // object.
                        eftUser.LoadGeneralSettings();

                        #region Verify the account state

                        // The state lives inside the user's FullName as a '(STATE=' marker,
                        // written by createTemporaryUser, finalizeTemporaryUserInformation and
                        // ChangeAccountState.
                        String AccountState = Common.GlobalFunction.ExtractValueFromFullName(eftUser.FullName, "(STATE=");

                        int OldState = 0;

                        // If the extracted text does not parse, TryParse sets OldState to 0, so an
                        // account without a readable marker counts as state 0. For example,
                        // '(STATE=0)' with NewState 1 succeeds, while the same FullName with
                        // NewState 2 fails.
                        int.TryParse(AccountState, out OldState);
                        Common.GlobalFunction.Log(string.Format("   OldState=[{0}]; NewState=[{1}]  ", OldState.ToString(), NewState.ToString()), Common.LogLevelTypes.Verbose);

                        // Only forward steps of exactly one are allowed. Old 1 to new 2 passes;
                        // old 0 to new 2 fails as not the next state; old 2 to new 2 fails as not
                        // greater.
                        if (OldState < NewState)
                        {
                            if (OldState + 1 == NewState)
                            {
                                Success = true;
                            }
                            else
                            {
                                Common.GlobalFunction.Log(string.Format("   New State is not the next logical state than old State", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Error);
                            }
                        }
                        else
                        {
                            Common.GlobalFunction.Log(string.Format("   New state must be greater than old state.  ", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Error);

                        }
                        #endregion
                    }
                    else
                    {
                        Common.GlobalFunction.Log(string.Format("   User account '{0}' NOT found on {1} ", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Error);
                    }
                }
                else
                {
                    Common.GlobalFunction.Log(string.Format("   Password provided is not valid for User account '{0}' ", TemporaryUserName), Common.LogLevelTypes.Error);
                }
            }

            Common.GlobalFunction.Log("END-> ValidateAccountState", Common.LogLevelTypes.Events);

            return Success;
        }

        /// <summary>
        /// Changes the process username state to the new if the PerformValidation is true and it validates the current process state to the new state is right.
        /// </summary>
        /// <param name="TemporaryUserName">The username of the process.</param>
        /// <param name="TemporaryPassword">The password of the user. This one is optional.</param>
        /// <param name="NewState">The new process state.</param>
        /// <param name="PerformValidation">True if it will need to ValidateAccountState first.</param>        
        /// <returns>True if the state has changed with success.</returns>
        private static Boolean ChangeAccountState(String TemporaryUserName, String TemporaryPassword, Int32 NewState, bool PerformValidation)
        {
            // With PerformValidation false, as both callers in this class pass, the state is
            // written without reading the current one.
            Boolean Success = false;
            Common.GlobalFunction.Log("START-> ChangeAccountState", Common.LogLevelTypes.Events);

            if (!PerformValidation || ValidateAccountState(TemporaryUserName, TemporaryPassword, NewState))
            {
                Common.GlobalFunction.Log(string.Format("   Searching for Account '{0}' on {1} ", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);
                // The user is looked up again by site name and username rather than reused from an
                // earlier validation.
                CaldaVel.EFTServices.User eftUser = new CaldaVel.EFTServices.User(Common.Configuration.Adhoc.SiteName, TemporaryUserName);
                if (eftUser.Exist())
                {
                    Common.GlobalFunction.Log(string.Format("   User account '{0}' found on {1} ", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Info);

                    eftUser.LoadGeneralSettings();
                    Common.GlobalFunction.Log(string.Format("   Changing user account [{0}] state {1}", TemporaryUserName, NewState.ToString()), Common.LogLevelTypes.Verbose);

                    // InsertValueToFullName sets the '(STATE=' marker in the loaded FullName, and
                    // SaveGeneralSettings below persists it.
                    eftUser.FullName = Common.GlobalFunction.InsertValueToFullName(eftUser.FullName, "(STATE=", NewState.ToString());

                    eftUser.SaveGeneralSettings();
                    Common.GlobalFunction.Log(string.Format("   '{0}' User account state changed to [{1}]", TemporaryUserName, NewState.ToString()), Common.LogLevelTypes.Verbose);
                    Success = true;
                }
                else
                {
                    // A missing user logs an error and returns false. Both callers in this class
                    // ignore the return value.
                    Common.GlobalFunction.Log(string.Format("   User account '{0}' NOT found on {1} ", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Error);
                }
            }

            Common.GlobalFunction.Log("END-> ChangeAccountState", Common.LogLevelTypes.Events);

            return Success;
        }

        /// <summary>
        /// Change the users password.
        /// </summary>
        /// <param name="TemporaryUserName"></param>
        /// <param name="NewTemporaryPassword"></param>
        public static void ChangeUserPassword(string TemporaryUserName,  string NewTemporaryPassword)
        {
            // Delegates straight to the site, with no lock, state check or logging.
            CaldaVel.EFTServices.Site eftSite = new CaldaVel.EFTServices.Site(Common.Configuration.Adhoc.SiteName);
            eftSite.ChangeUserPassword(TemporaryUserName, NewTemporaryPassword);
        }

        /// <summary>
        /// Verifies if the form mail is lock or free.
        /// </summary>
        /// <returns></returns>
        public static Boolean FromFieldIsLocked()
        {
            // The From field counts as locked only when both SetFromFieldWithEmail and
            // LockFromField are on.
            if (!Common.Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail) return false;
            return Common.Configuration.Adhoc.LockFromField;
        }

        /// <summary>
        /// Prepares the account to receive files and renew the license for another file cycle upload.
        /// </summary>
        /// <param name="TemporaryUserName">The name of the user to prepare to receive files</param>
        public static void PrepareAccountforTempUpload(String TemporaryUserName)
        {
            // Holds COMLock while the user is loaded and the upload permissions are applied to the
            // user's home folder.
            Monitor.Enter(COMLock);

            try
            {
                CaldaVel.EFTServices.Site eftSite = new CaldaVel.EFTServices.Site(Common.Configuration.Adhoc.SiteName);
                CaldaVel.EFTServices.User User = new CaldaVel.EFTServices.User(Common.Configuration.Adhoc.SiteName, TemporaryUserName);

                // LoadGeneralSettings must succeed before User.HomeFolder is read below. A failure
                // is logged and rethrown as error 10016 with the original exception inside.
                try
                {
                    Common.GlobalFunction.Log(string.Format("      Getting a reference to the user '{0}' on site '{1}'...", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);

                    User.LoadGeneralSettings();

                }
                catch (Exception ex)
                {
                    Common.GlobalFunction.Log(string.Format("      Could not get a reference to the user {0} on site {1}, Error:{2}", TemporaryUserName, Common.Configuration.Adhoc.SiteName, ex.Message), Common.LogLevelTypes.Error);
                    throw new System.ApplicationException("An Internal error has occurred. Error Code 10016", ex);
                }
                Common.GlobalFunction.Log(string.Format("      Successfully get reference to the user '{0}' on site '{1}'.", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Info);

                // Grants directory listing, upload, append and directory creation on the home
                // folder and turns download off. Permissions not set here keep whatever default
                // PermissionSet gives them.
                CaldaVel.EFTServices.PermissionSet permissionSet = new CaldaVel.EFTServices.PermissionSet();
                permissionSet.Folder = User.HomeFolder;
                permissionSet.Client = TemporaryUserName;
                permissionSet.DirList = true;
                permissionSet.FileDownload = false;

                Common.GlobalFunction.Log(string.Format("      Setting file upload and append permissions for temporary EFT user '{0}'...", TemporaryUserName), Common.LogLevelTypes.Verbose);
                permissionSet.FileUpload = true;
                permissionSet.FileAppend = true;
                permissionSet.DirCreate = true;

                try
                {
                    // SetPermissions is called with true here and with false in
                    // finalizeTemporaryUserInformation. A failure is logged with its stack trace
                    // and rethrown as error 10015.
                    eftSite.SetPermissions(permissionSet, true);
                }
                catch (System.Exception ex)
                {
                    Common.GlobalFunction.Log(string.Format("      Failed to set permissions for user {0} on site {1}\n\n\n Error: {2} StackTrace: {3}", TemporaryUserName, Common.Configuration.Adhoc.SiteName, ex.Message, ex.StackTrace), Common.LogLevelTypes.Error);
                    throw new System.ApplicationException("An Internal error has occurred. Error Code 10015", ex);
                }
                Common.GlobalFunction.Log(string.Format("      Successfully set file upload and directory listing permissions for temporary EFT user '{0}'.", TemporaryUserName), Common.LogLevelTypes.Info);
            }
            finally
            {
                Monitor.Exit(COMLock);
            }
        }

        #region Account Password manipulation
        /// <summary>
        /// Generates a temporary account username.
        /// </summary>
        /// <returns>Returns a valid temporary username.</returns>
        public static String GenerateTemporaryAccount()
        {
            Monitor.Enter(COMLock);

            try
            {
                // The name length is TempUserNameLength, and the second rndPasswd argument is a
                // quarter of it by integer division. A length of 10 gives 2, and any length under
                // 4 gives 0.
                return Common.GlobalFunction.rndPasswd(Common.Configuration.Adhoc.TempUserNameLength, Common.Configuration.Adhoc.TempUserNameLength / 4, 0, 0, 0, false);

            }
            finally
            {
                Monitor.Exit(COMLock);
            }

        }

        /// <summary>
        /// Generates a random password for a given username.
        /// </summary>
        /// <param name="TemporaryUserName">Username where the password will be assigned.</param>
        /// <returns>A valid password.  String.Empty if the account could not been created.</returns>
        public static String GeneratePassword(String TemporaryUserName)
        {
            // Stays '' when the configured site does not exist, which is the empty result the
            // summary describes.
            String TemporaryPassword = "";

            Monitor.Enter(COMLock);
            try
            {
                Common.GlobalFunction.Log(string.Format("      Creating Complex Password for user '{0}' on site '{1}' ...", TemporaryUserName, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);
                // Any exception from the server calls is logged with its stack trace and rethrown
                // as error 10024.
                CaldaVel.EFTServices.Server Server = new CaldaVel.EFTServices.Server();
                if (Server.SiteExist(Common.Configuration.Adhoc.SiteName))
                {
                    CaldaVel.EFTServices.Site Site = new CaldaVel.EFTServices.Site(Common.Configuration.Adhoc.SiteName);
                    // The password is generated by the site for this username under the configured
                    // settings level.
                    TemporaryPassword = Site.CreateComplexPassword(TemporaryUserName, Common.Configuration.Adhoc.SettingsLevel);
                }

                Common.GlobalFunction.Log(string.Format("      Complex Password for user '{0}' created .", TemporaryUserName), Common.LogLevelTypes.Info);
            }
            catch (System.Exception ex)
            {
                Common.GlobalFunction.Log(string.Format("      The Complex Password for user '{0}' can not be created on site {1} Error: {2} \n\n\n StackTrace: {3}", TemporaryUserName, Common.Configuration.Adhoc.SiteName, ex.Message, ex.StackTrace), Common.LogLevelTypes.Error);
                throw new System.ApplicationException("An Internal error has occurred. Error Code 10024", ex);
            }
            finally
            {
                Monitor.Exit(COMLock);
            }
            return TemporaryPassword;
        }
        #endregion

        #region Account methods

        /// <summary>
        /// Creates an EFT User.
        /// </summary>
        /// <param name="TemporaryUserName">The Name of the temporary user to create</param>
        /// <param name="TemporaryPassword">The Password of the temporary user to create</param>
        public static void createTemporaryUser(String TemporaryUserName, String TemporaryPassword)
        {
            Monitor.Enter(COMLock);

            try
            {
                Common.GlobalFunction.Log("START-> Create Temporary User", Common.LogLevelTypes.Events);

                string SettingsLevel = Common.Configuration.Adhoc.SettingsLevel;

                Common.GlobalFunction.Log(string.Format("   Creating EFT Temporary User for Setting level {0} on EFT Server...", Common.Configuration.Adhoc.SettingsLevel), Common.LogLevelTypes.Info);

                CaldaVel.EFTServices.Server Server = new CaldaVel.EFTServices.Server();

                // If the site does not exist, no user is created and the method returns normally,
                // logging only START and END.
                if (Server.SiteExist(Common.Configuration.Adhoc.SiteName))
                {
                    CaldaVel.EFTServices.Site eftSite = new CaldaVel.EFTServices.Site(Common.Configuration.Adhoc.SiteName);
                    // The settings level template is loaded first so its home folder can decide
                    // the user's home folder.
                    CaldaVel.EFTServices.UserTemplate eftSettingsLevel = new CaldaVel.EFTServices.UserTemplate(Common.Configuration.Adhoc.SiteName, Common.Configuration.Adhoc.SettingsLevel);
                    eftSettingsLevel.Load();

                    CaldaVel.EFTServices.User eftUser;
                    DateTime expirationdate;

                    // The user object is only built up in memory here; nothing reaches the server
                    // until SaveGeneralSettings.
                    eftUser = new CaldaVel.EFTServices.User(Common.Configuration.Adhoc.SiteName, TemporaryUserName);
                    eftUser.UserSettingTemplate = Common.Configuration.Adhoc.SettingsLevel;

                    expirationdate = DateTime.Today.AddDays(1); // Temporary expiration until the registration is finalized.

                    // Expiration is set on the user instead of being inherited from the template.
                    // finalizeTemporaryUserInformation later replaces the date when Expirydays is
                    // zero or more.
                    eftUser.Expire.Inherited = false;
                    eftUser.Expire.Value = true;
                    eftUser.ExpirationDate = expirationdate;
                    // FullName starts as '(STATE=0)', the marker ValidateAccountState reads.
                    // finalizeTemporaryUserInformation later appends the real name and URL after
                    // it.
                    eftUser.FullName = "(STATE=0)";
                    // The home folder is the template's HomeFolder with the username appended, so
                    // the template folder must end with '/'. For example, '/Level/' plus 'ab12'
                    // gives '/Level/ab12'; TryConnect creates templates with that trailing slash.
                    // Without a template folder, the path is built from the settings level and the
                    // username.
                    if (eftSettingsLevel.HasHomeFolder == true)
                    {
                        eftUser.HomeFolder = eftSettingsLevel.HomeFolder + TemporaryUserName;
                    }
                    else
                    {
                        eftUser.HomeFolder = "/" + Common.Configuration.Adhoc.SettingsLevel + "/" + TemporaryUserName;
                    }
                    eftUser.HasHomeFolder.Value = true;
                    eftUser.AutoAssignFolder = true;
                    eftUser.Enable.Value = true;

                    // The password set here is the one later validated in ValidateAccountState and
                    // mailed in sendEmailNotifications.
                    eftUser.Password = TemporaryPassword;
                    eftUser.Passwordtype = CaldaVel.EFTServices.PasswordType.Regular;

                    // Making the home folder the root is wrapped on its own so its failure maps to
                    // error 10017. Nothing is saved in that case, because SaveGeneralSettings
                    // comes after.
                    try
                    {
                        Common.GlobalFunction.Log(string.Format("      Setting home directory..."), Common.LogLevelTypes.Verbose);

                        // EFT SDK docummentation statement:
                        // At any given time, only one member of the group can be designated as a home folder. Under these circumstances, the value of the AllowChange argument is limited to true if NewValue is true. 
                        // If there is not already a home folder, you can set this value to false.

                        eftUser.IsHomeFolderRoot.SetValue(true, false);
                        Common.GlobalFunction.Log(string.Format("      Successfully set home directory."), Common.LogLevelTypes.Info);

                    }
                    catch (Exception ex)
                    {
                        Common.GlobalFunction.Log(string.Format("      Could not set user home directory as root folder for user {0} on site {1}, Error:{2}", TemporaryUserName, Common.Configuration.Adhoc.SiteName, ex.Message), Common.LogLevelTypes.Error);
                        throw new System.ApplicationException("An Internal error has occurred. Error Code 10017", ex);
                    }

                    // All properties above are persisted in a single save, after each one has been
                    // set.
                    eftUser.SaveGeneralSettings();

                }

                Common.GlobalFunction.Log("END-> Create Temporary User", Common.LogLevelTypes.Events);
            }
            finally
            {
                Monitor.Exit(COMLock);
            }
        }
   
        /// <summary>
        /// Sets the definitive information of the temporary user.
        /// </summary>
        /// <param name="username">The username of the User to finalize.</param>
        /// <param name="FullName">The fullname of the sender.</param>
        /// <param name="Description">The description  of the sender.</param>
        /// <param name="Phone">The Phone of the sender.</param>
        /// <param name="Fax">The Fax of the sender.</param>
        /// <param name="Email">The Email address of the sender.</param>
        /// <param name="Custom1">The Custom field 1 of the sender.</param>
        /// <param name="Custom2">The Custom field 2 of the sender.</param>
        /// <param name="Custom3">The Custom field 3 of the sender.</param>
        /// <param name="Comments">The comments of the sender.</param>
        /// <param name="AllowUploads">True if the sender has allow upload permissions. (The value is the default permission and not the user input)</param>
        public static void finalizeTemporaryUserInformation(String username, String FullName, String Description, String Phone, String Fax, String Email, String Custom1, String Custom2, String Custom3, String Comments, bool AllowUploads)
        {
            Monitor.Enter(COMLock);

            try
            {
                char[] charsToTrim = { ';', ' ' };
                Email = Email.Trim(charsToTrim);

                Common.GlobalFunction.Log("START-> Finalize Temporary User Information", Common.LogLevelTypes.Events);
                Common.GlobalFunction.Log("   Finalizing Temporary User Information...", Common.LogLevelTypes.Info);

                // Requires state 0 from createTemporaryUser. The empty password skips password
                // verification.
                if (ValidateAccountState(username, "", 1))
                {
                    CaldaVel.EFTServices.User User = new CaldaVel.EFTServices.User(Common.Configuration.Adhoc.SiteName, username);

                    User.LoadGeneralSettings();
                    try
                    {
                        // A value of -1 or lower skips this block and keeps the one-day expiry set
                        // by createTemporaryUser. Expirydays 0 expires today, and 7 expires a week
                        // from today.
                        if (Common.Configuration.Adhoc.Expirydays > -1)
                        {
                            DateTime expirationdate = DateTime.Today.AddDays(Common.Configuration.Adhoc.Expirydays);
                            try
                            {
                                Common.GlobalFunction.Log(string.Format("      Setting expiry date for user '{0}' on site '{1}'...", username, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);
                                User.Expire.Value = true;
                                User.ExpirationDate = expirationdate;
                                Common.GlobalFunction.Log(string.Format("      Successfully set expiry date for user '{0}' on site '{1}'.", username, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Info);
                            }
                            catch (Exception ex)
                            {
                                Common.GlobalFunction.Log(string.Format("      Failed to set expiry date for user '{0}' on site '{1}', Error:{2}", username, Common.Configuration.Adhoc.SiteName, ex.Message), Common.LogLevelTypes.Error);
                                throw new System.ApplicationException("An Internal error has occurred. Error Code 10018", ex);
                            }
                            Common.GlobalFunction.Log(string.Format("   Successfully created temporary user for Setting level '{0}' on EFT Server created. ", Common.Configuration.Adhoc.SettingsLevel), Common.LogLevelTypes.Info);
                        }

                        try
                        {
                            Common.GlobalFunction.Log(string.Format("      Setting Email for user '{0}' on site '{1}'...", username, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Verbose);
                            // The account is enabled together with the profile fields. A failure
                            // in this block is wrapped as error 10018 and then again by the outer
                            // catch.
                            User.Enable.Value = true;
                            User.Email = Email;
                            // FullName becomes the state marker set to 1, then the sender's name,
                            // then '(URL=' with the configured URL pattern. Later state reads
                            // still find the marker at the start.
                            User.FullName = Common.GlobalFunction.InsertValueToFullName(User.FullName, "(STATE=", "1")+FullName +  "(URL=" + Common.Configuration.MailContent.URLPattern + ")";
                            User.Description = Description;
                            User.Phone = Phone;
                            User.Fax = Fax;
                            User.CustomField1 = Custom1;
                            User.CustomField2 = Custom2;
                            User.CustomField3 = Custom3;
                            User.Comments = Comments;
                            Common.GlobalFunction.Log(string.Format("      Successfully set Email for user '{0}' on site '{1}'.", username, Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Info);
                        }
                        catch (Exception ex)
                        {
                            Common.GlobalFunction.Log(string.Format("      Failed to set Email for user '{0}' on site '{1}', Error:{2}", username, Common.Configuration.Adhoc.SiteName, ex.Message), Common.LogLevelTypes.Error);
                            throw new System.ApplicationException("An Internal error has occurred. Error Code 10018", ex);
                        }
                        Common.GlobalFunction.Log(string.Format("   Successfully created temporary user for Setting level '{0}'. ", Common.Configuration.Adhoc.SettingsLevel), Common.LogLevelTypes.Info);
                        // This save already stores state 1 in FullName. If the permission step
                        // below throws, the account stays at state 1 with its profile saved.
                        User.SaveGeneralSettings();

                        #region  Set the permission set

                        CaldaVel.EFTServices.PermissionSet eftPermissionSet = new CaldaVel.EFTServices.PermissionSet();

                        // Permissions apply to the user's home folder, read from the settings
                        // loaded above.
                        eftPermissionSet.Client = User.UserName;
                        eftPermissionSet.Folder = User.HomeFolder;

                        // Without uploads, each permission comes from DefaultPermissionMask alone.
                        // With uploads, Site.isOn combines DefaultPermissionMask and
                        // UploadPermissionMask using PermissionOperator. DirShowInList is forced
                        // on in both branches.
                        if (!AllowUploads)
                        {

                            eftPermissionSet.FileUpload = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask,  CaldaVel.EFTServices.PermissionsTypes.FileUpload);
                            eftPermissionSet.FileDownload = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.FileDownload);
                            eftPermissionSet.FileRename = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.FileRename);
                            eftPermissionSet.FileDelete = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.FileDelete);
                            eftPermissionSet.FileAppend = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.FileAppend);
                            eftPermissionSet.DirCreate = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.DirCreate);
                            eftPermissionSet.DirDelete = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.DirDelete);
                            eftPermissionSet.DirList = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.DirList);
                            eftPermissionSet.DirShowHidden = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.DirShowHidden);
                            eftPermissionSet.DirShowInList = true;
                            eftPermissionSet.DirShowReadOnly = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, CaldaVel.EFTServices.PermissionsTypes.DirShowReadOnly);
                        }
                        else
                        {
                            eftPermissionSet.FileUpload = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.FileUpload);
                            eftPermissionSet.FileDownload = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.FileDownload);
                            eftPermissionSet.FileRename = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.FileRename);
                            eftPermissionSet.FileDelete = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.FileDelete);
                            eftPermissionSet.FileAppend = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.FileAppend);
                            eftPermissionSet.DirCreate = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.DirCreate);
                            eftPermissionSet.DirDelete = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.DirDelete);
                            eftPermissionSet.DirList = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.DirList);
                            eftPermissionSet.DirShowHidden = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.DirShowHidden);
                            eftPermissionSet.DirShowInList = true;
                            eftPermissionSet.DirShowReadOnly = CaldaVel.EFTServices.Site.isOn(ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.DefaultPermissionMask, ref CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.UploadPermissionMask, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.PermissionOperator, CaldaVel.EFTServices.PermissionsTypes.DirShowReadOnly);
                        }

                        // A new Site object is created for this call, and SetPermissions is passed
                        // false.
                        CaldaVel.EFTServices.Site eftSite = new CaldaVel.EFTServices.Site(Common.Configuration.Adhoc.SiteName);
                        eftSite.SetPermissions(eftPermissionSet, false);
                        #endregion

                        // Runs once for each account that reaches this point, after permissions
                        // were applied and before the state is rewritten.
                        Registration.DecreaseTotalTransaction(false);

                        // Writes state 1 again without validation; the earlier save already placed
                        // it in FullName.
                        ChangeAccountState(username, "", 1, false);
                    }
                    catch (System.Exception ex)
                    {
                        // Any failure in this block ends here as error 10019. Errors 10018 thrown
                        // above are wrapped again, so callers see 10019 with the 10018 exception
                        // as InnerException.
                        Common.GlobalFunction.Log(string.Format("   Failed to reset permissions for a user {0} on site {1}, error:{2}", username, Common.Configuration.Adhoc.SiteName, ex.Message), Common.LogLevelTypes.Error);
                        throw new System.ApplicationException("An Internal error has occurred. Error Code 10019", ex);
                    }
                    Common.GlobalFunction.Log("  Successfully finalized temporary User Information", Common.LogLevelTypes.Info);
                    Common.GlobalFunction.Log("END-> Finalize Temporary User Information", Common.LogLevelTypes.Events);
                }
                else
                {
                    Common.GlobalFunction.Log("Account user state is invalid", Common.LogLevelTypes.Error);
                    throw new ApplicationException("An Internal error has occurred. Error Code 10030");
                }
            }
            finally
            {
                Monitor.Exit(COMLock);
            }
        }
        #endregion
        #endregion

        #region DbTransaction
        /// <summary>
        /// Logs a transaction to the EFT database.
        /// </summary>
        /// <param name="RemoteIPAddress">The IP address to log to the transaction</param>
        /// <param name="strUserName">The EFT User Name</param>
        /// <param name="strPassword">The password for the user name</param>
        /// <param name="intExpiryDays">The expiration date days assigned</param>
        /// <param name="strFrom">The From e-mail address</param>
        /// <param name="strTo">The To e-mail address</param>
        /// <param name="strCC">The carbon copy e-mail address</param>
        /// <param name="strBcc">The blind carbon copy e-mail address</param>
        /// <param name="strSubject">The email subject</param>
        /// <param name="strBody">The email body</param>
        /// <param name="colFiles">The collection of files attached</param>
        /// <returns>True if the transaction was registered with success.</returns>
        public static Boolean logTransactionToDatabase(String RemoteIPAddress,
                                                       String strUserName,
                                                       String strPassword,
                                                       Int32 intExpiryDays,
                                                       String strFrom,
                                                       String strTo,
                                                       String strCC,
                                                       String strBcc,
                                                       String strSubject,
                                                       String strBody,
                                                       List<EFTFileInfo> colFiles)
        {
            // Holds COMLock while the transaction, its files and its recipients are written
            // through the server audit calls.
            Monitor.Enter(COMLock);

            try
            {
                Boolean functionReturnValue = false;

                CaldaVel.EFTServices.Server Server = new CaldaVel.EFTServices.Server();

                // When ARM auditing is off, nothing is written and true is returned. A true result
                // therefore does not mean a record was stored.
                if (Server.IsARMEnabled)
                {
                    try
                    {
                        // A new uppercase GUID ties the transaction row, its file rows and its
                        // recipient rows together.
                        string strMsgID = System.Guid.NewGuid().ToString().ToUpper();

                        // Text fields pass through escapeDatabaseString. Expiry days, site name
                        // and remote IP are passed as they are.
                        Server.AuditSATTransaction(strMsgID, Common.GlobalFunction.escapeDatabaseString(strFrom), Common.GlobalFunction.escapeDatabaseString(strSubject),
                                  Common.GlobalFunction.escapeDatabaseString(strBody), Common.GlobalFunction.escapeDatabaseString(strUserName), Common.GlobalFunction.escapeDatabaseString(strPassword),
                                  Common.Configuration.Adhoc.SiteName, intExpiryDays, RemoteIPAddress, "");

                        // colFiles may be null or empty; then no file rows are written.
                        if (colFiles != null)
                        {
                            if (colFiles.Count > 0)
                            {
                                foreach (EFTFileInfo colFile in colFiles)
                                {
                                    Server.AuditSATFile(strMsgID, Common.GlobalFunction.escapeDatabaseString(colFile.Filename), colFile.Size);
                                }

                            }
                        }

                        #region To user email
                        String[] TmpArr = strTo.Split((new char[] { ';', ',' }));

                        foreach (String strEMail in TmpArr)
                        {
                            if (!strEMail.Equals(""))
                            {
                                Server.AuditSATEmail(strMsgID, Common.GlobalFunction.escapeDatabaseString(strEMail), 0);
                            }
                        }
                        #endregion

                        #region CC user email
                        TmpArr = strCC.Split((new char[] { ';', ',' }));

                        foreach (String strEMail in TmpArr)
                        {
                            if (!strEMail.Equals(""))
                            {
                                Server.AuditSATEmail(strMsgID, Common.GlobalFunction.escapeDatabaseString(strEMail), 1);
                            }
                        }
                        #endregion

                        #region BCC user email
                        TmpArr = strBcc.Split((new char[] { ';', ',' }));

                        foreach (String strEMail in TmpArr)
                        {
                            if (!strEMail.Equals(""))
                            {
                                Server.AuditSATEmail(strMsgID, Common.GlobalFunction.escapeDatabaseString(strEMail), 2);
                            }
                        }
                        #endregion

                        functionReturnValue = true;
                    }
                    catch (Exception ex)
                    {
                        // Any audit failure is logged and false is returned. Rows written before
                        // the failure are left as they are by this method.
                        Common.GlobalFunction.Log(string.Format("Exception trying to log to database:Error:  {0} \n", ex.Message), Common.LogLevelTypes.Error);
                    }
                }
                else
                {                    
                    // Returning from inside the try still runs the finally, so COMLock is
                    // released.
                    return true;
                }

                return (functionReturnValue);
            }
            finally
            {
                Monitor.Exit(COMLock);
            }
        }

        #endregion

        #region Smart e-mails
        /// <summary>
        /// Builds the smart email user list from SmartEmailUsersSites, a comma-separated list of
        /// 'site:settingslevel' pairs such as 'Main:Staff,Other:Partners'. Users of each listed
        /// template are included when Email and FullName are non-empty and the address is valid.
        /// The list is empty when the feature is off.
        /// </summary>
        public static List<EFTUSERINFO> GetUsersforSmartEmails()
        {

            List<EFTUSERINFO> colUsers = new List<EFTUSERINFO>();

            Common.GlobalFunction.Log(string.Format("  Getting Users from EFT Server...", Common.Configuration.Adhoc.SettingsLevel), Common.LogLevelTypes.Events);
            if (Common.Configuration.Adhoc.UseSmartEmailTextBoxes)
            {

                foreach (string sitevalue in Common.Configuration.Adhoc.SmartEmailUsersSites.Split(','))
                {
                    // Every entry needs a ':'. An entry without one makes Split(':')[1] throw
                    // IndexOutOfRangeException, which ends the whole load.
                    string strSiteName = sitevalue.Split(':')[0].Trim();
                    string strSettingLevel = sitevalue.Split(':')[1].Trim();

                    CaldaVel.EFTServices.Site eftSite = new CaldaVel.EFTServices.Site(strSiteName);

                    //if not  including the site we are already connected exclude the template here
                    if (strSiteName != Common.Configuration.Adhoc.SiteName || !Common.Configuration.Adhoc.SettingsLevel.Equals(strSettingLevel, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Reached for every pair except the adhoc site combined with its own
                        // settings level, so the temporary accounts' template is left out of
                        // suggestions. The level is compared ignoring case and the site name
                        // exactly.
                        List<String> strUserNames = new List<string>();
                        CaldaVel.EFTServices.UserTemplate eftUserSettings = new CaldaVel.EFTServices.UserTemplate(strSiteName, strSettingLevel);

                        // Each returned user name costs one user lookup and one settings load
                        // below, so large templates make a cache miss slow.
                        strUserNames = eftUserSettings.GetUserNames();



                        if (strUserNames.Count > 0)
                        {
                            foreach (String strUserName in strUserNames)
                            {
                                CaldaVel.EFTServices.User eftUser = new CaldaVel.EFTServices.User(strSiteName, strUserName);
                                eftUser.LoadGeneralSettings();
                                // isValidEmailAddress takes COMLock; Monitor lets the lock be
                                // re-entered when this runs under GetFriendlyName.
                                if (!string.IsNullOrEmpty(eftUser.Email) && !string.IsNullOrEmpty(eftUser.FullName) && EFTAdhoc.isValidEmailAddress(eftUser.Email))
                                {
                                    EFTUSERINFO myUserInfo = new EFTUSERINFO();
                                    myUserInfo.strUserName = eftUser.UserName;
                                    myUserInfo.strHomeFolder = eftUser.HomeFolder;
                                    myUserInfo.FullName = eftUser.FullName;
                                    myUserInfo.Email = eftUser.Email;
                                    colUsers.Add(myUserInfo);
                                }
                            }

                        }
                    }
                }
            }

            return colUsers;
        }
        #endregion

        #region Test Server Connection
        /// <summary>
        /// Verifies if the connection with the EFT Server and the Site is successful.
        /// </summary>
        /// <param name="errorMessage">The error message in case some error is presented.</param>
        public static void TryConnect(ref List<String> errorMessage)
        {

            // Reports problems by appending to errorMessage instead of throwing, so errorMessage
            // must not be null. Every exception is caught, ApplicationException and others alike,
            // and only its Message is kept.
            try
            {
                Common.GlobalFunction.Log(string.Format("  Testing connection with EFT Server...", Common.Configuration.Adhoc.SettingsLevel), Common.LogLevelTypes.Events);

                Common.GlobalFunction.Log(string.Format("      Retrieving Site ..."), Common.LogLevelTypes.Verbose);
                CaldaVel.EFTServices.Site eftSite = new CaldaVel.EFTServices.Site(Common.Configuration.Adhoc.SiteName);

                if (eftSite.Exist())
                {
                    Common.GlobalFunction.Log(string.Format("      Retrieving settings level..."), Common.LogLevelTypes.Verbose);
                    CaldaVel.EFTServices.UserTemplate eftSettingsLevel = new CaldaVel.EFTServices.UserTemplate(Common.Configuration.Adhoc.SiteName, Common.Configuration.Adhoc.SettingsLevel);

                    // A missing settings level template is created on the fly, and this call
                    // reports no error for it.
                    if (eftSettingsLevel.Exist())
                    {
                        Common.GlobalFunction.Log(string.Format("      Successfully retrieved settings level."), Common.LogLevelTypes.Info);
                    }

                    else
                    {
                        Common.GlobalFunction.Log(string.Format("      User Settings Template not found,  a new User Settings Template  will be created."), Common.LogLevelTypes.Info);
                        // The new template gets home folder '/<level>/', a description and
                        // password changes disabled. createTemporaryUser relies on that trailing
                        // '/' when it appends the username.
                        eftSettingsLevel.HasHomeFolder = true;
                        eftSettingsLevel.IsEnable = true;

                        eftSettingsLevel.HomeFolder = "/" + Common.Configuration.Adhoc.SettingsLevel + "/";
                        eftSettingsLevel.Description = " Setting Template used for SAT";
                        eftSettingsLevel.AllowChangePassword = false;
                        eftSettingsLevel.SaveGeneralSettings();
                       
                        // The physical folder is created only when the site reports it absent, so
                        // repeated calls do not recreate it.
                        if (!eftSite.doesFolderExist(eftSettingsLevel.HomeFolder))
                        {
                            eftSite.CreatePhysicalFolder(eftSettingsLevel.HomeFolder);
                        }

                        Common.GlobalFunction.Log(string.Format("      User Settings Template created in [" + eftSettingsLevel.HomeFolder + "]"), Common.LogLevelTypes.Info);
                    }
                }
                else
                {

                    // A missing site is logged at Info level but reported to the caller as an
                    // error message.
                    Common.GlobalFunction.Log(string.Format("      EFT Site '{0}' doesn't exist in EFT Server.", Common.Configuration.Adhoc.SiteName), Common.LogLevelTypes.Info);
                    errorMessage.Add(String.Format("EFT Site '{0}' doesn't exist in EFT Server.", Common.Configuration.Adhoc.SiteName));
                }
            }
            catch (ApplicationException appex)
            {
                errorMessage.Add(appex.Message);
            }
            catch (Exception ex)
            {
                errorMessage.Add(ex.Message);
            }
        }
        #endregion
    }
}
