<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.Gradient.aspx.cs" Inherits="SolreNix.WebForm.Gradient" %>
