<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="AnalyticsbookAddSheetDialog.cs" Inherits="SolreNix.UserControl.Dialogs.AnalyticsbookAddSheetDialog" %>
