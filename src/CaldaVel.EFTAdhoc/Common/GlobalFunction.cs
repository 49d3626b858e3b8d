using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CaldaVel.EFTAdhoc.Common
{
    /// <summary>
    /// The member name is passed to Trace as the category of each log line.
    /// </summary>
    public enum LogLevelTypes
    {
        Error,
        Info,
        Events,
        Verbose,
        Debug
    }

    public enum EmailTemplateFormatTypes
    {
        HTML,
        TextPlain
    }

    public enum EmailBehaviorTypes
    {
        UsernameAndPasswordInOneEmailToRecipient,
        UsernameAndPasswordInSeperateEmailsToRecipient,
        UsernameAndPasswordInSeperateEmailsToSender,
        UsernameToRecipientAndPasswordToSender,
        SingleClickAuthentication
    }

    /// <summary>
    /// Helpers shared by the SAT services.
    /// </summary>
    public static class GlobalFunction
    {
        private static readonly Regex EmailExpression = new Regex(@"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$");

        public static bool IsEmail(string email)
        {
            return email != null && EmailExpression.IsMatch(email);
        }

        /// <summary>
        /// Writes to System.Diagnostics.Trace; the listener (and autoflush) is set in web.config.
        /// </summary>
        public static void Log(string message, LogLevelTypes level)
        {
            Trace.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message), level.ToString());
        }

        public static string Encode64(string data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// A random string of letters and digits (and symbols when useSymbols) holding at least the given counts of each kind.
        /// </summary>
        public static string rndPasswd(int length, int minDigits, int minUpperCase, int minLowerCase, int minSymbols, bool useSymbols)
        {
            // The minimums should add up to no more than length, because the result is cut to
            // length after the shuffle and any excess required characters are dropped at random.
            // minSymbols is ignored unless useSymbols is set.
            const string Digits = "0123456789";
            const string UpperCase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            const string LowerCase = "abcdefghijklmnopqrstuvwxyz";
            const string Symbols = "!#$%*+-=?@_";

            StringBuilder chars = new StringBuilder();
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] b = new byte[4];
                // Each draw takes four fresh random bytes and reduces them modulo n, giving
                // 0..n-1. Here n is always a set size or i+1, never zero.
                Func<int, int> next = n => { rng.GetBytes(b); return (int)(BitConverter.ToUInt32(b, 0) % (uint)n); };
                Func<string, char> pick = set => set[next(set.Length)];

                for (int i = 0; i < minDigits; i++) chars.Append(pick(Digits));
                for (int i = 0; i < minUpperCase; i++) chars.Append(pick(UpperCase));
                for (int i = 0; i < minLowerCase; i++) chars.Append(pick(LowerCase));
                for (int i = 0; useSymbols && i < minSymbols; i++) chars.Append(pick(Symbols));

                // The fill pool holds 62 characters, or 73 with symbols.
                string all = Digits + UpperCase + LowerCase + (useSymbols ? Symbols : "");
                while (chars.Length < length) chars.Append(pick(all));

                // Shuffle, so that the required characters are not always first.
                for (int i = chars.Length - 1; i > 0; i--)
                {
                    // j runs from 0 to i inclusive, so a character can also stay in place.
                    int j = next(i + 1);
                    char c = chars[i]; chars[i] = chars[j]; chars[j] = c;
                }
            }
            // Cuts the result to length. A negative length throws ArgumentOutOfRangeException.
            return chars.ToString(0, length);
        }

        /// <summary>
        /// Reads the value of a marker such as (STATE=n) kept in a user's full name; empty when it is not there.
        /// </summary>
        public static string ExtractValueFromFullName(string fullName, string marker)
        {
            // Ordinal search for the first marker: "(STATE=1)Name(URL=x)" with "(STATE=" gives
            // "1". A null name, a missing marker or no closing parenthesis after the marker gives
            // empty.
            int start = (fullName ?? "").IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) return String.Empty;

            start += marker.Length;
            int end = fullName.IndexOf(')', start);
            return end < 0 ? String.Empty : fullName.Substring(start, end - start);
        }

        /// <summary>
        /// Sets the value of a marker such as (STATE=n) in a user's full name, putting the marker first when it is not there.
        /// </summary>
        public static string InsertValueToFullName(string fullName, string marker, string value)
        {
            fullName = fullName ?? "";
            int start = fullName.IndexOf(marker, StringComparison.Ordinal);
            // When the marker is absent, "Name" with "(STATE=" and "0" gives "(STATE=0)Name".
            if (start < 0) return marker + value + ")" + fullName;

            int end = fullName.IndexOf(')', start + marker.Length);
            // Only the first marker's value is replaced, so "(STATE=1)Name" becomes
            // "(STATE=2)Name". With no closing parenthesis, everything after the marker is
            // replaced by the value and ")".
            return fullName.Substring(0, start) + marker + value + (end < 0 ? ")" : fullName.Substring(end));
        }

        public static string escapeDatabaseString(string value)
        {
            // Doubles single quotes for a quoted SQL literal, so "it's" becomes "it''s". Null
            // becomes empty.
            return (value ?? "").Replace("'", "''");
        }
    }
}
