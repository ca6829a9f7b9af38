/*
 * Edits a SessionSet's caption, MDX expression, visible and dynamic flags and display folder, and
 * each control's change handler writes its value straight back to the set. A _settingUp flag mutes
 * those handlers while UpdateControls or ClearControls fill the controls from code. The display
 * folder box is enabled only when the provider reports DISPLAY_FOLDER_SUPPORT, which is checked
 * with the base control's engine and connection.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.MemberTreeView;

namespace TalmeVio.Excel.UserInterface.SessionCalculations
{
    public partial class EditSessionSetControl : EditSessionMdxControl
    {
        /// <summary>
        /// True while code, not the user, is changing control values.
        /// </summary>
        private bool _settingUp;
        private SessionSet _sessionSet;

        public EditSessionSetControl()
        {
            InitializeComponent();
            _displayFolderComboBox.CloseOnFirstClick = true;
            _expressionTextbox.Font = Fonts.FixedWidthFont;
        }

        public override void SetOlapContext(DataEngine dataEngine, Connection connection)
        {
            base.SetOlapContext(dataEngine, connection);
            UpdateControls();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public SessionSet SessionSet
        {
            get => _sessionSet;
            set
            {
                _sessionSet = value;
                UpdateControls();
            }
        }

        public event EventHandler NameChanged;

        protected virtual void OnNameChanged()
        {
            NameChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With a null set, the controls reset to defaults and the control is disabled. Otherwise
        /// every field, the display folder included, is loaded inside _settingUp so none of the
        /// handlers write back.
        /// </summary>
        private void UpdateControls()
        {
            if (SessionSet == null)
            {
                ClearControls();
                Enabled = false;
            }
            else
            {
                _settingUp = true;
                _nameTextbox.Text = SessionSet.Caption;
                _expressionTextbox.Text = SessionSet.Expression;
                _visibleCheckbox.Checked = SessionSet.Visible;
                _dynamicCheckbox.Checked = SessionSet.Dynamic;
                UpdateDisplayFolderControls();
                Enabled = true;
                _settingUp = false;
            }
        }

        private void UpdateDisplayFolderControls()
        {
            // Needs both a set and provider support for display folders. In that case the folder
            // tree gets the current context before the stored folder text is shown.
            if (SessionSet != null && _dataEngine.GetProviderSupportsProp(_connection, "DISPLAY_FOLDER_SUPPORT"))
            {
                _displayFolderComboBox.SetOlapContext(_dataEngine, _connection);
                _displayFolderComboBox.Text = SessionSet.DisplayFolder;
                // The label and the combo are enabled or disabled together.
                _displayFolderLabel.Enabled = _displayFolderComboBox.Enabled = true;
            }
            else
            {
                _displayFolderComboBox.Clear();
                _displayFolderLabel.Enabled = _displayFolderComboBox.Enabled = false;
            }
        }

        /// <summary>
        /// Resets to an empty name and expression, visible on and dynamic off. The display folder
        /// box is not touched here.
        /// </summary>
        private void ClearControls()
        {
            _settingUp = true;
            _nameTextbox.Clear();
            _expressionTextbox.Clear();
            _visibleCheckbox.Checked = true;
            _dynamicCheckbox.Checked = false;
            _settingUp = false;
        }

        private bool ListenToUserEvents => !_settingUp && SessionSet != null;

        private void _nameTextbox_TextChanged(object sender, EventArgs e)
        {
            if (!ListenToUserEvents)
                return;

            // Only the caption change raises an event; the other handlers update the set silently.
            SessionSet.Caption = _nameTextbox.Text;
            OnNameChanged();
        }

        private void _expressionTextbox_TextChanged(object sender, EventArgs e)
        {
            if (!ListenToUserEvents)
                return;

            SessionSet.Expression = _expressionTextbox.Text;
        }

        private void _visibleCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            if (!ListenToUserEvents)
                return;

            SessionSet.Visible = _visibleCheckbox.Checked;
        }

        private void _dynamicCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            if (!ListenToUserEvents)
                return;

            SessionSet.Dynamic = _dynamicCheckbox.Checked;
        }

        private void _displayFolderComboBox_SelectionChanged(object sender, EventArgs e)
        {
            if (!ListenToUserEvents)
                return;

            // A folder picked in the tree is stored by its UniqueName, while typed text is stored
            // as is. Whichever of the two handlers runs last sets DisplayFolder.
            SessionSet.DisplayFolder = _displayFolderComboBox.UniqueName;
        }

        private void _displayFolderComboBox_TextChanged(object sender, EventArgs e)
        {
            if (!ListenToUserEvents)
                return;

            SessionSet.DisplayFolder = _displayFolderComboBox.Text;
        }

        private void _showCaptionsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowMdxWithCaptions(_expressionTextbox.Text);
        }

        public override void AddMdx(string mdx)
        {
            // Appending raises TextChanged, which copies the whole expression into the set when
            // one is attached.
            _expressionTextbox.Text += mdx;
        }
    }
}
