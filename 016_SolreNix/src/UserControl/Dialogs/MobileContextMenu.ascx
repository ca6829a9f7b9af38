<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../MobileContextMenu.ascx.cs" Inherits="SolreNix.UserControl.MobileContextMenu" %>
<div id="mnuitems" runat="server"></div>
