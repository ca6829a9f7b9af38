<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Shape.aspx.cs" Inherits="SolreNix.WebForm.Shape" %>
