<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ReportParameters.aspx.cs" Inherits="SolreNix.WebForm.ReportParameters" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
    <asp:Table ID="ParamTable" runat="server" />
    <input type="button" id="DisplayBackupLinkButton" runat="server" />
    <input type="button" id="DisplayRescueLinkButton" runat="server" />
    <input type="hidden" id="AppPath" runat="server" />
    <input type="hidden" id="Path" runat="server" />
</form>
</body>
</html>
