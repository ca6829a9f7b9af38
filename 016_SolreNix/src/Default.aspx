<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="_Default.aspx.cs" Inherits="SolreNix._Default" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>TalmeVio</title></head>
<body>
    <form id="Form1" runat="server">
        <div id="CompatMode" runat="server" visible="false">
            <asp:Button ID="CompatModeOKButton" runat="server" Text="OK" />
        </div>
        <iframe id="SolreNixTopFrame" runat="server" frameborder="0"></iframe>
    </form>
</body>
</html>
