<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SchedulePickerDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.SchedulePickerDialog" %>
