<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="BookCommentsDialog.cs" Inherits="SolreNix.UserControl.Dialogs.BookCommentsDialog" %>
