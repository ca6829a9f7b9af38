<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ReportParameterPicker.ascx.cs" Inherits="SolreNix.UserControl.ReportParameterPicker" %>
