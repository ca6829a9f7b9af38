<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="PrintOptionsDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.PrintOptionsDialog" %>
<div id="buttons" runat="server"></div>
<input type="radio" id="activesheet" runat="server" />
<div id="lblactivesheet" runat="server"></div>
<input type="radio" id="book" runat="server" />
<div id="lblbook" runat="server"></div>
<div id="spanmultisheet" runat="server"></div>
<input type="radio" id="multisheet" runat="server" />
<div id="lblmultisheet" runat="server"></div>
