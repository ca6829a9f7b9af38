<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TabularMemberSelector.ascx.cs" Inherits="SolreNix.UserControl.TabularMemberSelector" %>
