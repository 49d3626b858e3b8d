<%@ Page Language="C#" MasterPageFile="~/App/Master/Default.master" %>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <h2>Access denied</h2>
    <p>Your account is not allowed to send files with Secure Ad Hoc Transfer. Please contact your SAT administrator.</p>
</asp:Content>
