<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="CommentDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.CommentDialog" %>
