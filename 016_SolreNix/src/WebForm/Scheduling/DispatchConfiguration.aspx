<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="DispatchConfiguration.aspx.cs" Inherits="SolreNix.WebForm.Scheduling.DistributionListConfiguration" %>
