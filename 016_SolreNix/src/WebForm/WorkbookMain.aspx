<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WorkbookMain.aspx.cs" Inherits="SolreNix.WebForm.WorkbookMain" %>
