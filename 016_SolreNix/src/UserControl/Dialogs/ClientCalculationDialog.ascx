<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ClientCalculationDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.ClientCalculationDialog" %>
