<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="GridOptionsEditor.ascx.cs" Inherits="SolreNix.UserControl.GridOptionsEditor" %>
<div id="tabs" runat="server"></div>
<div id="connection" runat="server"></div>
<input type="checkbox" id="autosize" runat="server" />
<select id="writebackrefreshtype" runat="server"></select>
<input type="text" id="title" runat="server" />
<input type="checkbox" id="mergecolumncells" runat="server" />
<input type="checkbox" id="mergerowcells" runat="server" />
<input type="checkbox" id="drillindicator" runat="server" />
<input type="checkbox" id="indentdrilled" runat="server" />
<input type="text" id="indentspaces" runat="server" />
<input type="checkbox" id="filtershidden" runat="server" />
<select id="mempropdisplay" runat="server"></select>
<input type="checkbox" id="mempropincell" runat="server" />
<textarea id="mdx" runat="server"></textarea>
