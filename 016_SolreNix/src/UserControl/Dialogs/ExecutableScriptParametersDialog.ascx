<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ExecutableScriptParametersDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.ExecutableScriptParametersDialog" %>
