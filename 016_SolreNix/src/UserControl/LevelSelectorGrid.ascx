<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="LevelSelectorGrid.ascx.cs" Inherits="SolreNix.UserControl.LevelSelectorGrid" %>
<table id="levelsgrid" runat="server"></table>
