namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// A user of the EFT server offered by the smart e-mail boxes.
    /// </summary>
    public class EFTUSERINFO
    {
        /// <summary>
        /// Fields stay null until a caller sets them.
        /// </summary>
        public string strUserName;
        public string strHomeFolder;
        public string FullName;
        public string Email;
    }
}
