<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="NumberFormatSelector.ascx.cs" Inherits="SolreNix.UserControl.NumberFormatSelector" %>
