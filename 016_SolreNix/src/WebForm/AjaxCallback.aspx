<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AjaxCallback.aspx.cs" Inherits="SolreNix.WebForm.AjaxCallback" %>
