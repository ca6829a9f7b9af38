<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="scheduleManager.aspx.cs" Inherits="SolreNix.WebForm.Scheduling.ScheduleManager" %>
