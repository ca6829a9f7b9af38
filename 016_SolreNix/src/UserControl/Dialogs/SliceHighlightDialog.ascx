<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SliceHighlightDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.SliceHighlightDialog" %>
<div id="members" runat="server"></div>
