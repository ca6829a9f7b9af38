<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberSelectionDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.MemberSelectionDialog" %>
<input type="hidden" id="options" runat="server" />
