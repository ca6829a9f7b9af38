<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TabularMemberSelectionDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.TabularMemberSelectionDialog" %>
<input type="hidden" id="options" runat="server" />
