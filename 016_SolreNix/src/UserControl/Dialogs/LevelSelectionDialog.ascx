<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="LevelSelectionDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.LevelSelectionDialog" %>
