<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="DimensionSlicerListPicker.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.DimensionSlicerListPicker" %>
