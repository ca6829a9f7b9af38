<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.AnalyticsbookMainDispatcher.aspx.cs" Inherits="SolreNix.WebForm.AnalyticsbookMainDispatcher" %>
