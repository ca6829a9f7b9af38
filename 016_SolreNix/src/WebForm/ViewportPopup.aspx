<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ViewportPopup.aspx.cs" Inherits="SolreNix.WebForm.ViewportPopup" %>
