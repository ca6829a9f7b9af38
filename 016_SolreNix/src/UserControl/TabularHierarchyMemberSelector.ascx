<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TabularHierarchyMemberSelector.ascx.cs" Inherits="SolreNix.UserControl.TabularHierarchyMemberSelector" %>
