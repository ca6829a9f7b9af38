<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ConnectionSelector.ascx.cs" Inherits="SolreNix.UserControl.ConnectionSelector" %>
<div id="container" runat="server"></div>
<select id="conntype" runat="server"></select>
<input type="text" id="server" runat="server" />
<input type="button" id="connect" runat="server" />
<div id="dblist" runat="server"></div>
<div id="pubconns" runat="server"></div>
<div id="cube" runat="server"></div>
<input type="button" id="select" runat="server" />
