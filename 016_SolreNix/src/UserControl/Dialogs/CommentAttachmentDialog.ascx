<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="CommentAttachmentDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.CommentAttachmentDialog" %>
