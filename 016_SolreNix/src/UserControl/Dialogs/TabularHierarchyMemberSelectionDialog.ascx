<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TabularHierarchyMemberSelectionDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.TabularHierarchyMemberSelectionDialog" %>
<input type="hidden" id="options" runat="server" />
