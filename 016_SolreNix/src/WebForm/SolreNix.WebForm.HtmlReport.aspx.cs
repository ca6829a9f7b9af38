namespace SolreNix.WebForm
{
    using System;
    using System.Linq;
    using TalmeVio.Model;
    using TalmeVio.Web.Licensing;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.WebControls;
    using SolreNix.WebServices;

    /// <summary>
    /// Page for rendering a Workbook as HTML
    /// </summary>
    public partial class HtmlReport : Page
    {
        internal string _strFileName;
        internal ParameterCollection _parameters;
        internal string[] _report;
        internal int _dpi = 96;

        /// <summary>
        /// Handle the page's Load event
        /// </summary>
        /// <param name="sender">the sending control</param>
        /// <param name="e">the event arguments</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Check that scheduling is available
                if (!LicenseCheck.HasScheduling)
                {
                    throw new Exception("scheduling disabled.");
                }

                _strFileName = Request.QueryString["rep"];
                // TryParse sets _dpi to 0 on failure, so the reset gives 96 for a missing or
                // invalid dpi.
                if (!int.TryParse(Request.QueryString["dpi"], out _dpi))
                {
                    _dpi = 96;
                }

                // Every query string item is passed on as a parameter
                _parameters = new ParameterCollection();
                // Every key is passed on, including rep and dpi. For example,
                // ?rep=a&dpi=120&Region=East gives three parameters.
                for (int i = 0; i < Request.QueryString.Count; i++)
                {
                    var parameter = new Parameter(Request.QueryString.Keys[i]);
                    parameter.Value = Request.QueryString[i];
                    _parameters.Add(parameter);
                }

                var service = new WorkbookService();
                string[] parameterNames = _parameters.Select(p => p.Name).ToArray();
                object[][] parameterValues = _parameters.Select(p => (object[])p.Values).ToArray();

                var status = new WorkbookService.ClientStatus();
                status.ReportPath = _strFileName;

                // The renderer returns an array: index 0 holds the contents and index 3 the CSS.
                _report = service.LoadAndRender(status.Xml, 0, _dpi, parameterNames, parameterValues);
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, this.Response);
            }
        }

        /// <summary>
        /// Get the CSS of the rendered report
        /// </summary>
        /// <returns>the report CSS</returns>
        public string GetReportCss()
        {
            return ReportItem(3);
        }

        /// <summary>
        /// Get the contents of the rendered report
        /// </summary>
        /// <returns>the report contents</returns>
        public string GetReportContents()
        {
            return ReportItem(0);
        }

        /// <summary>
        /// Returns "" when rendering failed or the index is past the end, so the page markup can
        /// always call the getters.
        /// </summary>
        private string ReportItem(int nIndex)
        {
            if (_report != null && nIndex < _report.Length)
            {
                return _report[nIndex];
            }

            return "";
        }
    }
}
