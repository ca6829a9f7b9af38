<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SmtpConfiguration.aspx.cs" Inherits="SolreNix.WebForm.Scheduling.SmtpConfiguration" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
    <div id="criticalErrorText" runat="server"></div>
    <asp:ListBox ID="smtpConfigurations" runat="server" />
    <asp:Button ID="editSmtpButton" runat="server" />
    <asp:Button ID="deleteSmtpButton" runat="server" />
    <asp:Button ID="addSmtpButton" runat="server" />
    <div id="errorText" runat="server"></div>
    <div id="editControls" runat="server"></div>
    <asp:Label ID="serverNameLabel" runat="server" />
    <asp:TextBox ID="serverName" runat="server" />
    <asp:Label ID="serverPortLabel" runat="server" />
    <asp:TextBox ID="serverPort" runat="server" />
    <asp:Label ID="useSslLabel" runat="server" />
    <asp:CheckBox ID="useSsl" runat="server" />
    <asp:Label ID="connectionTimeoutLabel" runat="server" />
    <asp:TextBox ID="connectionTimeout" runat="server" />
    <asp:Label ID="fromAddressLabel" runat="server" />
    <asp:TextBox ID="fromAddress" runat="server" />
    <asp:Label ID="accountNameLabel" runat="server" />
    <asp:TextBox ID="accountName" runat="server" />
    <asp:Label ID="passwordLabel" runat="server" />
    <asp:TextBox ID="password" runat="server" />
    <asp:Label ID="password2Label" runat="server" />
    <asp:TextBox ID="password2" runat="server" />
    <asp:TextBox ID="testEmailAddress" runat="server" />
    <asp:Button ID="testButton" runat="server" />
    <asp:Button ID="saveButton" runat="server" />
    <asp:HiddenField ID="id" runat="server" />
</form>
</body>
</html>
