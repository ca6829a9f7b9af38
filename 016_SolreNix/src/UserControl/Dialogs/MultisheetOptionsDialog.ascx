<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MultisheetOptionsDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.MultisheetOptionsDialog" %>
<div id="wb" runat="server"></div>
