<%@ Page Language="C#" MasterPageFile="~/App/Master/Default.master" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        ExceptionManager.HandleException(new Exception(Convert.ToString(Session["Error"])));
    }
</script>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <h2>An error has occurred</h2>
    <p><%= HttpUtility.HtmlEncode(Convert.ToString(Session["Error"])) %></p>
</asp:Content>
