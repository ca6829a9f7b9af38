/*
 * Shows a prompt above a column of large buttons, one per option, and closes as soon as one is
 * clicked, recording the chosen text and index. The constructor turns the title, prompt and option
 * resource names into text, adds a button to the flow panel for each non-blank option, and sizes
 * the window to the prompt plus one button height per button. A blank option gets no button but
 * keeps its slot, so indexes still match the order of the resource names passed in. If the window
 * closes without an option being clicked, SelectedOption stays null and SelectedIndex stays -1.
 */
namespace TalmeVio.Excel.UserInterface.Forms
{
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using TalmeVio.Excel.UserInterface.Forms;
    using TalmeVio.Resources;

    /// <summary>
    /// Multiple Choice Dialog Class
    /// </summary>
    public class MultipleChoiceDialog : BaseForm
    {
        private const int CONTROL_MARGIN = 12;

        private const int BUTTON_HEIGHT = 55;

        private readonly Font _buttonFont;

        private readonly System.Collections.Generic.List<string> _options;

        /// <summary>
        /// Counts only the buttons actually created, so blank options add no height.
        /// </summary>
        private int _buttonCount;

        /// <inheritdoc/>
        protected override bool PersistFormState => false;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultipleChoiceDialog"/> class.
        /// </summary>
        /// <param name="titleResource">Title resource for the window (dialog box)</param>
        /// <param name="promptResource">Display text resource to present above the list of options to the user</param>
        /// <param name="defaultOption">Index of the default option the the user is offered</param>
        /// <param name="cancelOption">Index of the option that the user can revert to</param>
        /// <param name="optionResourceNames">List of resources that form the list of options from which the user can select</param>
        public MultipleChoiceDialog(string titleResource, string promptResource, int defaultOption, int cancelOption, params string[] optionResourceNames)
        {
            this.InitializeComponent();

            this.HideHelpButton = true;

            // Keeps the order of optionResourceNames, so list positions match the caller's
            // indexes.
            this._options = new System.Collections.Generic.List<string>(optionResourceNames.Select(res => TextResources.GetString(res)));

            this.Text = TextResources.GetString(titleResource);

            this._promptLabel.Text = TextResources.GetString(promptResource);

            // Uses 1.3 times the system dialog font size and is disposed along with the form.
            this._buttonFont = new Font(SystemFonts.DialogFont.FontFamily, SystemFonts.DialogFont.Size * 1.3F);

            this.CreateOptionButtons(defaultOption, cancelOption);

            // For example, with 3 buttons and a prompt 13 pixels high, the client height is 36 +
            // 55 × 3 + 13 = 214.
            this.Size = this.SizeFromClientSize(new Size(this.ClientSize.Width, 36 + (MultipleChoiceDialog.BUTTON_HEIGHT * this._buttonCount) + this._promptLabel.Height));
            this.SelectedOption = null;
            this.SelectedIndex = -1;
        }

        /// <summary>
        /// Gets the text of the option that the user has selected
        /// </summary>
        public string SelectedOption { get; private set; }

        /// <summary>
        /// Gets the index of the option that the user has selected
        /// </summary>
        public int SelectedIndex { get; private set; }

        private void CreateOptionButtons(int defaultOption, int cancelOption)
        {
            // Both stay null if their index is out of range or points at a blank option. If both
            // indexes are the same, that one button answers both Enter and Escape.
            this.AcceptButton = null;
            this.CancelButton = null;

            for (int i = 0; i < this._options.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(this._options[i]))
                {
                    continue;
                }

                var button = this.CreateOptionButton(this._options[i]);
                if (i == defaultOption)
                {
                    this.AcceptButton = button;
                }

                if (i == cancelOption)
                {
                    this.CancelButton = button;
                }

                this._buttonCount++;
            }
        }

        private Button CreateOptionButton(string option)
        {
            // Create the button for the option
            var button = new Button()
            {
                Height = MultipleChoiceDialog.BUTTON_HEIGHT,
                Width = this._layoutPanel.Width - (2 * MultipleChoiceDialog.CONTROL_MARGIN),
                Margin = new Padding(MultipleChoiceDialog.CONTROL_MARGIN, 0, MultipleChoiceDialog.CONTROL_MARGIN, 0),
                Padding = new Padding(MultipleChoiceDialog.CONTROL_MARGIN, 0, MultipleChoiceDialog.CONTROL_MARGIN, 0),
                Text = option,
                Font = this._buttonFont,
                TextAlign = ContentAlignment.MiddleLeft,
                UseVisualStyleBackColor = true,
            };

            this._layoutPanel.Controls.Add(button);
            // A flow break after each button puts every option on its own row.
            this._layoutPanel.SetFlowBreak(button, true);

            button.Click += this.optionButton_Click;

            return button;
        }

        private void optionButton_Click(object sender, System.EventArgs e)
        {
            var button = (Button)sender;
            this.SelectedOption = button.Text;
            // IndexOf returns the first match, so when two options share the same text, the lower
            // index is reported.
            this.SelectedIndex = this._options.IndexOf(this.SelectedOption);
            this.Close();
        }

        private void MultipleChoiceDialog_Shown(object sender, System.EventArgs e)
        {
            // Repeats the constructor's size formula once the form is shown, because the
            // auto-sized prompt label may only reach its final height after layout.
            var size = this.SizeFromClientSize(new Size(this.ClientSize.Width, 36 + (MultipleChoiceDialog.BUTTON_HEIGHT * this._buttonCount) + this._promptLabel.Height));
            if (this.Size != size)
            {
                this.Size = size;
            }

            ((Button)this.AcceptButton)?.Focus();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">Whether to dispose or not</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
                this._buttonFont.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._layoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this._promptLabel = new System.Windows.Forms.Label();
            this._layoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 45);
            // 
            // _layoutPanel
            // 
            this._layoutPanel.Controls.Add(this._promptLabel);
            this._layoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._layoutPanel.Location = new System.Drawing.Point(0, 0);
            this._layoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this._layoutPanel.Name = "_layoutPanel";
            this._layoutPanel.Size = new System.Drawing.Size(444, 72);
            this._layoutPanel.TabIndex = 1;
            // 
            // _promptLabel
            // 
            this._promptLabel.AutoSize = true;
            this._layoutPanel.SetFlowBreak(this._promptLabel, true);
            this._promptLabel.Location = new System.Drawing.Point(12, 12);
            this._promptLabel.Margin = new System.Windows.Forms.Padding(CONTROL_MARGIN);
            this._promptLabel.Name = "_promptLabel";
            this._promptLabel.Size = new System.Drawing.Size(35, 13);
            this._promptLabel.TabIndex = 0;
            this._promptLabel.Text = "label1";
            // 
            // MultipleChoiceDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(444, 72);
            this.Controls.Add(this._layoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(450, 2000);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(450, 100);
            this.Name = "MultipleChoiceDialog";
            this.Text = "MultipleChoiceDialog";
            this.Shown += new System.EventHandler(this.MultipleChoiceDialog_Shown);
            this.Controls.SetChildIndex(this._layoutPanel, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this._layoutPanel.ResumeLayout(false);
            this._layoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }
        private System.Windows.Forms.FlowLayoutPanel _layoutPanel;
        private System.Windows.Forms.Label _promptLabel;

        #endregion
    }
}
