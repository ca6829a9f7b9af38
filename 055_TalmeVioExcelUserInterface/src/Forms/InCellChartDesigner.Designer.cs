namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class InCellChartDesigner
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override string HelpUrl => "https://help.vendor.example/in-cell-chart-designer-0502be0b-8ee5-4428-9013-c465404c6e4f";
    }
}
