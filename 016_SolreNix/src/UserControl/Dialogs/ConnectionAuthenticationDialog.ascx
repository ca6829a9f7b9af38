<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ConnectionAuthenticationDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.ConnectionAuthenticationDialog" %>
