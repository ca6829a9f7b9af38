<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="RolePickerDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.RolePickerDialog" %>
<div id="container" runat="server"></div>
<input type="text" id="Server" runat="server" />
<input type="text" id="Database" runat="server" />
<input type="button" id="Fetch" runat="server" />
