<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ExcelMap.aspx.cs" Inherits="SolreNix.WebForm.ExcelMap" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
