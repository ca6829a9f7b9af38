<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SolreNix.WebForm.DynamicPicture.aspx.cs" Inherits="SolreNix.WebForm.DynamicPicture" %>
