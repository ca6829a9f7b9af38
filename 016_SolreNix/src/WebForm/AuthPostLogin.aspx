<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.AuthPostLogin.aspx.cs" Inherits="SolreNix.WebForm.AuthPostLogin" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
