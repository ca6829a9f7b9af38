<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WebAuthenticationSuccess.aspx.cs" Inherits="SolreNix.WebForm.WebAuthenticationSuccess" %>
