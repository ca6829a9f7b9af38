<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="OrderItemsDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.OrderItemsDialog" %>
<div id="title" runat="server"></div>
<div id="moves" runat="server"></div>
<select id="order" runat="server"></select>
<img id="first" runat="server" alt="" />
<img id="prev" runat="server" alt="" />
<img id="next" runat="server" alt="" />
<img id="last" runat="server" alt="" />
