<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SchedulePicker.ascx.cs" Inherits="SolreNix.UserControl.SchedulePicker" %>
