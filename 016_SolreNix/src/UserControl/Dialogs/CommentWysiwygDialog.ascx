<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="CommentWysiwygDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.CommentWysiwygDialog" %>
