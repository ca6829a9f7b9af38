<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="NumberFormatPicker.ascx.cs" Inherits="SolreNix.UserControl.NumberFormatPicker" %>
<input type="text" id="formattext" runat="server" />
<input type="button" id="pickbutton" runat="server" />
