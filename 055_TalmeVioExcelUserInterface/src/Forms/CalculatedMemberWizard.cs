/*
 * Builds one MDX expression from three drop-downs: a calculation template, a measure and a time
 * hierarchy. The measure and hierarchy lists are filled by Init, and all three are read in Accept.
 * The public constructor creates the two-column panel and passes it through the private one, so
 * the base form and the rows added here share one panel. Accept leaves Mdx unset and returns false
 * when either a measure or a hierarchy is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Writes a time calculation of the cube being designed from a template: the kind of calculation
	/// (MdxCalculationTemplate.Types), the measure and the date hierarchy it runs along. Read Mdx after OK.
	/// </summary>
	public class CalculatedMemberWizard : SetFunctionFormBase
	{
		/// <summary>
		/// Sets the order of the Calculation list; index 0, year-to-date, is the default selection.
		/// </summary>
		private static readonly MdxCalculationTemplate.Types[] Templates =
		{
			MdxCalculationTemplate.Types.YearToDate, MdxCalculationTemplate.Types.QuarterToDate, MdxCalculationTemplate.Types.MonthToDate,
			MdxCalculationTemplate.Types.RunningTotal, MdxCalculationTemplate.Types.PreviousPeriod,
			MdxCalculationTemplate.Types.PreviousPeriodDelta, MdxCalculationTemplate.Types.PreviousPeriodDeltaPct
		};

		private readonly ComboBox _template;
		private readonly ComboBox _measure = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Caption" };
		private readonly ComboBox _time = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Caption" };

		public string Mdx { get; private set; }

		public CalculatedMemberWizard(WorkbookSet workbookSet) : this(new TableLayoutPanel { ColumnCount = 2 })
		{
		}

		private CalculatedMemberWizard(TableLayoutPanel panel) : base("CalculatedMember", panel)
		{
			_template = AddRow(panel, "Calculation", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
			_template.Items.AddRange(Templates.Cast<object>().ToArray());
			_template.SelectedIndex = 0;
			AddRow(panel, "Measure", _measure);
			AddRow(panel, "TimeHierarchy", _time);
		}

		/// <summary>
		/// Call after construction; the first measure and the first hierarchy are preselected when
		/// any exist.
		/// </summary>
		public void Init(Version serverVersion, List<Member> measures, List<Dimension> timeHierarchies)
		{
			_measure.Items.AddRange(measures.Cast<object>().ToArray());
			_time.Items.AddRange(timeHierarchies.Cast<object>().ToArray());
			if (_measure.Items.Count > 0) _measure.SelectedIndex = 0;
			if (_time.Items.Count > 0) _time.SelectedIndex = 0;
		}

		protected override bool Accept()
		{
			if (!(_measure.SelectedItem is Member measure) || !(_time.SelectedItem is Dimension time))
				return false;
			// With measure [Measures].[Sales] and hierarchy [Date].[Calendar], current is
			// "[Date].[Calendar].CurrentMember" and previous is the tuple "([Measures].[Sales],
			// [Date].[Calendar].CurrentMember.PrevMember)".
			string m = measure.UniqueName, current = time.UniqueName + ".CurrentMember", previous = "(" + m + ", " + current + ".PrevMember)";
			switch ((MdxCalculationTemplate.Types)_template.SelectedItem)
			{
				case MdxCalculationTemplate.Types.YearToDate: Mdx = "Aggregate(YTD(" + current + "), " + m + ")"; break;
				case MdxCalculationTemplate.Types.QuarterToDate: Mdx = "Aggregate(QTD(" + current + "), " + m + ")"; break;
				case MdxCalculationTemplate.Types.MonthToDate: Mdx = "Aggregate(MTD(" + current + "), " + m + ")"; break;
				// Sums the measure over the range from the first member of the current member's
				// level up to the current member.
				case MdxCalculationTemplate.Types.RunningTotal: Mdx = "Sum({" + current + ".Level.Members.Item(0):" + current + "}, " + m + ")"; break;
				case MdxCalculationTemplate.Types.PreviousPeriod: Mdx = previous; break;
				case MdxCalculationTemplate.Types.PreviousPeriodDelta: Mdx = m + " - " + previous; break;
				// Gives the percentage change against the previous period
				// (PreviousPeriodDeltaPct). It yields Null when the previous value is 0, so no
				// division by zero happens.
				default: Mdx = "IIf(" + previous + " = 0, Null, (" + m + " - " + previous + ") / " + previous + ")"; break;
			}
			return true;
		}
	}
}
