<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="RepositorySideBar.aspx.cs" Inherits="SolreNix.WebForm.RepositorySideBar" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="Form1" runat="server">
    <div id="RepTree" runat="server"></div>
</form>
</body>
</html>
