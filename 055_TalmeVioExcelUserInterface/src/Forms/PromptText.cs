using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Asks for one piece of text: a prompt, a text box (Result) and OK / Cancel. Multiline and
	/// ReadOnly turn it into a viewer for longer text such as SQL or MDX.
	/// </summary>
	public class PromptText : BaseForm
	{
		private readonly Label _promptLabel = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 20 };
		private readonly TextBox _textBox = new TextBox { Dock = DockStyle.Fill };
		protected readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };

		public PromptText(string prompt)
		{
			Text = prompt;
			_promptLabel.Text = prompt;
			ClientSize = new Size(320, 90);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = false;

			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			Buttons.Controls.Add(cancel);
			Buttons.Controls.Add(ok);
			AcceptButton = ok;
			CancelButton = cancel;

			Controls.Add(_textBox);
			Controls.Add(_promptLabel);
			Controls.Add(Buttons);
		}

		/// <summary>The text typed (or shown).</summary>
		public string Result
		{
			get => _textBox.Text;
			set => _textBox.Text = value;
		}

		public bool Multiline
		{
			get => _textBox.Multiline;
			set
			{
				_textBox.Multiline = value;
				_textBox.ScrollBars = value ? ScrollBars.Both : ScrollBars.None;
				_textBox.AcceptsReturn = value;
				AcceptButton = value ? null : AcceptButton;
			}
		}

		public bool ReadOnly
		{
			get => _textBox.ReadOnly;
			set => _textBox.ReadOnly = value;
		}

		/// <summary>Hides the typed characters.</summary>
		public bool IsPassword
		{
			get => _textBox.UseSystemPasswordChar;
			set => _textBox.UseSystemPasswordChar = value;
		}

		/// <summary>Shows the prompt and returns the text, or null when it was cancelled.</summary>
		public static string ShowPrompt(string prompt, bool multiline)
		{
			using (var form = new PromptText(prompt) { Multiline = multiline })
			{
				return form.ShowDialog() == DialogResult.OK ? form.Result : null;
			}
		}
	}

	/// <summary>
	/// PromptText with a further button that asks for the text to be used on the web as well;
	/// that button closes the form with DialogResult.Retry.
	/// </summary>
	public class PromptTextWithWebOption : PromptText
	{
		public PromptTextWithWebOption(string prompt) : base(prompt)
		{
			Buttons.Controls.Add(new Button { Text = "Web...", DialogResult = DialogResult.Retry, AutoSize = true });
		}
	}
}
