<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="RepositoryPickerDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.RepositoryPickerDialog" %>
<div id="container" runat="server"></div>
<div id="RepTree" runat="server"></div>
