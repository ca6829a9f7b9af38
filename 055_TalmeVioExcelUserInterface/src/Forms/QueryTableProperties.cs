using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Properties of a SQL query table: the unique name of the hierarchy its results are compatible with (so they can
	/// drive that hierarchy's selections); empty for none.
	/// </summary>
	public class QueryTableProperties : BaseForm
	{
		private readonly TextBox _compatibleHierarchy = new TextBox { Dock = DockStyle.Top };

		public QueryTableProperties()
		{
			Text = TextResources.GetString("QueryTableProperties");
			ClientSize = new Size(360, 90);
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(_compatibleHierarchy);
			Controls.Add(new Label { Text = TextResources.GetString("CompatibleHierarchy"), Dock = DockStyle.Top });
			Controls.Add(buttons);
		}

		public string CompatibleHierarchy
		{
			get => string.IsNullOrEmpty(_compatibleHierarchy.Text) ? null : _compatibleHierarchy.Text;
			set => _compatibleHierarchy.Text = value ?? string.Empty;
		}
	}
}
