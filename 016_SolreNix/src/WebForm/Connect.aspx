<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Connect.aspx.cs" Inherits="SolreNix.WebForm.Connect" %>
<%@ Register TagPrefix="uc" TagName="ConnectionSelector" Src="~/UserControl/ConnectionSelector.ascx" %>
<%@ Register TagPrefix="uc" TagName="RecentConnectionSelector" Src="~/UserControl/RecentConnectionSelector.ascx" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
    <div id="connectpage" runat="server"></div>
    <div id="formpage" runat="server"></div>
    <uc:RecentConnectionSelector ID="RecConSel" runat="server" />
    <uc:ConnectionSelector ID="ConSel" runat="server" />
    <input type="hidden" id="mode" runat="server" />
    <input type="hidden" id="connection" runat="server" />
    <input type="hidden" id="dpi" runat="server" />
    <input type="hidden" id="name" runat="server" />
    <input type="hidden" id="type" runat="server" />
    <input type="hidden" id="orient" runat="server" />
    <asp:Button ID="connect" runat="server" />
</form>
</body>
</html>
