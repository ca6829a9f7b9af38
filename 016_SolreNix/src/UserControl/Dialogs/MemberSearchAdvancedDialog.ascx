<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberSearchAdvancedDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.MemberSearchAdvancedDialog" %>
