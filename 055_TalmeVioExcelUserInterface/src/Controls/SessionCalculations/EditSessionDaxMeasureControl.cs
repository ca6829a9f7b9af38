/*
 * Binds three editors to a SessionDaxMeasure: a name box, a table list filled from the connection,
 * and a multi-line formula box. Each editor writes to the measure on change unless _settingUp is
 * set, which happens while the editors are filled from the measure or the table list is reloaded,
 * so filling never writes back. Init should come before the measure is set, because a table can be
 * selected only once the list holds it. The control stays disabled while no measure is set.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.SessionCalculations;

namespace TalmeVio.Excel.UserInterface.Controls.SessionCalculations
{
	/// <summary>
	/// Edits a session DAX measure: its name, the table it belongs to and its formula. Edits are
	/// written straight to the measure.
	/// </summary>
	public class EditSessionDaxMeasureControl : EditSessionMdxControl
	{
		private readonly TextBox _nameTextbox = new TextBox { Dock = DockStyle.Top };
		private readonly ComboBox _tableCombobox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly TextBox _formulaTextbox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, AcceptsReturn = true, AcceptsTab = true, WordWrap = false };
		private SessionDaxMeasure _measure;
		private bool _settingUp;

		public EditSessionDaxMeasureControl()
		{
			_formulaTextbox.Font = Fonts.FixedWidthFont;
			// Docked controls are laid out from the last added, so the fill goes in first.
			Controls.Add(_formulaTextbox);
			Controls.Add(new Label { Text = "Formula:", Dock = DockStyle.Top, AutoSize = true });
			Controls.Add(_tableCombobox);
			Controls.Add(new Label { Text = "Table:", Dock = DockStyle.Top, AutoSize = true });
			Controls.Add(_nameTextbox);
			Controls.Add(new Label { Text = "Name:", Dock = DockStyle.Top, AutoSize = true });

			_nameTextbox.TextChanged += (s, e) =>
			{
				if (_settingUp || _measure == null) return;
				_measure.Caption = _nameTextbox.Text;
				// Only name edits raise an event; table and formula edits are written without one.
				NameChanged?.Invoke(this, EventArgs.Empty);
			};
			_tableCombobox.SelectedIndexChanged += (s, e) => { if (!_settingUp && _measure != null) _measure.Table = (string)_tableCombobox.SelectedItem; };
			_formulaTextbox.TextChanged += (s, e) => { if (!_settingUp && _measure != null) _measure.Formula = _formulaTextbox.Text; };
			Enabled = false;
		}

		public event EventHandler NameChanged;

		/// <summary>Lists the connection's tables for the measure to belong to.</summary>
		public void Init(WorkbookSet workbookSet, Connection connection)
		{
			SetOlapContext(workbookSet.DataEngine, connection);
			_settingUp = true;
			_tableCombobox.Items.Clear();
			// The list holds each table's name string, and that string is what the measure's Table
			// is set to and selected by.
			_tableCombobox.Items.AddRange(_dataEngine.GetTables(connection).Select(t => (object)t["XL3_TABLE_NAME"]).ToArray());
			_settingUp = false;
			UpdateControls();
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public SessionDaxMeasure SessionDaxMeasure
		{
			get => _measure;
			set
			{
				_measure = value;
				UpdateControls();
			}
		}

		private void UpdateControls()
		{
			_settingUp = true;
			_nameTextbox.Text = _measure?.Caption ?? "";
			_tableCombobox.SelectedItem = _measure?.Table;
			_formulaTextbox.Text = _measure?.Formula ?? "";
			_settingUp = false;
			// Enabling comes last, so a null measure leaves the editors empty and disabled.
			Enabled = _measure != null;
		}

		public override void AddMdx(string mdx)
		{
			// Appended text goes through TextChanged like typing, so it reaches the measure's
			// Formula when a measure is set.
			_formulaTextbox.Text += mdx;
		}
	}
}
