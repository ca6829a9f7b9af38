<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="GridMemberPropertiesDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.GridMemberPropertiesDialog" %>
<asp:Table ID="propertytable" runat="server" />
<input type="hidden" id="membercaption" runat="server" />
