<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Print.aspx.cs" Inherits="SolreNix.WebForm.WorkbookPrint" %>
