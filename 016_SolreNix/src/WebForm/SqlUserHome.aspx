<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SqlUserHome.aspx.cs" Inherits="SolreNix.WebForm.SQLUserHome" %>
