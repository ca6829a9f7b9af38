<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.HtmlReport.aspx.cs" Inherits="SolreNix.WebForm.HtmlReport" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
