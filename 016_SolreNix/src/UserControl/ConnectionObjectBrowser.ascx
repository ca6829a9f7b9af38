<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ConnectionObjectBrowser.ascx.cs" Inherits="SolreNix.UserControl.ConnectionObjectBrowser" %>
<div id="connectionobjects" runat="server"></div>
