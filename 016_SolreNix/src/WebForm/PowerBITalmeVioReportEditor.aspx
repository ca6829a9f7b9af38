<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PowerBITalmeVioReportEditor.aspx.cs" Inherits="SolreNix.WebForm.PowerBITalmeVioReportEditor" %>
