<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ScheduleOverview.aspx.cs" Inherits="SolreNix.WebForm.Scheduling.ScheduleOverview" %>
<%@ Register TagPrefix="uc" TagName="SchedulePicker" Src="~/UserControl/SchedulePicker.ascx" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<uc:SchedulePicker ID="SchedPick" runat="server" />
</body>
</html>
