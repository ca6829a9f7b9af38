<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ActionsDialog.cs" Inherits="SolreNix.UserControl.Dialogs.ActionsDialog" %>
