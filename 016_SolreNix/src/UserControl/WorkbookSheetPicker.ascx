<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="WorkbookSheetPicker.ascx.cs" Inherits="SolreNix.UserControl.WorkbookSheetPicker" %>
