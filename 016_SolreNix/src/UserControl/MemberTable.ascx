<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MemberTable.ascx.cs" Inherits="SolreNix.UserControl.MemberTable" %>
<div id="mt" runat="server"></div>
<input type="hidden" id="connection" runat="server" />
<input type="hidden" id="table" runat="server" />
<input type="hidden" id="column" runat="server" />
<input type="hidden" id="columndef" runat="server" />
