<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="FilterBasicDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.FilterBasicDialog" %>
