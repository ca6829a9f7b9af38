<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="GridPropertiesDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.GridPropertiesDialog" %>
