<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="AnalyticsSortLayoutDialog.cs" Inherits="SolreNix.UserControl.Dialogs.AnalyticsSortLayoutDialog" %>
