<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WorkbookMobileDispatcher.aspx.cs" Inherits="SolreNix.WebForm.WorkbookMobileDispatcher" %>
