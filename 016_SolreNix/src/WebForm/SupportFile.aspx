<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SupportFile.aspx.cs" Inherits="SolreNix.WebForm.SupportFile" %>
