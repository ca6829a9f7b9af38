<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberSearchAdvanced.ascx.cs" Inherits="SolreNix.UserControl.MemberSearchAdvanced" %>
<div id="container" runat="server"></div>
<input type="text" id="searchtext" runat="server" />
<input type="button" id="searchbutton" runat="server" />
<select id="searchby" runat="server"></select>
<div id="basicsettings" runat="server"></div>
<a id="toggleadvanced" runat="server"></a>
<div id="advancedsettings" runat="server"></div>
<a id="togglebasic" runat="server"></a>
<input type="checkbox" id="restricttolevel" runat="server" />
<select id="level" runat="server"></select>
<select id="property" runat="server"></select>
<select id="casesensitivity" runat="server"></select>
<div id="results" runat="server"></div>
<input type="hidden" id="connection" runat="server" />
<input type="hidden" id="hierarchy" runat="server" />
<input type="hidden" id="ctrlprops" runat="server" />
