using System;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using CaldaVel.SAT.Configuration;

/// <summary>
/// Shows an exception in a jqModal window on the current page and writes it to the event log and to
/// the configured error log file. A failure of either log adds a line to the window and is not
/// thrown.
/// </summary>
public class ExceptionManager
{
    private ExceptionManager()
    {
    }

    public static void HandleException(Exception e)
    {
        ResourceManager rm = new ResourceManager("resources.Messages", Assembly.Load("App_GlobalResources"));
        StringBuilder sb = new StringBuilder();

        sb.Append("<h2>" + rm.GetString("ModalExceptionHeading") + "</h2><ul>");

        // HTML-encoded because the list becomes the div's InnerHtml.
        sb.Append("<li>" + HttpUtility.HtmlEncode(e.Message) + "</li>");

        try
        {
            // If this write fails, for example without the right to write to the event log, the
            // exception's message is added as a list item.
            EventLog.WriteEntry("Application", e.Message, EventLogEntryType.Error);
        }
        catch (Exception ex)
        {
            sb.Append("<li>" + ex.Message + "</li>");
        }

        try
        {
            ConfigurationHelper configuration = new ConfigurationHelper();

            // Attempt to write to the configured error log. If the user
            // does not have write access to the file, the error is
            // reported and the user is allowed to continue.
            File.AppendAllText(SafeMapPath(configuration.ErrorLogPath),
                               DateTime.Now.ToString() + "\t\t" + e.ToString() + "\r\n\r\n");
        }
        catch
        {
            // Any failure in reading the configuration, mapping the path or writing the file ends
            // here, with one fixed message.
            sb.Append("<li>" + rm.GetString("FileNameSecurityException") + "</li>");
        }

        sb.Append("<li class=\"last\"><input type=\"button\" value=\"OK\" onclick=\"javascript:$('#exWindow').jqmHide();return false;\" /></li></ul>");

        ShowModalError(sb.ToString());
    }

    private static void ShowModalError(string error)
    {
        HtmlGenericControl div = new HtmlGenericControl("div");
        div.Attributes.Add("class", "jqmWindow exWindow");
        div.Attributes.Add("id", "exWindow");

        // The handler is cast to Page, so calling this from any other handler throws. The tick
        // count in the key gives each call its own startup script.
        div.InnerHtml = error;

        ((Page)HttpContext.Current.Handler).Controls.Add(div);

        ((Page)HttpContext.Current.Handler).ClientScript.RegisterStartupScript(((Page)HttpContext.Current.Handler).GetType(), "exWindow" + DateTime.Now.Ticks.ToString(),
                "$(document).ready(function() { $('#exWindow').jqm({modal:true}).jqmShow(); });", true);
    }

    private static string SafeMapPath(string fileName)
    {
        string result = fileName;

        try
        {
            // Throws when there is no current request. The path is then taken relative to the
            // process's current folder.
            result = HttpContext.Current.Request.MapPath(fileName);
        }
        // HttpContext.Current may be null. In this case, the method
        // tries to stucture a full path based on the local server path to the
        // current file.
        catch
        {
            try
            {
                result = Path.GetFullPath(fileName);
            }
            // GetFullPath() throws NotSupportedException if the filename
            // contains a colon somewhere other than positions 1 and 2. Often
            // this is because the filename is in fact a HTTP URL. In
            // this case, the input is returned back, as previously.
            catch(NotSupportedException)
            {
                return fileName;
            }
            
            // GetFullPath() throws SecurityException if the application does
            // not have the correct access rights (file system read). The
            // error is shown and the input is returned back.
            catch(System.Security.SecurityException se) 
            {
                ShowModalError(se.Message);
                return fileName;
            }
        }

        return result;
    }


}
