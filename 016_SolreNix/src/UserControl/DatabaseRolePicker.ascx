<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="DatabaseRolePicker.ascx.cs" Inherits="SolreNix.UserControl.DatabaseRolePicker" %>
<div id="roles" runat="server"></div>
