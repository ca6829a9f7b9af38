<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="reportmainDispatcher.aspx.cs" Inherits="SolreNix.WebForm.WorkbookMainDispatcher" %>
