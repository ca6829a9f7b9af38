<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="DrillAcrossDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.DrillAcrossDialog" %>
