using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Names a set made from a grid's axis. Read SetName and UseMembers after OK: UseMembers keeps the members now
	/// on the axis as a fixed set, otherwise the set follows the axis definition.
	/// </summary>
	public class GridAxisSetForm : SmallPromptForm
	{
		private readonly TextBox _name = new TextBox { Width = 160 };
		private readonly CheckBox _useMembers = new CheckBox { Text = TextResources.GetString("UseMembers"), AutoSize = true };

		public GridAxisSetForm() : base("NamedSet")
		{
			Row.Controls.Add(new Label { Text = TextResources.GetString("Name"), AutoSize = true });
			Row.Controls.Add(_name);
			Row.Controls.Add(_useMembers);
		}

		public string SetName => _name.Text.Trim();

		public bool UseMembers => _useMembers.Checked;
	}
}
