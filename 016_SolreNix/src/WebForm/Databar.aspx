<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Databar.aspx.cs" Inherits="SolreNix.WebForm.Databar" %>
