<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MessageBox.ascx.cs" Inherits="SolreNix.UserControl.MessageBox" %>
<div id="message" runat="server"></div>
