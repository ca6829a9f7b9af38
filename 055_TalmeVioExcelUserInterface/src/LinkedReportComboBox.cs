/*
 * A combo box listing those linked reports of a workbook that are dimension slicers, grids, small
 * multiple charts or treemaps. Setting Workbook refills the list, leaving it empty for null, and
 * selects the first allowed report. Each entry's caption is computed once, from the report and
 * workbook, when its item is created.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using Workbook = TalmeVio.Model.Workbook;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;

namespace TalmeVio.Excel.UserInterface
{
	public class LinkedReportComboBox : CustomItemComboBox<ILinkedReport>
	{
		private Workbook _workbook = null;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Workbook Workbook
		{
			get { return _workbook; }
			set
			{
				_workbook = value;
				UpdateComboBox(_workbook == null ? null : _workbook.LinkedReports.Where(rep => IsAllowedReport(rep)));
			}
		}

		protected override ComboItem CreateComboItem (ILinkedReport item)
		{
			return new LinkedReportComboItem(item, _workbook);
		}

		private bool IsAllowedReport (ILinkedReport linkedReport)
		{
			return linkedReport is DimensionSlicer ||
				linkedReport is Grid ||
				linkedReport is SmallMultipleChart ||
				linkedReport is Treemap;
		}

		class LinkedReportComboItem : ComboItem
		{
			private string _caption;
			public LinkedReportComboItem (ILinkedReport linkedReport, Workbook workbook)
				: base(linkedReport)
			{
				// The cast requires the workbook to be a TalmeVio.Excel.Model.Workbook, and throws
				// InvalidCastException otherwise.
				_caption = linkedReport.GetCaption((TalmeVio.Excel.Model.Workbook)workbook);
			}
			protected override string Caption
			{
				get { return _caption; }
			}
		}
	}
}
