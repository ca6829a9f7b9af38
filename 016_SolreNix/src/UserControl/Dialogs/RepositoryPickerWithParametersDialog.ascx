<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="RepositoryPickerWithParametersDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.RepositoryPickerWithParametersDialog" %>
<div id="container" runat="server"></div>
<div id="RepTree" runat="server"></div>
<input type="checkbox" id="ReportEmailLink" runat="server" />
<input type="checkbox" id="ReportEmailFile" runat="server" />
<input type="checkbox" id="ReportSaveFile" runat="server" />
<input type="text" id="ReportSaveFilePath" runat="server" />
<input type="checkbox" id="ReportEmailSaveFileLink" runat="server" />
<input type="radio" id="ReportAttachAs_Pdf" runat="server" />
<input type="radio" id="ReportAttachAs_StaticExcel" runat="server" />
<input type="radio" id="AttachSheets_All" runat="server" />
<input type="radio" id="AttachSheets_One" runat="server" />
