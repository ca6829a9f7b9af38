<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="RepositorySaveOptionsDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.RepositorySaveOptionsDialog" %>
<div id="container" runat="server"></div>
<input type="text" id="name" runat="server" />
<input type="text" id="desc" runat="server" />
<div id="RepTree" runat="server"></div>
