<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="RecentConnectionSelector.ascx.cs" Inherits="SolreNix.UserControl.RecentConnectionSelector" %>
