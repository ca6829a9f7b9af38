<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberTree.ascx.cs" Inherits="SolreNix.UserControl.MemberTree" %>
<div id="mt" runat="server"></div>
<input type="hidden" id="connection" runat="server" />
<input type="hidden" id="options" runat="server" />
