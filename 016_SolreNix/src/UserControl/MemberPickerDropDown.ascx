<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberPickerDropDown.ascx.cs" Inherits="SolreNix.UserControl.MemberPickerDropDown" %>
<%@ Register TagPrefix="uc" TagName="MemberTree" Src="~/UserControl/MemberTree.ascx" %>
<div id="container" runat="server"></div>
<div id="lbl" runat="server"></div>
<input type="text" id="mem" runat="server" />
<img id="ddbutton" runat="server" alt="" />
<input type="hidden" id="hierun" runat="server" />
<input type="hidden" id="memun" runat="server" />
<div id="memtreecontainer" runat="server"></div>
<uc:MemberTree ID="memtree" runat="server" />
