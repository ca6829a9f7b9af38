<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="DashboardItemZoomDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.DashboardItemZoomDialog" %>
