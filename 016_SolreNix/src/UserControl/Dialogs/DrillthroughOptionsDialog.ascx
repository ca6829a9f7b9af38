<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="DrillthroughOptionsDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.DrillthroughOptionsDialog" %>
