<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="NumberFormatDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.NumberFormatDialog" %>
