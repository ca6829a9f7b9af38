<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="MultiSheetSlicerSelection.aspx.cs" Inherits="SolreNix.WebForm.Scheduling.MultiSheetSlicerSelection" %>
<%@ Register TagPrefix="uc" TagName="MultisheetOptionsDialog" Src="~/UserControl/Dialogs/MultisheetOptionsDialog.ascx" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title></title></head>
<body>
<form id="form1" runat="server">
    <div id="olddialog" runat="server"></div>
    <uc:MultisheetOptionsDialog ID="MultisheetOptionsDialog" runat="server" />
    <div id="multisheetprintpage" runat="server"></div>
</form>
</body>
</html>
