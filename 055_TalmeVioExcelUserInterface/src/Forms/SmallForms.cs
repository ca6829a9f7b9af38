using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>A window handle (such as Excel's main window) as the owner of WinForms dialogs.</summary>
	public class DummyWindow : IWin32Window
	{
		public DummyWindow(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }
	}

	/// <summary>
	/// Shows the progress of work done elsewhere (SetProgress, in percent); Cancel closes it with DialogResult.Cancel
	/// and the caller stops the work. The caller closes it when the work ends.
	/// </summary>
	public class ProgressIndicator : BaseForm
	{
		private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Top, Minimum = 0, Maximum = 100 };

		public ProgressIndicator()
		{
			Text = TextResources.GetString("Progress");
			ClientSize = new Size(360, 64);
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
			CancelButton = cancel;
			var buttons = new Panel { Dock = DockStyle.Bottom, Height = 28 };
			buttons.Controls.Add(cancel);
			Controls.Add(_progress);
			Controls.Add(buttons);
		}

		public void SetProgress(int percent) => _progress.Value = Math.Max(0, Math.Min(100, percent));
	}

	/// <summary>The frame of OK / Cancel round a row of the small prompts below.</summary>
	public abstract class SmallPromptForm : BaseForm
	{
		protected readonly FlowLayoutPanel Row = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };

		protected SmallPromptForm(string title)
		{
			Text = TextResources.GetString(title);
			ClientSize = new Size(320, 80);
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(Row);
			Controls.Add(buttons);
		}

		protected static NumericUpDown Number(decimal value, int decimals = 0)
			=> new NumericUpDown { Minimum = decimal.MinValue, Maximum = decimal.MaxValue, DecimalPlaces = decimals, Value = value };
	}

	/// <summary>How many members a grid's top / bottom ranking keeps. Read Value after OK.</summary>
	public class ApplyRankForm : SmallPromptForm
	{
		private readonly NumericUpDown _count = Number(10);

		public ApplyRankForm() : base("Ranking")
		{
			_count.Minimum = 1;
			Row.Controls.Add(new Label { Text = TextResources.GetString("Count"), AutoSize = true });
			Row.Controls.Add(_count);
		}

		public decimal Value => _count.Value;
	}

	/// <summary>A value filter of a grid's row or column: the comparison (=, &lt;, &lt;=, &gt;, &gt;=, &lt;&gt;) and the value.</summary>
	public class ApplyFilterForm : SmallPromptForm
	{
		private readonly ComboBox _operator = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 50 };
		private readonly NumericUpDown _value = Number(0, 2);

		public ApplyFilterForm() : base("Filter")
		{
			_operator.Items.AddRange(new object[] { "=", "<", "<=", ">", ">=", "<>" });
			_operator.SelectedIndex = 3;
			Row.Controls.Add(_operator);
			Row.Controls.Add(_value);
		}

		public string Expression => (string)_operator.SelectedItem;

		public double Value => (double)_value.Value;
	}

	/// <summary>A custom size of a design frame, in points. Read FrameSize after OK.</summary>
	public class DesignFrameSize : SmallPromptForm
	{
		private readonly NumericUpDown _width = Number(600);
		private readonly NumericUpDown _height = Number(800);

		public DesignFrameSize() : base("FrameSize")
		{
			_width.Minimum = _height.Minimum = 1;
			Row.Controls.Add(new Label { Text = TextResources.GetString("Width"), AutoSize = true });
			Row.Controls.Add(_width);
			Row.Controls.Add(new Label { Text = TextResources.GetString("Height"), AutoSize = true });
			Row.Controls.Add(_height);
		}

		public SizeF FrameSize => new SizeF((float)_width.Value, (float)_height.Value);
	}
}
