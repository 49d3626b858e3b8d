using System;
using System.Collections.Generic;
using CaldaVel.EFTAdhoc.Services;

namespace ASP
{
    /// <summary>
    /// Global.asax's class: checks the EFT server when the site starts.
    /// </summary>
    public class global_asax : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            List<String> errors = new List<String>();

            // Any error is kept in Application state until the application restarts, and sendmail
            // then sends every request to ConfigurationError.aspx.
            EFTAdhoc.TryConnect(ref errors);

            if (errors.Count > 0)
            {
                Application["Error"] = errors;
            }
        }
    }
}
