<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SaveToExcelDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.SaveToExcelDialog" %>
<div id="buttons" runat="server"></div>
