<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="LevelSelector.ascx.cs" Inherits="SolreNix.UserControl.LevelSelector" %>
<select id="levels" runat="server"></select>
<input type="hidden" id="connection" runat="server" />
<input type="hidden" id="options" runat="server" />
