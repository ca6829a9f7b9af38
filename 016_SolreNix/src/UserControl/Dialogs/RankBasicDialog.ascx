<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="RankBasicDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.RankBasicDialog" %>
<input type="text" id="val" runat="server" />
