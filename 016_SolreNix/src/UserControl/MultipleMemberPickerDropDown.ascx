<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MultipleMemberPickerDropDown.ascx.cs" Inherits="SolreNix.UserControl.MultipleMemberPickerDropDown" %>
<div id="container" runat="server"></div>
