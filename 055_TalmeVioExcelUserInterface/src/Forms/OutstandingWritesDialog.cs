/*
 * Builds the message and three buttons in code. Each button's Click handler records its choice in
 * _action. Every button closes the dialog with DialogResult.OK, so the answer comes from _action
 * alone.
 */
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Asks what to do with write-back changes not yet submitted before going on: submit them, ignore them, or cancel.
	/// ShowDialog returns the choice (closing the dialog is Cancel).
	/// </summary>
	public class OutstandingWritesDialog : BaseForm
	{
		private OutstandingWritebackActionType _action = OutstandingWritebackActionType.Cancel;

		public OutstandingWritesDialog() : this(null)
		{
		}

		public OutstandingWritesDialog(FreestyleReport report)
		{
			Text = TextResources.GetString("OutstandingWrites");
			ClientSize = new Size(420, 110);
			var message = TextResources.GetString("OutstandingWritesMessage");
			// The count is added only when a report with a write list is given. The parameterless
			// constructor passes null.
			if (report?.OfflineWrites != null)
				message += " (" + report.OfflineWrites.Count + ")";
			Controls.Add(new Label { Text = message, Dock = DockStyle.Fill });
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			// With right-to-left flow, this order reads Submit, Ignore, Cancel from left to right.
			buttons.Controls.Add(Choice("Cancel", OutstandingWritebackActionType.Cancel));
			buttons.Controls.Add(Choice("IgnoreAndContinue", OutstandingWritebackActionType.IgnoreAndContinue));
			buttons.Controls.Add(Choice("SubmitAndContinue", OutstandingWritebackActionType.SubmitAndContinue));
			Controls.Add(buttons);
		}

		private Button Choice(string text, OutstandingWritebackActionType action)
		{
			var button = new Button { Text = TextResources.GetString(text), AutoSize = true, DialogResult = DialogResult.OK };
			button.Click += (s, e) => _action = action;
			if (action == OutstandingWritebackActionType.Cancel)
				CancelButton = button;
			return button;
		}

		public new OutstandingWritebackActionType ShowDialog()
		{
			// The reset matters because closing through the window's close box fires no Click, so
			// it must yield Cancel even after an earlier choice.
			_action = OutstandingWritebackActionType.Cancel;
			base.ShowDialog();
			return _action;
		}
	}
}
