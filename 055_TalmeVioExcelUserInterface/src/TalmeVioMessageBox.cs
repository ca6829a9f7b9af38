/*
 * Shows a modal message dialog on top of BaseForm that copies a subset of the MessageBox.Show
 * overloads. Every public Show overload passes its arguments to ShowInternal, which builds a
 * dialog, shows it modally and disposes it. The constructor builds the hidden controls first. It
 * then sets the caption and message, picks which buttons are visible and which ones Enter and
 * Escape trigger, and finally chooses the icon. Each button carries its own DialogResult, so a
 * click closes the dialog and ShowDialog returns that value.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Properties;

namespace TalmeVio.Excel.UserInterface;

/// <summary>
///   A cut-down version of <see cref="System.Windows.Forms.MessageBox" />.
///   Fundamentally, this intercepts autoscaling changes when used in excel.
///   Minimal API, not all <see cref="MessageBox.Show" /> variations are implemented.
/// </summary>
public class TalmeVioMessageBox : BaseForm
{
	/// <summary>
	/// All seven buttons are created hidden in InitializeComponent. InitialiseButtons then makes
	/// only the ones for the requested layout visible.
	/// </summary>
	private Button? _cancelButton;
	private Button? _noButton;
	private Button? _yesButton;
	private Button? _ignoreButton;
	private Button? _retryButton;
	private Button? _abortButton;
	private Button? _okButton;
	private Label? _textLabel;
	private Panel? _labelPanel;
	private PictureBox? _iconBox;

	/// <summary>
	///   See <see cref="MessageBox.Show(string)" />
	/// </summary>
	public static DialogResult Show(string text)
	{
		return ShowInternal(text, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.None, null);
	}

	/// <summary>
	///   See <see cref="Show(string)" />
	/// </summary>
	public static DialogResult Show(string text, string caption)
	{
		return ShowInternal(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, null);
	}

	/// <summary>
	///   See <see cref="Show(string)" />
	/// </summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
	{
		return ShowInternal(text, caption, buttons, MessageBoxIcon.None, null);
	}

	/// <summary>
	///   See <see cref="Show(string)" />
	/// </summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
	{
		return ShowInternal(text, caption, buttons, icon, null);
	}

	/// <summary>
	///   See <see cref="Show(string)" />
	/// </summary>
	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
	{
		return ShowInternal(text, caption, buttons, icon, defaultButton);
	}

	/// <summary>
	/// A null defaultButton becomes default(MessageBoxDefaultButton), which is Button1, so the
	/// overloads without that argument make the first button the default. The using declaration
	/// disposes the form once ShowDialog returns.
	/// </summary>
	static DialogResult ShowInternal(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton? defaultButton)
	{
		using var box = new TalmeVioMessageBox(text, caption, buttons, icon, defaultButton.GetValueOrDefault());
		return box.ShowDialog();
	}

	/// <summary>
	/// Contains constructor logic for this type.
	/// </summary>
	/// <param name="text">
	/// A message to display.
	///  See also <see cref="System.Windows.Forms.MessageBox.Show(string)" />
	/// </param>
	/// <param name="caption">
	/// The window caption. 
	///  See also <see cref="Show(string)" />
	/// </param>
	/// <param name="buttons">
	/// Which buttons to show.
	///  See also <see cref="Show(string)" />
	/// </param>
	/// <param name="icon">
	/// Which icon to use (if any).
	///  See also <see cref="Show(string)" />
	/// </param>
	/// <param name="defaultButton">
	/// Which button is accepted when Enter is pressed.
	///  See also <see cref="Show(string)" />
	/// </param>
	TalmeVioMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
	{
		// This must run first, because it creates the controls that the following lines
		// dereference with the null-forgiving operator.
		InitializeComponent();
		UpdateControls(Controls);
		Text = caption;
		_textLabel!.Text = text;
		InitialiseButtons(buttons, defaultButton);
		InitialiseIcon(icon);
	}

	/// <summary>
	/// Gets a value indicating whether dialog contents should persist.
	/// Always false for a message box.
	/// </summary>
	protected override bool PersistFormState => false;

	/// <summary>
	/// Error and Stop share the Hand value, Information shares Asterisk, and Warning shares
	/// Exclamation, so those aliases land on the same cases. None, or any unlisted value, leaves
	/// the image null.
	/// </summary>
	private void InitialiseIcon(MessageBoxIcon icon)
	{
		Image? newImage = null;

		switch (icon)
		{
			case MessageBoxIcon.Hand:
				newImage = Properties.Resources.status_error.ToBitmap();
				break;
			case MessageBoxIcon.Asterisk:
				newImage = Properties.Resources.status_information.ToBitmap();
				break;
			case MessageBoxIcon.Question:
				newImage = Properties.Resources.status_unknown.ToBitmap();
				break;
			case MessageBoxIcon.Exclamation:
				newImage = Properties.Resources.status_warning.ToBitmap();
				break;
			case MessageBoxIcon.None:
				break;
		}

		// With no image, the picture box is hidden, so no empty icon area is shown beside the
		// text.
		_iconBox!.BackgroundImage = newImage;
		_iconBox.Visible = newImage != null;
	}

	/// <summary>
	/// Sets AcceptButton (Enter) from the default-button index and, in some cases, CancelButton
	/// (Escape). For example, YesNoCancel with Button2 makes Enter choose No and Escape choose
	/// Cancel. An index the layout lacks, such as Button2 with OK, leaves AcceptButton unset.
	/// Afterwards, focus moves to the accept button if one was set.
	/// </summary>
	private void InitialiseButtons(MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
	{
		switch (buttons)
		{
			case MessageBoxButtons.AbortRetryIgnore:
				_abortButton!.Visible = _retryButton!.Visible = _ignoreButton!.Visible = true;
				switch (defaultButton)
				{
					case MessageBoxDefaultButton.Button1:
						AcceptButton = _abortButton;
						break;
					case MessageBoxDefaultButton.Button2:
						AcceptButton = _retryButton;
						break;
					case MessageBoxDefaultButton.Button3:
						AcceptButton = _ignoreButton;
						break;
				}
				break;
			case MessageBoxButtons.OK:
				_okButton!.Visible = true;
				switch (defaultButton)
				{
					case MessageBoxDefaultButton.Button1:
						// With only an OK button, both Enter and Escape close the dialog with OK.
						AcceptButton = CancelButton = _okButton;
						break;
				}
				break;
			case MessageBoxButtons.OKCancel:
				_okButton!.Visible = _cancelButton!.Visible = true;
				switch (defaultButton)
				{
					case MessageBoxDefaultButton.Button1:
						AcceptButton = _okButton;
						CancelButton = _cancelButton;
						break;
					case MessageBoxDefaultButton.Button2:
						AcceptButton = _cancelButton;
						break;
				}
				break;
			case MessageBoxButtons.RetryCancel:
				_retryButton!.Visible = _cancelButton!.Visible = true;
				switch (defaultButton)
				{
					case MessageBoxDefaultButton.Button1:
						AcceptButton = _retryButton;
						CancelButton = _cancelButton;
						break;
					case MessageBoxDefaultButton.Button2:
						AcceptButton = _cancelButton;
						break;
				}
				break;
			case MessageBoxButtons.YesNo:
				_yesButton!.Visible = _noButton!.Visible = true;
				switch (defaultButton)
				{
					case MessageBoxDefaultButton.Button1:
						AcceptButton = _yesButton;
						CancelButton = _noButton;
						break;
					case MessageBoxDefaultButton.Button2:
						AcceptButton = _noButton;
						break;
				}
				break;
			case MessageBoxButtons.YesNoCancel:
				_yesButton!.Visible = _noButton!.Visible = _cancelButton!.Visible = true;
				switch (defaultButton)
				{
					case MessageBoxDefaultButton.Button1:
						AcceptButton = _yesButton;
						CancelButton = _cancelButton;
						break;
					case MessageBoxDefaultButton.Button2:
						AcceptButton = _noButton;
						CancelButton = _cancelButton;

						break;
					case MessageBoxDefaultButton.Button3:
						AcceptButton = _cancelButton;
						break;
				}
				break;
			default:
				// Reached for any button layout not listed above.
				throw new InvalidEnumArgumentException();
		}
		(AcceptButton as Button)?.Select();
	}

	/// <summary>
	///  Clean up resources.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		// The container is disposed only on an explicit Dispose call; the base class handles the
		// rest.
		if (disposing && components != null)
		{
			components.Dispose();
		}

		base.Dispose(disposing);
	}

	/// <summary>
	/// The buttons go into a right-to-left flow panel in the order Cancel, No, Yes, Ignore, Retry,
	/// Abort, OK, so the visible ones read OK, Abort, Retry, Ignore, Yes, No, Cancel from left to
	/// right; for example, YesNoCancel shows Yes, No, Cancel. Setting both child indices to 0
	/// leaves the fill container at index 0, so the bottom button panel is docked first and the
	/// icon-and-label area fills the rest. The form auto-sizes to fit the auto-sized label.
	/// </summary>
	void InitializeComponent()
	{
		var buttonLayoutPanel = new FlowLayoutPanel();
		_cancelButton = new Button();
		_noButton = new Button();
		_yesButton = new Button();
		_ignoreButton = new Button();
		_retryButton = new Button();
		_abortButton = new Button();
		_okButton = new Button();
		var topHalfContainer = new FlowLayoutPanel();
		_iconBox = new PictureBox();
		_labelPanel = new Panel();
		_textLabel = new Label();
		buttonLayoutPanel.SuspendLayout();
		topHalfContainer.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(_iconBox)).BeginInit();
		_labelPanel.SuspendLayout();
		SuspendLayout();
		// 
		// _buttonLayoutPanel
		// 
		buttonLayoutPanel.Controls.Add(_cancelButton);
		buttonLayoutPanel.Controls.Add(_noButton);
		buttonLayoutPanel.Controls.Add(_yesButton);
		buttonLayoutPanel.Controls.Add(_ignoreButton);
		buttonLayoutPanel.Controls.Add(_retryButton);
		buttonLayoutPanel.Controls.Add(_abortButton);
		buttonLayoutPanel.Controls.Add(_okButton);
		buttonLayoutPanel.Dock = DockStyle.Bottom;
		buttonLayoutPanel.FlowDirection = FlowDirection.RightToLeft;
		buttonLayoutPanel.Location = new Point(0, 40);
		buttonLayoutPanel.Name = "_buttonLayoutPanel";
		buttonLayoutPanel.Padding = new Padding(0, 0, 5, 0);
		buttonLayoutPanel.Size = new Size(219, 35);
		buttonLayoutPanel.TabIndex = 0;
		// 
		// _cancelButton
		// 
		_cancelButton.DialogResult = DialogResult.Cancel;
		_cancelButton.Location = new Point(136, 3);
		_cancelButton.Name = "_cancelButton";
		_cancelButton.Size = new Size(75, 23);
		_cancelButton.TabIndex = 6;
		_cancelButton.Text = "Cancel";
		_cancelButton.UseVisualStyleBackColor = true;
		_cancelButton.Visible = false;
		// 
		// _noButton
		// 
		_noButton.DialogResult = DialogResult.No;
		_noButton.Location = new Point(55, 3);
		_noButton.Name = "_noButton";
		_noButton.Size = new Size(75, 23);
		_noButton.TabIndex = 5;
		_noButton.Text = "No";
		_noButton.UseVisualStyleBackColor = true;
		_noButton.Visible = false;
		// 
		// _yesButton
		// 
		_yesButton.DialogResult = DialogResult.Yes;
		_yesButton.Location = new Point(136, 32);
		_yesButton.Name = "_yesButton";
		_yesButton.Size = new Size(75, 23);
		_yesButton.TabIndex = 4;
		_yesButton.Text = "Yes";
		_yesButton.UseVisualStyleBackColor = true;
		_yesButton.Visible = false;
		// 
		// _ignoreButton
		// 
		_ignoreButton.DialogResult = DialogResult.Ignore;
		_ignoreButton.Location = new Point(55, 32);
		_ignoreButton.Name = "_ignoreButton";
		_ignoreButton.Size = new Size(75, 23);
		_ignoreButton.TabIndex = 3;
		_ignoreButton.Text = "Ignore";
		_ignoreButton.UseVisualStyleBackColor = true;
		_ignoreButton.Visible = false;
		// 
		// _retryButton
		// 
		_retryButton.DialogResult = DialogResult.Retry;
		_retryButton.Location = new Point(136, 61);
		_retryButton.Name = "_retryButton";
		_retryButton.Size = new Size(75, 23);
		_retryButton.TabIndex = 2;
		_retryButton.Text = "Retry";
		_retryButton.UseVisualStyleBackColor = true;
		_retryButton.Visible = false;
		// 
		// _abortButton
		// 
		_abortButton.DialogResult = DialogResult.Abort;
		_abortButton.Location = new Point(55, 61);
		_abortButton.Name = "_abortButton";
		_abortButton.Size = new Size(75, 23);
		_abortButton.TabIndex = 1;
		_abortButton.Text = "Abort";
		_abortButton.UseVisualStyleBackColor = true;
		_abortButton.Visible = false;
		// 
		// _okButton
		// 
		_okButton.DialogResult = DialogResult.OK;
		_okButton.Location = new Point(136, 90);
		_okButton.Name = "_okButton";
		_okButton.Size = new Size(75, 23);
		_okButton.TabIndex = 0;
		_okButton.Text = "OK";
		_okButton.UseVisualStyleBackColor = true;
		_okButton.Visible = false;
		// 
		// _topHalfContainer
		// 
		topHalfContainer.AutoSize = true;
		topHalfContainer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		topHalfContainer.Controls.Add(_iconBox);
		topHalfContainer.Controls.Add(_labelPanel);
		topHalfContainer.Dock = DockStyle.Fill;
		topHalfContainer.Location = new Point(0, 0);
		topHalfContainer.Name = "_topHalfContainer";
		topHalfContainer.Size = new Size(219, 40);
		topHalfContainer.TabIndex = 100001;
		// 
		// _iconBox
		// 
		_iconBox.BackgroundImageLayout = ImageLayout.Center;
		_iconBox.Dock = DockStyle.Left;
		_iconBox.Location = new Point(20, 0);
		_iconBox.Margin = new Padding(20, 0, 0, 0);
		_iconBox.Name = "_iconBox";
		_iconBox.Size = new Size(35, 59);
		_iconBox.TabIndex = 100001;
		_iconBox.TabStop = false;
		// 
		// _labelPanel
		// 
		_labelPanel.AutoSize = true;
		_labelPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		_labelPanel.Controls.Add(_textLabel);
		_labelPanel.Dock = DockStyle.Fill;
		_labelPanel.Location = new Point(58, 3);
		_labelPanel.Name = "_labelPanel";
		_labelPanel.Size = new Size(76, 53);
		_labelPanel.TabIndex = 100001;
		// 
		// _textLabel
		// 
		_textLabel.AutoSize = true;
		_textLabel.Location = new Point(3, 0);
		_textLabel.Name = "_textLabel";
		_textLabel.Padding = new Padding(20, 25, 15, 15);
		_textLabel.Size = new Size(70, 53);
		_textLabel.TabIndex = 100000;
		_textLabel.Text = "label1";
		// 
		// TalmeVioMessageBox
		// 
		AutoScaleDimensions = new SizeF(6F, 13F);
		AutoScaleMode = AutoScaleMode.Font;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		BackColor = SystemColors.Control;
		ClientSize = new Size(219, 75);
		Controls.Add(topHalfContainer);
		Controls.Add(buttonLayoutPanel);
		FormBorderStyle = FormBorderStyle.FixedToolWindow;
		HideHelpButton = true;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "TalmeVioMessageBox";
		ShowInTaskbar = true;
		Text = "";
		Controls.SetChildIndex(buttonLayoutPanel, 0);
		Controls.SetChildIndex(topHalfContainer, 0);
		buttonLayoutPanel.ResumeLayout(false);
		topHalfContainer.ResumeLayout(false);
		topHalfContainer.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(_iconBox)).EndInit();
		_labelPanel.ResumeLayout(false);
		_labelPanel.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

	/// <summary>
	/// Stays null unless something assigns it; Dispose checks for null before using it.
	/// </summary>
	System.ComponentModel.IContainer? components = null;
}
