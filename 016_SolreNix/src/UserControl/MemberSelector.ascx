<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberSelector.ascx.cs" Inherits="SolreNix.UserControl.MemberSelector" %>
<%@ Register TagPrefix="uc" TagName="MemberSelectionTypeMenu" Src="~/UserControl/MemberSelectionTypeMenu.ascx" %>
<%@ Register TagPrefix="uc" TagName="MemberTree" Src="~/UserControl/MemberTree.ascx" %>
<div id="container" runat="server"></div>
<img id="clearbutton" runat="server" alt="" />
<img id="exitfindbutton" runat="server" alt="" />
<input type="text" id="findtext" runat="server" />
<img id="findbutton" runat="server" alt="" />
<img id="toggletree" runat="server" alt="" />
<img id="togglesingleselect" runat="server" alt="" />
<img id="findadvancedbutton" runat="server" alt="" />
<div id="memsel" runat="server"></div>
<div id="mst" runat="server"></div>
<uc:MemberTree ID="tree" runat="server" />
<div id="mft" runat="server"></div>
<div id="sel" runat="server"></div>
<uc:MemberSelectionTypeMenu ID="seltype" runat="server" />
<div id="kpiparts" runat="server"></div>
<div id="namedsetparts" runat="server"></div>
<input type="hidden" id="options" runat="server" />
<input type="hidden" id="initialselections" runat="server" />
