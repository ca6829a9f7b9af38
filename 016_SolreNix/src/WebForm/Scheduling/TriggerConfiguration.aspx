<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="TriggerConfiguration.aspx.cs" Inherits="SolreNix.WebForm.Scheduling.DistributionGroupConfiguration" %>
