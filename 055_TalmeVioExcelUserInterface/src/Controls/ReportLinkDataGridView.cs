/*
 * Builds a grid of member-selection links between one report and the other reports of a workbook,
 * and writes cell edits back to the workbook's ReportLinks. SetContext rebuilds every row and
 * column, storing each column's report in its Tag and each row's hierarchy unique name in its Tag;
 * OnCellValueChanged reads these tags back. A cell's value is derived from which directions of
 * link exist for that hierarchy, and an edit replaces both directions with what the new value asks
 * for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// The selection links of one report (the subject) with the other reports of the workbook: a
	/// row per hierarchy of the subject, a column per other report that uses the hierarchy. A
	/// cell shows and sets the link: Master (the subject's selection drives the other report),
	/// Slave (the other way), TwoWay or NoLink. Edits go straight to the workbook's ReportLinks.
	/// </summary>
	public class ReportLinkDataGridView : DataGridView
	{
		private Workbook _workbook;
		private ILinkedReport _subject;
		/// <summary>
		/// Set while SetContext writes cell values, so those writes are not taken as user edits.
		/// </summary>
		private bool _filling;

		public ReportLinkDataGridView()
		{
			AllowUserToAddRows = false;
			AllowUserToDeleteRows = false;
			AllowUserToResizeRows = false;
			RowHeadersVisible = false;
			SelectionMode = DataGridViewSelectionMode.CellSelect;
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		}

		public void SetContext(WorkbookSet workbookSet, Workbook workbook, ILinkedReport subject)
		{
			_workbook = workbook;
			_subject = subject;
			_filling = true;
			try
			{
				Rows.Clear();
				Columns.Clear();
				if (workbook == null || subject?.Report == null)
					return;

				// Hierarchies are gathered from every axis of the subject without removing
				// repeats, and each one found becomes a row.
				var hierarchies = subject.Report.Axes.SelectMany(a => a.Dimensions).ToList();
				// Another report gets a column only if it has a report and shares at least one of
				// the subject's hierarchies.
				var others = workbook.LinkedReports.Where(r => r.Guid != subject.Guid && r.Report != null
					&& hierarchies.Any(h => r.Report.FindDimension(h.UniqueName) != null)).ToList();

				Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hierarchy", ReadOnly = true });
				foreach (ILinkedReport other in others)
				{
					Columns.Add(new DataGridViewReportLinkTypeColumn(subject, other, workbook,
						!(subject is DimensionSlicer), !(other is DimensionSlicer))
					{
						HeaderText = other.GetCaption(workbook),
						Tag = other,
					});
				}

				foreach (Dimension hierarchy in hierarchies)
				{
					int rowIndex = Rows.Add();
					DataGridViewRow row = Rows[rowIndex];
					row.Tag = hierarchy.UniqueName;
					// Rows show the caption, or the unique name when the caption is empty.
					row.Cells[0].Value = string.IsNullOrEmpty(hierarchy.Caption) ? hierarchy.UniqueName : hierarchy.Caption;
					for (int col = 1; col < Columns.Count; col++)
					{
						var other = (ILinkedReport)Columns[col].Tag;
						DataGridViewCell cell = row.Cells[col];
						cell.Value = GetLinkType(other, hierarchy.UniqueName);
						// Reports without the hierarchy cannot be linked on it.
						cell.ReadOnly = other.Report.FindDimension(hierarchy.UniqueName) == null;
					}
				}
			}
			finally
			{
				_filling = false;
			}
		}

		private bool HasLink(Guid source, Guid destination, string hierarchy)
		{
			// Only ReportLink entries count, and only through a member-selections dimension link
			// on exactly this hierarchy's unique name.
			return _workbook.ReportLinks.OfType<ReportLink>().Any(l => l.SourceID == source && l.DestinationID == destination
				&& l.DimensionLinks.Any(d => d.UniqueName == hierarchy && d.LinkType == ReportObjectLinkItemType.MemberSelections));
		}

		/// <summary>
		/// Links both ways give TwoWay; only subject to other gives Master; only other to subject
		/// gives Slave; none gives NoLink.
		/// </summary>
		private ReportLinkType GetLinkType(ILinkedReport other, string hierarchy)
		{
			bool outgoing = HasLink(_subject.Guid, other.Guid, hierarchy);
			bool incoming = HasLink(other.Guid, _subject.Guid, hierarchy);
			return outgoing && incoming ? ReportLinkType.TwoWay
				: outgoing ? ReportLinkType.Master
				: incoming ? ReportLinkType.Slave
				: ReportLinkType.NoLink;
		}

		protected override void OnCellValueChanged(DataGridViewCellEventArgs e)
		{
			base.OnCellValueChanged(e);
			// Header cells and the hierarchy column hold no link and are ignored.
			if (_filling || e.RowIndex < 0 || e.ColumnIndex < 1)
				return;

			var other = (ILinkedReport)Columns[e.ColumnIndex].Tag;
			string hierarchy = (string)Rows[e.RowIndex].Tag;
			var type = (ReportLinkType)Rows[e.RowIndex].Cells[e.ColumnIndex].Value;

			// Both directions are removed first so every value starts from no link; then TwoWay
			// adds both, Master only subject to other, Slave only other to subject, and NoLink
			// adds nothing.
			_workbook.ReportLinks.RemoveMemberSelectionsLink(_subject, other, hierarchy);
			_workbook.ReportLinks.RemoveMemberSelectionsLink(other, _subject, hierarchy);
			if (type == ReportLinkType.Master || type == ReportLinkType.TwoWay)
				_workbook.ReportLinks.AddMemberSelectionsLink(_subject, other, hierarchy);
			if (type == ReportLinkType.Slave || type == ReportLinkType.TwoWay)
				_workbook.ReportLinks.AddMemberSelectionsLink(other, _subject, hierarchy);
		}
	}
}
