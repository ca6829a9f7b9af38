<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TabularMemberSelectorBase.ascx.cs" Inherits="SolreNix.UserControl.TabularMemberSelectorBase" %>
