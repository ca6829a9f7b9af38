<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.iThing.aspx.cs" Inherits="SolreNix.WebForm.iThing" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="Form1" runat="server">
</form>
</body>
</html>
