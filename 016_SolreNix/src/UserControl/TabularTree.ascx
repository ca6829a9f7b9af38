<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TabularTree.ascx.cs" Inherits="SolreNix.UserControl.TabularTree" %>
