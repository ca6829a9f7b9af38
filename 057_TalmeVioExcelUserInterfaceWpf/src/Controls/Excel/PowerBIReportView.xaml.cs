/*
 * Shows a Power BI report in the control's embedded web browser. Setting Report, setting
 * AccessToken in the base class, or a refresh request from the view model all lead to
 * RefreshReport. Once both a report and a token are present, RefreshReport navigates to the host
 * page and records a refresh formula in the workbook. When that page finishes loading, the
 * report's embed URL, the token, the JSON filters and the embed options are handed to a script on
 * the page.
 */
using System;
using Newtonsoft.Json;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.PowerBI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.View;
using Report = TalmeVio.Model.PowerBI.Report;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
   public partial class PowerBIReportView
   {
      public PowerBIReportView()
      {
         InitializeComponent();
         webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
         // Assigning the DataContext here fires the base class's DataContextChanged handler, which
         // subscribes this control to the new view model's refresh, copy, delete and property
         // events.
         DataContext = new ReportViewModel();
      }

      protected override void RefreshView()
      {
         RefreshReport();
      }

      public ReportViewModel ReportViewModel
      {
         get
         {
            return DataContext as ReportViewModel;
         }
      }

      public Report Report
      {
         get
         {
            return ReportViewModel?.Report;
         }
         set
         {
            // Only a different report triggers a refresh. Without a view model the value is
            // dropped, and the getter then returns null.
            if (ReportViewModel != null && ReportViewModel.Report != value)
            {
               ReportViewModel.Report = value;
               RefreshReport();
            }
         }
      }

      public override IFloatingObject FloatingObject => Report;

      public void RefreshReport()
      {
         // Nothing loads until both values exist, so report and token can be set in either order
         // and whichever arrives second starts the load.
         if (Report != null && AccessToken != null)
         {
            ShowEmbedReport();

            ReportViewModel.Workbook.SetRefreshFormula("powerbireport", Report);
         }
      }

      void ShowEmbedReport()
      {
         FormExtensions.OnUserInteractionOccurred();
         webBrowser.Navigate("https://www.reporthost.example/html/PowerBIReportHost.html");
      }

      protected override WebBrowser WebBrowser => webBrowser;

      void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
      {
         // The script is invoked only when the finished navigation is the host page, matched on
         // scheme, host and path. Other loads in the browser are ignored.
         if (e.Uri != null && e.Uri.Scheme == Uri.UriSchemeHttps && e.Uri.Host == "www.reporthost.example" && e.Uri.LocalPath == "/html/PowerBIReportHost.html")
         {
            var builder = new PowerBIBuilder(Report);
            var filters = JsonConvert.SerializeObject(builder.GetFilters());
            var config = JsonConvert.SerializeObject(builder.GetEmbedOptions());

            // The arguments go to the page function in this order: embed URL, token, serialized
            // filters, serialized embed options.
            webBrowser.InvokeScript("loadPowerBIReport", Report.EmbedUrl, AccessToken, filters, config);
         }
      }


   }


}
