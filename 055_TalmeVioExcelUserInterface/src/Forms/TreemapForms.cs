using System.Linq;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>Edits a cube treemap (its report's axes and members, its appearance) through the treemap editor.</summary>
	public class TreemapCubeForm : VueFormHost<ITreemapEditor>
	{
		private Treemap _treemap;

		public TreemapCubeForm(WorkbookSet workbookSet, Workbook workbook)
		{
			Owner = workbookSet.Hwnd;
		}

		public void Init(Treemap treemap) => _treemap = treemap;

		protected override void Configure(ITreemapEditor form) => form.Treemap = _treemap;
	}

	/// <summary>Edits a treemap fed by a table query or a range through the treemap editor.</summary>
	public class TreemapTableForm : VueFormHost<ITreemapEditor>
	{
		private Treemap _treemap;

		public TreemapTableForm(WorkbookSet workbookSet, Workbook workbook)
		{
			Owner = workbookSet.Hwnd;
		}

		public void Init(Treemap treemap) => _treemap = treemap;

		protected override void Configure(ITreemapEditor form) => form.Treemap = _treemap;
	}

	/// <summary>Chooses where a new treemap takes its data from: a cube, a table query or a range. Read DataSourceType after OK.</summary>
	public class TreemapTypeSelector : BaseForm
	{
		private readonly ListBox _types = new ListBox { Dock = DockStyle.Fill };

		public DataSourceTypes DataSourceType => (DataSourceTypes)_types.SelectedItem;

		public TreemapTypeSelector(WorkbookSet workbookSet)
		{
			Text = TextResources.GetString("Treemap");
			_types.Items.AddRange(new object[] { DataSourceTypes.Cube, DataSourceTypes.TableQuery, DataSourceTypes.Range });
			_types.SelectedIndex = 0;
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			_types.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(_types);
			Controls.Add(buttons);
		}
	}
}
