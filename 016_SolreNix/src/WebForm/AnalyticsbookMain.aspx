<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.AnalyticsbookMain.aspx.cs" Inherits="SolreNix.WebForm.AnalyticsbookMain" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title></title></head>
<body>
<form id="Form1" runat="server">
    <div id="myAnalyBook" runat="server"></div>
</form>
</body>
</html>
