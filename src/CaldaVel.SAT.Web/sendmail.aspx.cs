/*
 * Runs the page behind the send-mail form. On each request it checks for an application-wide
 * configuration error, turns off caching, copies the email filtering settings into hidden inputs
 * as lowercase text, and leaves if the version has expired. On first load only, it fills and may
 * lock the From field from directory data or a cookie, checks the user, and shows the trial
 * status. Failures other than thread aborts are logged, saved in session and sent to an error
 * page. Requests that get past these steps end by registering a script that gives client code
 * version numbers, path, URL and scheme.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using CaldaVel.EFTAdhoc.Services;
using CaldaVel.EFTAdhoc.Common;
using System.Net.Mail;
using ASP;
using System.IO;
using System.Collections.Generic;

public class sendmail : System.Web.UI.Page
{
    #region controls

    protected HtmlHead Head1;
    protected Image Image1;
    protected Label TrialLabel;
    protected Panel TrialPanel;
    protected Label Label1;
    protected HtmlInputText FromTextBox;
    protected Label Label3;
    protected HtmlInputText ToTextBox;
    protected Label Label4;
    protected Label Label5;
    protected Label Subject;
    protected HtmlInputText EnableEmailFiltering;
    protected HtmlInputText WhiteListDestinationDomain;
    protected HtmlInputText BlackListDestinationDomain;
    protected HtmlForm ASPNETForm;

    #endregion

    #region private members

    private Dictionary<string, FileInfo> m_arLocalTemporaryUploadedFiles = new Dictionary<string, FileInfo>();
    /// <summary>
    /// Directory user helper. LoadConfiguration is called on it before GetUserProperty in
    /// GetFromDefaultText and before authentication in IsValidUser.
    /// </summary>
    CaldaVel.EFTAdhoc.ActiveDirectory.adUser adUserObject = new CaldaVel.EFTAdhoc.ActiveDirectory.adUser();


    #endregion

    #region event handler

    protected void Page_Load(object sender, EventArgs e)
    {

        // Any non-null value under "Error" in application state sends every request to the
        // configuration error page, with form data kept (preserveForm is true).
        if (Application["Error"] != null)
        {

            Server.Transfer("~/ConfigurationError.aspx",true);


        }        
        
        
        
        Response.CacheControl = "no-cache";
        // Boolean ToString gives "True" or "False", so lowercasing yields "true" or "false" in the
        // hidden input.
        EnableEmailFiltering.Value = Configuration.Adhoc.EnableEmailFiltering.ToString().ToLower();
        WhiteListDestinationDomain.Value = Configuration.Adhoc.WhiteListDestinationDomain.ToLower();
        BlackListDestinationDomain.Value = Configuration.Adhoc.BlackListDestinationDomain.ToLower();

        // Checked on every request, postbacks included, outside the try block, so this transfer
        // never reaches the general error handler.
        if (Registration.IsVersionExpired())
        {
            Server.Transfer("ExpiredVersion.aspx");
            return;
        }
        try
        {


            // The default From value, the user check and the trial display happen only on the
            // first request. Postbacks keep what the form posts.
            if (!IsPostBack)
            {

                
                // Runs before IsValidUser, so with SetFromFieldWithEmail on, the directory lookup
                // and its errors come before authentication.
                SetFromFieldDefaultProperties();
                


                if (!IsValidUser())
                {

                    // Response.Redirect(string) ends the response with a ThreadAbortException,
                    // which the catch filter lets pass so it is not logged as an error.
                    Response.Redirect("AccessDenied.aspx");
                }



                ProcessRegistration();


            }
        }
        catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
        {

                // The message is stored in session under "Error" before the transfer.
                GlobalFunction.Log(String.Format("Failed to load startup page Error: {0} \n\n\n StackTrace: {1}", ex.Message, ex.StackTrace), LogLevelTypes.Error);
                Session.Add("Error", ex.Message);
                Server.Transfer("Error.aspx");

        }
         
        // Also runs on postbacks, but it is not reached when a transfer or redirect above has
        // aborted the request.
        registerScripts();

    }

    private void registerScripts()
    {

        // The path and URL go through JavaScriptStringEncode so they can sit inside a
        // double-quoted JavaScript literal.
        string script = @"
            function GetWebVersionNumber() {
                return """ + GetWebVersionNumber() + @""";
            }
            function GetEFTAdhocVersionNumber() {
            return """ + GetEFTAdhocVersionNumber() + @""";
            }
            function GetApplicationPath() {
            return """ + HttpUtility.JavaScriptStringEncode(this.Page.Request.ApplicationPath) + @""";
            }
            function GetURL() {
            return """ + HttpUtility.JavaScriptStringEncode(this.Page.Request.Url.OriginalString) + @""";
            }
            function GetScheme() {
            return """ + this.Page.Request.Url.Scheme + @""";
            }
            ";
        // The script is registered under type String and key "start", with script tags added by
        // the last argument.
        this.Page.ClientScript.RegisterStartupScript(typeof(String), "start", script, true);
    }

    public static string GetWebVersionNumber()
    {
        System.Reflection.Assembly appCodeAssembly = System.Reflection.Assembly.Load("App_Code");
        string version = appCodeAssembly.GetName().Version.ToString();
        return version.Split('.')[0] + "." + version.Split('.')[1];
    }
    public static string GetEFTAdhocVersionNumber()
    {
        // Same major.minor trimming, applied to the Caldavel.EFTAdhoc assembly.
        System.Reflection.Assembly eftAdhocAssembly = System.Reflection.Assembly.Load("Caldavel.EFTAdhoc");
        string version = eftAdhocAssembly.GetName().Version.ToString();
        return version.Split('.')[0] + "." + version.Split('.')[1];
    }
    #endregion

    #region helper methods
    private void SetFromFieldDefaultProperties()
    {
        FromTextBox.Value = GetFromDefaultText();
        // A disabled input is not posted back by the browser.
        FromTextBox.Disabled = EFTAdhoc.FromFieldIsLocked();
        SetDefaultFocus();
    }

    private void SetDefaultFocus()
    {
        // Focus goes to From when it can be edited, otherwise to To.
        if (EFTAdhoc.FromFieldIsLocked() == false)
        {
            FromTextBox.Focus();
            return;
        }
        ToTextBox.Focus();
    }

    private bool IsValidUser()
    {

        // When SetFromFieldWithEmail is off, every user is accepted.
        if (CaldaVel.EFTAdhoc.Common.Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail)
        {
            try
            {


                adUserObject.LoadConfiguration();
                GlobalFunction.Log(String.Format("{0} Detected", User.Identity.AuthenticationType), LogLevelTypes.Debug);
                return EFTAdhoc.AuthenticateUser(HttpContext.Current.User.Identity);
            }
            catch (Exception ex)
            {
                GlobalFunction.Log(String.Format(" An Internal error has occurred. Error Code 10028, Error: {0} StackTrace: {1}", ex.Message, ex.StackTrace), LogLevelTypes.Error);
                // Wrapped as Error Code 10028. Page_Load catches this, logs it again and transfers
                // to Error.aspx.
                throw new ApplicationException("An Internal error has occurred. Error Code 10028", ex);
            }
        }
        else
        {
            return true;
        }
        
    }

    private string GetFromDefaultText()
    {
        if (CaldaVel.EFTAdhoc.Common.Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail)
        {
            try
            {
                adUserObject.LoadConfiguration();
            }
            catch (Exception ex)
            {
                GlobalFunction.Log(String.Format(" An Internal error has occurred. Error Code 10028, Error: {0} StackTrace: {1}", ex.Message, ex.StackTrace), LogLevelTypes.Error);
                throw new ApplicationException("An Internal error has occurred. Error Code 10028", ex);
            }
            string senderEmail = adUserObject.GetUserProperty(Page.User.Identity, adUserObject.SenderEmailDisplayAttribute);

            try 
            {
                // An empty result from the directory lookup is treated as a failure.
                if (senderEmail == string.Empty)
                {
                    throw new ApplicationException("Secure Ad Hoc Transfer (SAT) was unable to retrieve your e-mail address from the Activity Directory server or the e-mail address is invalid. Please contact your SAT or AD administrator.");
                }
                // The format is checked only when the field is locked and AD validation is on. The
                // MailAddress constructor throws FormatException for malformed input such as
                // "jdoe" with no "@".
                if(EFTAdhoc.FromFieldIsLocked() && Configuration.ActiveDirectoryExtensions.ValidateEmailAddressesFromAD)
                {
                     MailAddress mailAddress = new MailAddress(senderEmail); // to check if senderEmail is in the correct format.
                }
            }
            catch(FormatException ex)
            {
                // Turns the format error into the same message used for an empty address.
                throw new ApplicationException("Secure Ad Hoc Transfer (SAT) was unable to retrieve your e-mail address from the Activity Directory server or the e-mail address is invalid. Please contact your SAT or AD administrator.", ex);
            }
            return senderEmail;
        }

        // Without the directory lookup, From falls back to the "currentUser" cookie, or to empty
        // when that cookie is absent.
        if (Request.Cookies["currentUser"] != null)
            return Request.Cookies["currentUser"].Value;
        return string.Empty;
    }

    private void ProcessRegistration()
    {
        if (Registration.RegistrationType == Registration.RegType.Trial)
        {
            TrialPanel.Visible = true;
            // With a positive count the label shows how many transactions are left; at zero or
            // below the request moves to ExpiredVersion.aspx.
            if (Registration.RemainingTransactions > 0)
            {
                TrialLabel.Text = string.Format(
                       "CaldaVel&reg; Secure Ad Hoc Transfer Module is currently running in TRIAL mode. There are {0} transactions remaining for this session.",
                       Registration.RemainingTransactions);
            }
            else
            {
                TrialLabel.Text = "The Total transactions allowed for this session have been completed. Please upgrade to the full version.";
                Server.Transfer("ExpiredVersion.aspx");
            }
        }
    }

    private void CleanTemporaryFiles(string TempFolder)
    {
        // Deletes the folder and everything under it, and does nothing if the folder is missing.
        // Only UnauthorizedAccessException is caught and wrapped as Error Code 10007; other IO
        // errors propagate.
        if (Directory.Exists(TempFolder))
        {
            try
            {
                Directory.Delete(TempFolder, true);
            }
            catch (UnauthorizedAccessException Uae)
            {
                GlobalFunction.Log(String.Format("Error: {0} StackTrace: {1}", Uae.Message, Uae.StackTrace), LogLevelTypes.Error);
                throw new ApplicationException("An Internal error has occurred. Error Code 10007", Uae);
            }
        }
    }

    #endregion
}
