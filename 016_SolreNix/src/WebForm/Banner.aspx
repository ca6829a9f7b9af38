<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.Banner.aspx.cs" Inherits="SolreNix.WebForm.Banner" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="Form1" runat="server">
    <div id="AdHocButton" runat="server"></div>
    <div id="AnalyticsButton" runat="server"></div>
    <div id="ScheduleButton" runat="server"></div>
    <div id="HelpButton" runat="server"></div>
    <asp:Image ID="BrandImage" runat="server" />
</form>
</body>
</html>
