<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ReactResponse.aspx.cs" Inherits="SolreNix.WebForm.ReactResponse" %>
