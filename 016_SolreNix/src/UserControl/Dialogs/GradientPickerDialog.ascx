<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="GradientPickerDialog.ascx.cs" Inherits="SolreNix.UserControl.Dialogs.GradientPickerDialog" %>
<div id="gradPicker" runat="server"></div>
<input type="radio" id="gradSmooth" runat="server" />
<select id="colorSystem" runat="server"></select>
<input type="text" id="startColor" runat="server" />
<input type="button" id="swapStartEnd" runat="server" />
<input type="text" id="endColor" runat="server" />
<input type="radio" id="centreLow" runat="server" value="1" />
<input type="radio" id="centreMidLow" runat="server" value="3" />
<input type="radio" id="centreMiddle" runat="server" value="0" />
<input type="radio" id="centreMidHigh" runat="server" value="4" />
<input type="radio" id="centreHigh" runat="server" value="2" />
<input type="radio" id="gradSegments" runat="server" />
<select id="segmentPicker" runat="server"></select>
<input type="radio" id="gradBands" runat="server" />
<input type="number" id="bandCount" runat="server" />
<div id="bandColors" runat="server"></div>
<div id="bandNumbers" runat="server"></div>
<input type="hidden" id="json" runat="server" />
<img id="preview" runat="server" alt="" />
