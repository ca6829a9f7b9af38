<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="WebAuthenticationDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.WebAuthenticationDialog" %>
<iframe id="iframe" runat="server"></iframe>
