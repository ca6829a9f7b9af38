<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PowerBITalmeVioGrid.aspx.cs" Inherits="SolreNix.WebForm.PowerBITalmeVioGrid" %>
