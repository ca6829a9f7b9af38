<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ReportDesigner.aspx.cs" Inherits="SolreNix.WebForm.ReportDesigner" %>
<%@ Register TagPrefix="uc" TagName="ConnectionObjectBrowser" Src="~/UserControl/ConnectionObjectBrowser.ascx" %>
<%@ Register TagPrefix="uc" TagName="MemberSelector" Src="~/UserControl/MemberSelector.ascx" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
    <asp:HiddenField ID="antiforgery" runat="server" />
    <div id="reportdesignerpage" runat="server"></div>
    <div id="formpage" runat="server"></div>
    <uc:ConnectionObjectBrowser ID="hiers" runat="server" />
    <uc:MemberSelector ID="memsel" runat="server" />
    <asp:Button ID="run" runat="server" />
    <asp:Button ID="dontrun" runat="server" />
    <input type="hidden" id="initialaxes" runat="server" />
</form>
</body>
</html>
