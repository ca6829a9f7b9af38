<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="RepositoryFrame.aspx.cs" Inherits="SolreNix.WebForm.RepositoryFrame" %>
