<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="VuePortal.aspx.cs" Inherits="SolreNix.Vue.VuePortal" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
