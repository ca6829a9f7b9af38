<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="BreakoutOptionsDialog.cs" Inherits="SolreNix.UserControl.Dialogs.BreakoutOptionsDialog" %>
