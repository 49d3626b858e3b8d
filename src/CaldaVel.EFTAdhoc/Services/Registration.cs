using System;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// The licence check. The EFT server is the licence authority: an unregistered module runs as a trial,
    /// with a fixed number of transactions per run of the site, until the trial period the server reports has passed.
    /// </summary>
    public static class Registration
    {
        public enum RegType
        {
            Trial,
            Registered
        }

        private const string ModuleName = "SAT";

        /// <summary>
        /// Transactions a trial allows in one run of the site.
        /// </summary>
        public const int TrialTransactions = 25;

        private static readonly object counterLock = new object();
        /// <summary>
        /// Static, so one count serves every session and user, and it starts again at
        /// TrialTransactions only when the application restarts.
        /// </summary>
        private static int remainingTransactions = TrialTransactions;

        public static RegType RegistrationType
        {
            get
            {
                // The server is asked on every read and nothing is cached, so a change of licence
                // shows at the next call.
                return new CaldaVel.EFTServices.Server().IsModuleRegistered(ModuleName) ? RegType.Registered : RegType.Trial;
            }
        }

        public static int RemainingTransactions
        {
            get { return remainingTransactions; }
        }

        public static bool IsVersionExpired()
        {
            // A registered module never expires. Because the test is strictly after, the trial
            // still runs on the expiration date itself.
            return RegistrationType == RegType.Trial && DateTime.Today > new CaldaVel.EFTServices.Server().GetTrialExpirationDate(ModuleName);
        }

        /// <summary>
        /// Uses one trial transaction; refuses when none remain. With checkOnly it only checks.
        /// </summary>
        public static void DecreaseTotalTransaction(bool checkOnly)
        {
            if (RegistrationType == RegType.Registered)
            {
                return;
            }

            // The check and the decrement share one lock, so two requests can't both take the last
            // transaction.
            lock (counterLock)
            {
                // With checkOnly this still throws at zero, so a check fails exactly when a real
                // use would.
                if (remainingTransactions <= 0)
                {
                    throw new ApplicationException("The Total transactions allowed for this session have been completed. Please upgrade to the full version.");
                }
                if (!checkOnly)
                {
                    remainingTransactions--;
                }
            }
        }
    }
}
