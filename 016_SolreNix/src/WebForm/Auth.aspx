<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.Auth.aspx.cs" Inherits="SolreNix.WebForm.Auth" %>
