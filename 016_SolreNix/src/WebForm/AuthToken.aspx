<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.AuthToken.aspx.cs" Inherits="SolreNix.WebForm.AuthToken" %>
