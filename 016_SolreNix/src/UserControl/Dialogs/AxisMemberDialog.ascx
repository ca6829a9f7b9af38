<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="AxisMemberDialog.cs" Inherits="SolreNix.UserControl.Dialogs.AxisMemberDialog" %>
