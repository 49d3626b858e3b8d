/*
 * Master page code-behind that, on each load, adds a jqModal stylesheet plus the jQuery, jqModal
 * and site scripts to the page head, then fills the version and title literals. The version comes
 * from loading the "Caldavel.EFTAdhoc" assembly and keeping the first three parts of its version
 * number. PageTitle falls back to a fixed prefix plus that version, and keeps whatever it holds in
 * view state.
 */
#pragma warning disable 1591

using System;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public class App_Master_Default : System.Web.UI.MasterPage {
    
    /// <summary>
    /// Holds an HTML entity, so this text must reach output that is not HTML-encoded, as the title
    /// Literal's output is here.
    /// </summary>
    private const string EAT_TITLE_BASE = "CaldaVel &reg; Secure Ad Hoc Transfer Module ";
    
    protected global::System.Web.UI.WebControls.Literal litTitle;
    
    protected global::System.Web.UI.WebControls.ContentPlaceHolder cphHead;
    
    protected global::System.Web.UI.ScriptManager sMgr;
    
    protected global::System.Web.UI.WebControls.HyperLink hlLogo;
    
    protected global::System.Web.UI.WebControls.Literal VersionNumberLiteral;
    
    protected global::System.Web.UI.WebControls.ContentPlaceHolder cphLeft;
    
    protected global::System.Web.UI.WebControls.ContentPlaceHolder cphCenter;
    
    protected global::System.Web.UI.WebControls.ContentPlaceHolder cphRight;
    
    protected global::System.Web.UI.HtmlControls.HtmlForm aspnetForm;
    
    protected global::System.Web.Profile.DefaultProfile Profile {
        get {
            return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }
    
    protected global::ASP.global_asax ApplicationInstance {
        get {
            return ((global::ASP.global_asax)(this.Context.ApplicationInstance));
        }
    }
    
    protected void Page_Load(object sender, System.EventArgs e) {
        
        const string CSS_MIME_TYPE = "text/css";
        const string JS_MIME_TYPE = "text/javascript";
        const string CSS_MEDIA_TYPE = "screen";
        const string CSS_FILE = "~/assets/css/jqModal.css";
        const string JQ_JS_FILE = "~/jQuery/jQuery.js";
        const string MODAL_JS_FILE = "~/assets/js/jqModal.js";
        const string OUR_JS_FILE = "~/assets/js/CaldaVel.js";
        const string TYPE_TAG = "type";
        const string REL_TAG = "rel";
        const string STYLESHEET = "stylesheet";
        const string MEDIA_TAG = "media";
        const string SRC_TAG = "src";
        const string HREF_TAG = "href";
        const string LINK_ELEMENT = "link";
        const string SCRIPT_ELEMENT = "script";
        
        // Add stylesheet and script to header
        var link = new HtmlGenericControl();
        link.TagName = LINK_ELEMENT;
        link.Attributes.Add(TYPE_TAG, CSS_MIME_TYPE);
        link.Attributes.Add(REL_TAG, STYLESHEET);
        link.Attributes.Add(MEDIA_TAG, CSS_MEDIA_TYPE);
        link.Attributes.Add(HREF_TAG, Page.ResolveUrl(CSS_FILE));
        Page.Header.Controls.Add(link);
        // Script tags run in head order, so jQuery is added before jqModal, a jQuery plugin, and
        // before the site script.
        var script = new HtmlGenericControl();
        script.TagName = SCRIPT_ELEMENT;
        script.Attributes.Add(TYPE_TAG, JS_MIME_TYPE);
        script.Attributes.Add(SRC_TAG, Page.ResolveUrl(JQ_JS_FILE));
        Page.Header.Controls.Add(script);

        // A new control is made each time, so the tag already added to the header keeps its own
        // attributes.
        script = new HtmlGenericControl();
        script.TagName = SCRIPT_ELEMENT;
        script.Attributes.Add(TYPE_TAG, JS_MIME_TYPE);
        script.Attributes.Add(SRC_TAG, Page.ResolveUrl(MODAL_JS_FILE));
        Page.Header.Controls.Add(script);

        script = new HtmlGenericControl();
        script.TagName = SCRIPT_ELEMENT;
        script.Attributes.Add(TYPE_TAG, JS_MIME_TYPE);
        script.Attributes.Add(SRC_TAG, Page.ResolveUrl(OUR_JS_FILE));
        Page.Header.Controls.Add(script);
        
        VersionNumberLiteral.Text = GetEFTAdhocVersionNumber();
        // Reads the PageTitle property, so a title set earlier in the request, or kept across
        // postbacks, is shown instead of the default.
        litTitle.Text = PageTitle;

    }
    
    public string PageTitle
    {
        get
        {
            if (ViewState["PageTitle"] == null)
            {
                PageTitle = EAT_TITLE_BASE + GetEFTAdhocVersionNumber();
            }
            return ViewState["PageTitle"].ToString();
        }
        set
        {
            ViewState["PageTitle"] = value;
        }
    }
    
    public static string GetEFTAdhocVersionNumber()
    {

        // Assembly.Load throws if the assembly cannot be found, and nothing here catches it, so
        // the page load fails.
        var asmVersion = Assembly.Load("Caldavel.EFTAdhoc").GetName().Version.ToString();
        return asmVersion.Split('.')[0] + "." + asmVersion.Split('.')[1] + "." + asmVersion.Split('.')[2];
    }
}

#pragma warning restore 1591
