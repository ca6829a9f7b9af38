<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberSelectionTypeMenu.ascx.cs" Inherits="SolreNix.UserControl.MemberSelectionTypeMenu" %>
<input type="hidden" id="connection" runat="server" />
<input type="hidden" id="hierarchy" runat="server" />
<div id="seltypes" runat="server"></div>
