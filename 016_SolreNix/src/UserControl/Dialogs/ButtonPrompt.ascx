<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ButtonPrompt.cs" Inherits="SolreNix.UserControl.Dialogs.ButtonPrompt" %>
