<%@ Page Language="C#" Inherits="sendmail" AutoEventWireup="true" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>CaldaVel&reg; Secure Ad Hoc Transfer</title>
    <link rel="stylesheet" type="text/css" href="assets/css/jqModal.css" />
    <script type="text/javascript" src="jQuery/jQuery.js"></script>
    <script type="text/javascript" src="assets/js/jqModal.js"></script>
    <script type="text/javascript" src="assets/js/CaldaVel.js"></script>
</head>
<body>
    <form id="ASPNETForm" runat="server">
        <asp:Image ID="Image1" runat="server" ImageUrl="~/assets/images/logo.png" AlternateText="CaldaVel" />
        <asp:Panel ID="TrialPanel" runat="server" Visible="false"><asp:Label ID="TrialLabel" runat="server" /></asp:Panel>
        <table>
            <tr><td><asp:Label ID="Label1" runat="server" Text="From:" /></td><td><input type="text" id="FromTextBox" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label3" runat="server" Text="To:" /></td><td><input type="text" id="ToTextBox" runat="server" /></td></tr>
            <tr><td><asp:Label ID="Label4" runat="server" Text="Cc:" /></td><td><input type="text" id="CcTextBox" /></td></tr>
            <tr><td><asp:Label ID="Label5" runat="server" Text="Bcc:" /></td><td><input type="text" id="BccTextBox" /></td></tr>
            <tr><td><asp:Label ID="Subject" runat="server" Text="Subject:" /></td><td><input type="text" id="SubjectTextBox" /></td></tr>
            <tr><td>Message:</td><td><textarea id="BodyTextBox" rows="5" cols="40"></textarea></td></tr>
            <tr><td>Files:</td><td><input type="file" id="FilesInput" multiple="multiple" /></td></tr>
            <tr><td></td><td>
                <label><input type="checkbox" id="AllowUploadsCheckBox" /> Let the recipient upload files</label>
                <label><input type="checkbox" id="SendMeCopyCheckBox" /> Send me a copy</label>
            </td></tr>
            <tr><td></td><td><input type="button" id="SendButton" value="Send" onclick="SAT.send();" /></td></tr>
        </table>
        <div id="StatusText"></div>
        <input type="text" id="EnableEmailFiltering" runat="server" style="display:none" />
        <input type="text" id="WhiteListDestinationDomain" runat="server" style="display:none" />
        <input type="text" id="BlackListDestinationDomain" runat="server" style="display:none" />
    </form>
</body>
</html>
