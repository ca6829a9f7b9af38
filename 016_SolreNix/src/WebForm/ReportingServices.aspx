<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ReportingServices.aspx.cs" Inherits="SolreNix.WebForm.ReportingServicesReportMain" %>
