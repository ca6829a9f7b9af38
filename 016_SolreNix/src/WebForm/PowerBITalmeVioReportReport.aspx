<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PowerBITalmeVioReportReport.aspx.cs" Inherits="SolreNix.WebForm.PowerBITalmeVioReportVisual" %>
