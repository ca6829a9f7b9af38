using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// The drop-down of a member selection that holds a KPI: it picks the KPI part (value, goal,
	/// status, trend) and writes it straight to the selection's Kpi.
	/// </summary>
	public class KpiSelectionTypeDDLB : UserControl
	{
		private readonly ComboBox _combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		private MemberSelection _memberSelection;
		private bool _settingUp;

		public event EventHandler MemberSelectionChanged;

		public KpiSelectionTypeDDLB()
		{
			Height = _combo.Height;
			Controls.Add(_combo);
			_combo.SelectedIndexChanged += Combo_SelectedIndexChanged;
		}

		/// <summary>True when the selection's item is a KPI.</summary>
		public static bool IsKpi(MemberSelection memberSelection)
		{
			return memberSelection?.Item is Kpi;
		}

		/// <summary>
		/// Lists the KPI's parts and selects the current one. Status and trend are shown as
		/// graphics, so they are offered only when KPI charts are allowed.
		/// </summary>
		public void SetupKpi(WorkbookSet workbookSet, Connection connection, MemberSelection memberSelection, bool allowKpiCharts)
		{
			_memberSelection = memberSelection;
			var kpi = (Kpi)memberSelection.Item;
			var parts = System.Enum.GetValues(typeof(KpiParts)).Cast<KpiParts>()
				.Where(p => allowKpiCharts || p == KpiParts.Value || p == KpiParts.Goal || p == kpi.Part);
			_settingUp = true;
			try
			{
				_combo.Items.Clear();
				foreach (KpiParts part in parts)
					_combo.Items.Add(part);
				_combo.SelectedItem = kpi.Part;
			}
			finally
			{
				_settingUp = false;
			}
		}

		private void Combo_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_settingUp || _memberSelection == null || _combo.SelectedItem == null)
				return;
			((Kpi)_memberSelection.Item).Part = (KpiParts)_combo.SelectedItem;
			MemberSelectionChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
