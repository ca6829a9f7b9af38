<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.iThingSlicers.aspx.cs" Inherits="SolreNix.WebForm.iThingSlicers" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="Form1" runat="server">
</form>
</body>
</html>
