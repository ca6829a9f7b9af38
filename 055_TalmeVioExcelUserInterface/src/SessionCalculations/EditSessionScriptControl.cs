/*
 * Edits the MDX expression of a SessionScript in a text box, writing each user edit straight back
 * to the script and raising ExpressionChanged. A _settingUp flag suppresses that write-back while
 * the control itself fills or clears the box.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Controls;

namespace TalmeVio.Excel.UserInterface.SessionCalculations
{
    public partial class EditSessionScriptControl : EditSessionMdxControl
    {
        private bool _settingUp;
        private SessionScript _sessionScript;

        public EditSessionScriptControl()
        {
            InitializeComponent();
            _expressionTextbox.Font = Fonts.FixedWidthFont;
        }

        public override void SetOlapContext(DataEngine dataEngine, Connection connection)
        {
            base.SetOlapContext(dataEngine, connection);
            // Refreshes the controls once the base call has taken the new context.
            UpdateControls();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public SessionScript SessionScript
        {
            get => _sessionScript;
            set
            {
                _sessionScript = value;
                UpdateControls();
            }
        }

        public event EventHandler ExpressionChanged;

        protected virtual void OnExpressionChanged()
        {
            ExpressionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With no script, the box is emptied and the whole control is disabled. Otherwise the
        /// script's expression is loaded under _settingUp, so the resulting TextChanged is ignored.
        /// </summary>
        private void UpdateControls()
        {
            if (SessionScript == null)
            {
                ClearControls();
                Enabled = false;
            }
            else
            {
                _settingUp = true;
                _expressionTextbox.Text = SessionScript.Expression;
                Enabled = true;
                _settingUp = false;
            }
        }

        private void ClearControls()
        {
            _settingUp = true;
            _expressionTextbox.Clear();
            _settingUp = false;
        }

        /// <summary>
        /// True only for edits made by the user while a script is attached.
        /// </summary>
        private bool ListenToUserEvents => !_settingUp && SessionScript != null;

        private void _expressionTextbox_TextChanged(object sender, EventArgs e)
        {
            if (!ListenToUserEvents)
                return;

            SessionScript.Expression = _expressionTextbox.Text;
            OnExpressionChanged();
        }

        private void _showCaptionsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowMdxWithCaptions(_expressionTextbox.Text);
        }

        public override void AddMdx(string mdx)
        {
            // Appending changes Text, so TextChanged writes the new expression to the script and
            // raises ExpressionChanged, as long as a script is attached.
            _expressionTextbox.Text += mdx;
        }
    }
}
