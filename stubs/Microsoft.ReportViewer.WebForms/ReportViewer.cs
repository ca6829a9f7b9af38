// Stand-in for Microsoft.ReportViewer.WebForms, the Reporting Services viewer control. There is no report server or
// viewer runtime here: the control keeps its settings and renders nothing.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Reporting.WebForms
{
	public enum ProcessingMode { Local = 0, Remote = 1 }

	public class ServerReport
	{
		public Uri ReportServerUrl { get; set; }
		public string ReportPath { get; set; }
	}

	public class ReportViewer : WebControl
	{
		public ProcessingMode ProcessingMode { get; set; }
		public ServerReport ServerReport { get; } = new ServerReport();
		protected override void Render(HtmlTextWriter writer) { }
	}
}
