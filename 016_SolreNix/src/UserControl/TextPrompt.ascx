<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TextPrompt.ascx.cs" Inherits="SolreNix.UserControl.TextPrompt" %>
<div id="prompttitle" runat="server"></div>
<input type="text" id="prompttext" runat="server" />
