<%@ Page Language="C#" MasterPageFile="~/App/Master/Default.master" %>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <h2>Configuration error</h2>
    <p>Secure Ad Hoc Transfer can't send files until these are corrected:</p>
    <ul>
    <% foreach (string error in (System.Collections.Generic.IEnumerable<string>)Application["Error"] ?? new string[0]) { %>
        <li><%= HttpUtility.HtmlEncode(error) %></li>
    <% } %>
    </ul>
</asp:Content>
