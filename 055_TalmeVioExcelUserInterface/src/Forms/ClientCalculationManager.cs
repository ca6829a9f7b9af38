/*
 * Shows a grid's client calculations in a list and lets the user strike some off; the removals are
 * only queued in _removed while the dialog is open. When the form closes with OK, each queued
 * calculation is removed from the collection. Any other close discards the queue and leaves the
 * collection as it was.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Lists a grid's client calculations; the ones removed leave the report after OK (calculations pinned to them
	/// are repinned by the collection).
	/// </summary>
	public class ClientCalculationManager : BaseForm
	{
		private readonly ClientCalculatedMemberCollection _calculations;
		private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, DisplayMember = nameof(IOlapObject.Caption) };
		private readonly List<ILinkedCalculation> _removed = new List<ILinkedCalculation>();

		public ClientCalculationManager(DataEngine dataEngine, Connection connection, ClientCalculatedMemberCollection calculations)
		{
			_calculations = calculations;
			Text = TextResources.GetString("ClientCalculations");
			ClientSize = new Size(360, 300);
			_list.Items.AddRange(calculations.Cast<object>().ToArray());
			var remove = new Button { Text = TextResources.GetString("Remove") };
			remove.Click += (s, e) =>
			{
				// Only items that are ILinkedCalculation can be removed; with nothing selected the
				// click does nothing.
				if (_list.SelectedItem is ILinkedCalculation calc)
				{
					_removed.Add(calc);
					_list.Items.Remove(calc);
				}
			};
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			// With right-to-left flow the first control added sits rightmost, so the buttons read
			// Remove, OK, Cancel from left to right.
			buttons.Controls.AddRange(new Control[] { cancel, ok, remove });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(_list);
			Controls.Add(buttons);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Cancel, the close box and Escape all skip this, so queued removals are lost.
			if (DialogResult == DialogResult.OK)
			{
				foreach (var calc in _removed)
				{
					_calculations.Remove(calc);
				}
			}
			base.OnFormClosed(e);
		}
	}
}
