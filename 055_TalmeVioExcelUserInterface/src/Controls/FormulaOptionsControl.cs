/*
 * Builds a vertical, scrolling panel with one check box for each FormulaOptions flag, plus a text
 * box for the null replacement. Each check box is stored with a getter and a setter for its flag.
 * Initialise copies the flags into the boxes and keeps the options object. SaveOptions runs the
 * setters to write the boxes back into that same object. The text box is enabled only while the
 * first box is ticked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// Edits a FormulaOptions: one check box per option and the text that replaces nulls.
	/// Initialise shows the options; SaveOptions writes the edits back to the same object.
	/// </summary>
	public class FormulaOptionsControl : UserControl
	{
		private readonly FlowLayoutPanel _panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
		private readonly TextBox _replaceNullsWith = new TextBox { Width = 150 };
		/// <summary>
		/// Each entry holds a check box, the getter that reads its flag and the setter that writes
		/// it; entries are in the order of the Add calls.
		/// </summary>
		private readonly List<Tuple<CheckBox, Func<FormulaOptions, bool>, Action<FormulaOptions, bool>>> _options = new List<Tuple<CheckBox, Func<FormulaOptions, bool>, Action<FormulaOptions, bool>>>();
		private FormulaOptions _formulaOptions;

		public FormulaOptionsControl()
		{
			// Added first so that _options[0] is this box and the text box appears directly below
			// it.
			Add("Replace null values with:", o => o.ReplaceNullValues, (o, v) => o.ReplaceNullValues = v);
			_panel.Controls.Add(_replaceNullsWith);
			Add("Suppress nulls on drill", o => o.SuppressNullsOnDrill, (o, v) => o.SuppressNullsOnDrill = v);
			Add("Suppress zeros on drill", o => o.SuppressZerosOnDrill, (o, v) => o.SuppressZerosOnDrill = v);
			Add("Autofit columns on drill", o => o.AutoResizeColumnsOnDrill, (o, v) => o.AutoResizeColumnsOnDrill = v);
			Add("Indent on drill", o => o.IndentOnDrill, (o, v) => o.IndentOnDrill = v);
			Add("Lighten background on drill", o => o.LightenBackgroundOnDrill, (o, v) => o.LightenBackgroundOnDrill = v);
			Add("Enable writeback", o => o.EnabledWriteback, (o, v) => o.EnabledWriteback = v);
			Add("Validate members", o => o.ValidateMembers, (o, v) => o.ValidateMembers = v);
			Add("Validate member hierarchies", o => o.ValidateMemberHierarchies, (o, v) => o.ValidateMemberHierarchies = v);
			Add("Trim grid prefix", o => o.TrimGridPrefix, (o, v) => o.TrimGridPrefix = v);
			Add("Where clause uses EXISTING", o => o.WhereClauseUseExisting, (o, v) => o.WhereClauseUseExisting = v);
			Add("Parse TM1 DBRW using Cubewise rules", o => o.ParseTM1DBRWUsingCubewiseRules, (o, v) => o.ParseTM1DBRWUsingCubewiseRules = v);
			Controls.Add(_panel);
			// Depends on index 0 being the "Replace null values" box.
			_options[0].Item1.CheckedChanged += (s, e) => _replaceNullsWith.Enabled = _options[0].Item1.Checked;
		}

		private void Add(string caption, Func<FormulaOptions, bool> get, Action<FormulaOptions, bool> set)
		{
			var box = new CheckBox { Text = caption, AutoSize = true };
			_panel.Controls.Add(box);
			_options.Add(Tuple.Create(box, get, set));
		}

		/// <summary>Shows the options; the control edits this object when SaveOptions runs.</summary>
		public void Initialise(FormulaOptions formulaOptions)
		{
			// SaveOptions writes back into this same object, so Initialise must run first.
			_formulaOptions = formulaOptions;
			foreach (var option in _options)
				option.Item1.Checked = option.Item2(formulaOptions);
			_replaceNullsWith.Text = formulaOptions.ReplaceNullValuesWith;
			// Set here because assigning Checked its current value raises no CheckedChanged, so
			// the handler may not run.
			_replaceNullsWith.Enabled = formulaOptions.ReplaceNullValues;
		}

		/// <summary>Writes the edits back to the options given to Initialise.</summary>
		public void SaveOptions()
		{
			// Without a prior Initialise there is nothing to write to, and the edits are dropped.
			if (_formulaOptions == null)
				return;
			foreach (var option in _options)
				option.Item3(_formulaOptions, option.Item1.Checked);
			// The replacement text is saved even while its check box is unticked.
			_formulaOptions.ReplaceNullValuesWith = _replaceNullsWith.Text;
		}
	}
}
