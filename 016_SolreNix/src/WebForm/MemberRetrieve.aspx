<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="MemberRetrieve.aspx.cs" Inherits="SolreNix.WebForm.MemberRetrieve" %>
