<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="MicrochartRenderer.aspx.cs" Inherits="SolreNix.WebForm.MicrochartRenderer" %>
