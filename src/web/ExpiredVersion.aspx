<%@ Page Language="C#" MasterPageFile="~/App/Master/Default.master" %>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <h2>Trial ended</h2>
    <p>This trial of CaldaVel&reg; Secure Ad Hoc Transfer Module has expired or has no transactions left. Please upgrade to the full version.</p>
</asp:Content>
