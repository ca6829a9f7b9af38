<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberSelectionTypeSelector.ascx.cs" Inherits="SolreNix.UserControl.MemberSelectionTypeSelector" %>
<%@ Register TagPrefix="uc" TagName="MemberSelectionTypeMenu" Src="~/UserControl/MemberSelectionTypeMenu.ascx" %>
<input type="text" id="desc" runat="server" />
<img id="ddbutton" runat="server" alt="" />
<input type="hidden" id="seltype" runat="server" />
<input type="hidden" id="offset" runat="server" />
<input type="hidden" id="caption" runat="server" />
<uc:MemberSelectionTypeMenu ID="seltypemenu" runat="server" />
