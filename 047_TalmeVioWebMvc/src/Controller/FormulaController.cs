namespace TalmeVio.Web.Mvc.Controller
{
    using System;
    using System.Collections.Generic;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Mvc.View;

    /// <summary>
    /// Allows calculation of workbooks that contain XL3Query formulae and
    /// also contains ConnectionName Parameters that overrides the connection strings and query cubes provides for each connection.
    /// </summary>
    public class FormulaController : TalmeVio.Controller.FormulaController
    {
        /// <summary>
        /// Kept as a WebBook so the report URL can read the parameters the book was opened with.
        /// </summary>
        private WebBook _webbook;

        /// <summary>
        /// Initializes a new instance of the <see cref="FormulaController"/> class.
        /// </summary>
        /// <param name="de">
        /// The de.
        /// </param>
        /// <param name="book">
        /// The book.
        /// </param>
        public FormulaController(DataEngine de, WebBook book)
            : base(de, book)
        {
            _webbook = book;
        }

        /// <summary>
        /// Replaces the TM1 formula controller with the web one that overrides creation of the dimension slicer.
        /// </summary>
        protected override void CreateSubControllers()
        {
            // Only the TM1 sub-controller is replaced, so that its dimension slicer is the web
            // one.
            this.TM1 = new TM1WebFormulaController(this);
        }

        /// <summary>
        /// Determines whether the target range is a spark chart cell.
        /// </summary>
        /// <param name="targetRange">
        /// The target range.
        /// </param>
        /// <returns>
        /// A Boolean
        /// </returns>
        public override bool IsSparkChartChartCell(TalmeVio.Model.Range targetRange)
        {
            // A spark chart cell is recognised only by this exact marker formula; any other text,
            // including surrounding spaces, does not match.
            return targetRange.Formula == "ᝬ";
        }

        /// <summary>
        /// Generate a Web report URL for the XL3WebReport function
        /// </summary>
        /// <param name="server">
        /// The server.
        /// </param>
        /// <param name="report">
        /// The report.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// A URL for the XL3WebReport
        /// </returns>
        public override string GenerateXL3WebReportUrl(string server, string report, Dictionary<string, object> parameters)
        {
            string url = base.GenerateXL3WebReportUrl(server, report, parameters);
            // Only the iapp, v9app and dpi parameters are carried over, matched without regard to
            // case but written with the name as given.
            foreach (TalmeVio.Model.Parameter param in _webbook.OriginalParameters)
            {
                string name = param.Name.ToLower();
                if (name == "iapp" || name == "v9app" || name == "dpi")
                {
                    // The value is escaped but the name is not, and each pair is appended with
                    // "&", so the base URL must already hold a query string.
                    url += "&" + param.Name + "=" + System.Uri.EscapeDataString(param.Value);
                }
            }

            return url;
        }

        /// <summary>
        /// Private TM1 Formula class that overrides creation of the dimension slicer.
        /// </summary>
        private class TM1WebFormulaController : TalmeVio.Controller.FormulaController.TM1FormulaController
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="TM1WebFormulaController"/> class.
            /// </summary>
            /// <param name="formulaController">
            /// The formula controller.
            /// </param>
            public TM1WebFormulaController(TalmeVio.Controller.FormulaController formulaController)
                : base(formulaController)
            {
            }

            /// <summary>
            /// Overridden in order to return the Web based Dimension Slicer.
            /// </summary>
            /// <returns>
            /// A DimensionSlicer.
            /// </returns>
            protected override TalmeVio.Model.DimensionSlicer CreateDimensionSlicer()
            {
                return new TalmeVio.Web.Mvc.Model.DimensionSlicer();
            }
        }
    }
}
