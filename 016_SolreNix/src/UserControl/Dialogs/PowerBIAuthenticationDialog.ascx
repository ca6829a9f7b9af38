<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="PowerBIAuthenticationDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.PowerBIAuthenticationDialog" %>
<iframe id="authFrame" runat="server"></iframe>
