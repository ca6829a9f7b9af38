/*
 * Lists reports from the Power BI REST API for a picker and tracks the chosen one. A new access
 * token triggers UpdateReports, which replaces Reports with a list sorted by name, ignoring case.
 * It picks the first report when the picker is shown and nothing is chosen yet. SetReport
 * preselects an existing report and loads its filters and outputs into the base's edit lists. The
 * selected report is the object the base edits, since this picker has no tile mode.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.PowerBI
{
    public class ReportsViewModel : DisplayObjectCollectionViewModel
    {
        List<ReportViewModel> _reports;
        public ReportViewModel _selectedReport;

        public ReportsViewModel() : base()
        {
        }

        public ReportsViewModel(ApplicationContext ctx) : base(ctx)
        {
        }

        protected override async void AccessTokenSet()
        {
            // The token setter returns before the list arrives; a failed request or an unreadable
            // reply is shown rather than dropped.
            try
            {
                await UpdateReports();
            }
            catch (Exception ex)
            {
                FormExtensions.MessageBox(ex);
            }
        }

        /// <summary>
        /// Gets reports avaliable for application and updates list in reports
        /// https://api.powerbi.com/v1.0/myorg/reports
        /// </summary>
        /// <returns></returns>
        private async Task UpdateReports()
        {
            // The list is filled completely before it is assigned, so the view sees a single
            // change.
            var reps = new List<ReportViewModel>();
            WebRequest request = WebRequest.Create(baseUri + "/reports");
            request.Method = "GET";
            request.ContentLength = 0;
            // The token is sent as a bearer header. A rejected request throws from
            // GetResponseAsync and is reported in AccessTokenSet.
            request.Headers.Add("Authorization", string.Format("Bearer {0}", AccessToken));
            using (var response = await request.GetResponseAsync())
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        PBIReports pbrs = JsonConvert.DeserializeObject<PBIReports>(reader.ReadToEnd());
                        // Sorted ignoring case in the current culture, so "alpha" comes before
                        // "Budget".
                        foreach (PBIReport pbr in pbrs.value.OrderBy(r=> r.name, StringComparer.CurrentCultureIgnoreCase))
                        {
                            // Made with the parameterless constructor, so these view models have
                            // no context and no Refresh command.
                            reps.Add(new ReportViewModel 
                            { 
                                Report = new TalmeVio.Model.PowerBI.Report 
                                { 
                                    ReportID = pbr.id, 
                                    ReportName = pbr.name, 
                                    DatasetID = pbr.datasetId,
                                    WebUrl = pbr.webUrl,
                                    EmbedUrl = pbr.embedUrl,
                                    ModelID = pbr.modelId,
                                    IsOwnedByMe = pbr.isOwnedByMe,
                                    IsOriginalPbixReport = pbr.isOriginalPbixReport
                                }
                            });
                        }
                    }
                }
            }
            Reports = reps;

            // A report chosen earlier through SetReport is kept. An empty reply leaves the
            // selection null.
            if(ShowDisplayObjectPicker && SelectedReport == null)
            {
                SelectedReport = Reports.FirstOrDefault();
            }
        }

        public List<ReportViewModel> Reports
        {
            get
            {
                return _reports;
            }
            set
            {
                if (value != Reports)
                {
                    _reports = value;
                    OnPropertyChanged();
                }
            }
        }

        public ReportViewModel SelectedReport
        {
            get
            {
                return _selectedReport;
            }
            set
            {
                // Unlike SelectedDashboard, changing this loads nothing else and does not touch
                // the edit lists. SetReport does both.
                if (value != SelectedReport)
                {
                    _selectedReport = value;
                    OnPropertyChanged();
                }
            }
        }

        public void SetReport(Report rep)
        {
            // The new view model wraps the given report, not an entry from Reports, so it need not
            // equal any list entry.
            SelectedReport = new ReportViewModel(Context, rep);
            // Copies this report's filters and outputs into the edit lists that AcceptEdit later
            // writes back.
            SetDisplayObject(rep);
        }

        protected override DisplayObjectViewModel DisplayObjectVm
        {
            get
            {
                return SelectedReport;
            }
        }
    }
}
