/*
 * Shows a hierarchy's member properties, as reported by the data engine, as a top-down list of
 * tick-box rows, and keeps the hierarchy's MemberProperties in step with the ticks. SetOlapContext
 * stores the workbook set, connection and hierarchy and rebuilds the rows. Changing
 * GroupPropertiesByName, ShowSelectedPropertiesOnly, ShowSystemProperties or
 * ShowPropertiesForLevel takes effect only at the next RepopulatePropertiesControl, while
 * SortMemberProperties rebuilds at once. Each rebuild disposes the old rows, groups the engine's
 * property records, drops unticked rows when only selected ones are shown, then sorts and sizes
 * the rest. Ticking a row edits MemberProperties for every level the row covers and then raises
 * PropertiesEdited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// The member properties of a hierarchy as rows of a tick box (the property's caption) and its
	/// level. Ticking a row adds the property to the hierarchy's MemberProperties, unticking
	/// removes it. With GroupPropertiesByName a row stands for a property name on every level.
	/// </summary>
	public class MemberPropertiesFlowContainer : FlowLayoutPanel
	{
		/// <summary>
		/// Holds what a rebuild found for one group: the property name and caption for the tick
		/// box, every level unique name the group covers (one unless grouped by name), and the
		/// first level's number, which is used only for sorting by level.
		/// </summary>
		private class PropertyRow : Panel
		{
			public readonly CheckBox Box = new CheckBox { AutoSize = false, Dock = DockStyle.Left, AutoEllipsis = true };
			public readonly Label LevelLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
			public string PropertyName;
			public string Caption;
			public List<string> Levels = new List<string>();
			public int LevelNumber;

			public PropertyRow()
			{
				Height = 20;
				Margin = new Padding(0);
				// The label goes in before the box because docking is laid out from the last added
				// control, so the box takes its left strip and the label fills what remains.
				Controls.Add(LevelLabel);
				Controls.Add(Box);
			}
		}

		private WorkbookSet _workbookSet;
		private Connection _connection;
		private Dimension _hierarchy;
		private MemberPropertySortType _sortType;
		/// <summary>
		/// Width given to each row's tick box; CaptionColumnWidth reports it only while rows exist,
		/// so an empty list reports 0.
		/// </summary>
		private int _captionColumnWidth = 200;

		public MemberPropertiesFlowContainer()
		{
			FlowDirection = FlowDirection.TopDown;
			WrapContents = false;
		}

		[DefaultValue(false)] public bool GroupPropertiesByName { get; set; }
		[DefaultValue(false)] public bool ShowSelectedPropertiesOnly { get; set; }
		[DefaultValue(false)] public bool ShowSystemProperties { get; set; }

		/// <summary>The unique name of the level whose properties alone are shown; null for every level.</summary>
		[DefaultValue(null)] public string ShowPropertiesForLevel { get; set; }

		/// <summary>The width of the caption column in pixels.</summary>
		[Browsable(false)]
		public int CaptionColumnWidth => Controls.Count == 0 ? 0 : _captionColumnWidth;

		[Browsable(false)]
		public MemberPropertySortType MemberPropertySortType => _sortType;

		public event EventHandler PropertiesEdited;
		public event EventHandler MemberPropertySortTypeChanged;

		public void SetOlapContext(WorkbookSet workbookSet, Connection connection, Dimension hierarchy)
		{
			_workbookSet = workbookSet;
			_connection = connection;
			_hierarchy = hierarchy;
			RepopulatePropertiesControl();
		}

		public void Clear()
		{
			_workbookSet = null;
			_connection = null;
			_hierarchy = null;
			ClearRows();
		}

		private void ClearRows()
		{
			// Disposing a control also removes it from Controls, so the loop keeps taking index 0
			// until none remain, and each old row is disposed rather than just detached.
			while (Controls.Count > 0)
				Controls[0].Dispose();
		}

		public void SortMemberProperties(MemberPropertySortType sortType)
		{
			_sortType = sortType;
			RepopulatePropertiesControl();
			MemberPropertySortTypeChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// A row counts as ticked if the hierarchy holds the property on at least one of its
		/// levels; a name-grouped row over three levels with the property on just one still starts
		/// ticked.
		/// </summary>
		private bool IsSelected(string name, IEnumerable<string> levels)
		{
			return levels.Any(l => _hierarchy.MemberProperties.Any(p => p.Name == name && p.LevelUniqueName == l));
		}

		/// <summary>Rebuilds the rows from the hierarchy's properties and the current filters and sort.</summary>
		public void RepopulatePropertiesControl()
		{
			// Layout is suspended across clearing and adding so the panel lays out once, and the
			// finally resumes it even on the early return.
			SuspendLayout();
			try
			{
				ClearRows();
				// Without a full context the list is left empty.
				if (_workbookSet == null || _connection == null || _hierarchy == null)
					return;
				DataEngine de = _workbookSet.DataEngine;
				var props = de.GetMemberPropertiesByHierarchy(_connection, _hierarchy.UniqueName, ShowSystemProperties)
					.Where(p => ShowPropertiesForLevel == null || p["LEVEL_UNIQUE_NAME"] == ShowPropertiesForLevel);
				var rows = new List<PropertyRow>();
				// Grouping by name merges one property across all levels into a single row;
				// otherwise the key joins name and level with a newline, giving one row per
				// property per level.
				foreach (var group in GroupPropertiesByName ? props.GroupBy(p => p["PROPERTY_NAME"]) : props.GroupBy(p => p["PROPERTY_NAME"] + "\n" + p["LEVEL_UNIQUE_NAME"]))
				{
					var first = group.First();
					// Caption falls back to the property name when the record has no caption or an
					// empty one.
					var row = new PropertyRow
					{
						PropertyName = first["PROPERTY_NAME"],
						Caption = first.TryGetValue("PROPERTY_CAPTION", out string cap) && !string.IsNullOrEmpty(cap) ? cap : first["PROPERTY_NAME"],
						Levels = group.Select(p => p["LEVEL_UNIQUE_NAME"]).Distinct().ToList(),
					};
					// A level number that fails to parse leaves LevelNumber at 0, so that row
					// sorts as if it were level 0.
					int.TryParse(de.GetLevelProp(_connection, row.Levels[0], "LEVEL_NUMBER"), out row.LevelNumber);
					// A name-grouped row spans several levels, so it shows no level caption.
					row.LevelLabel.Text = GroupPropertiesByName ? "" : de.GetLevelProp(_connection, row.Levels[0], "LEVEL_CAPTION");
					row.Box.Text = row.Caption;
					row.Box.Checked = IsSelected(row.PropertyName, row.Levels);
					if (ShowSelectedPropertiesOnly && !row.Box.Checked)
						continue;
					// The handler is attached only after Checked was set from the hierarchy, so
					// filling the row never writes back to MemberProperties; rows skipped just
					// above get no handler at all.
					row.Box.CheckedChanged += (s, e) => OnRowTicked(row);
					rows.Add(row);
				}
				// Any sort type not listed keeps the grouping order.
				switch (_sortType)
				{
					case MemberPropertySortType.CaptionAscending: rows = rows.OrderBy(r => r.Caption).ToList(); break;
					case MemberPropertySortType.CaptionDescending: rows = rows.OrderByDescending(r => r.Caption).ToList(); break;
					case MemberPropertySortType.LevelAscending: rows = rows.OrderBy(r => r.LevelNumber).ToList(); break;
					case MemberPropertySortType.LevelDescending: rows = rows.OrderByDescending(r => r.LevelNumber).ToList(); break;
				}
				foreach (var row in rows)
				{
					// Rows are two pixels narrower than the client area; OnClientSizeChanged keeps
					// that rule on resize.
					row.Width = ClientSize.Width - 2;
					row.Box.Width = _captionColumnWidth;
					Controls.Add(row);
				}
			}
			finally
			{
				ResumeLayout();
			}
		}

		private void OnRowTicked(PropertyRow row)
		{
			// Each covered level is checked on its own, so ticking a name-grouped row adds the
			// property only where it is missing, and unticking removes it wherever it is present.
			foreach (string level in row.Levels)
			{
				var existing = _hierarchy.MemberProperties.FirstOrDefault(p => p.Name == row.PropertyName && p.LevelUniqueName == level);
				if (row.Box.Checked && existing == null)
					_hierarchy.MemberProperties.Add(new MemberProperty(level, row.PropertyName));
				else if (!row.Box.Checked && existing != null)
					_hierarchy.MemberProperties.Remove(existing);
			}
			PropertiesEdited?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);
			foreach (Control row in Controls)
				row.Width = ClientSize.Width - 2;
		}
	}
}
