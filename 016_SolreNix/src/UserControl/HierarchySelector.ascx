<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="HierarchySelector.ascx.cs" Inherits="SolreNix.UserControl.HierarchySelector" %>
<%@ Register TagPrefix="uc" TagName="ConnectionObjectBrowser" Src="~/UserControl/ConnectionObjectBrowser.ascx" %>
<input type="text" id="hier" runat="server" />
<img id="ddbutton" runat="server" alt="" />
<input type="hidden" id="hierun" runat="server" />
<div id="hiertreecontainer" runat="server"></div>
<uc:ConnectionObjectBrowser ID="hiertree" runat="server" />
