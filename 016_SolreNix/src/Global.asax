<%@ Application Codebehind="Global.asax.cs" Inherits="SolreNix.Global" Language="C#" %>
