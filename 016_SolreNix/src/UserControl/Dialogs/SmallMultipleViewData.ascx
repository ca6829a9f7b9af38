<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SmallMultipleViewData.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.SmallMultipleViewData" %>
<asp:DataGrid ID="grid" runat="server" />
<input type="hidden" id="title" runat="server" />
