/*
 * Binds the fields of a single SessionMember to a form of text boxes, combo boxes and check boxes
 * so the user can edit a session member's caption, parent, MDX expression and display properties.
 * SetOlapContext must come first: it supplies the engine, connection and workbook set and leaves
 * the control disabled until SessionMember is assigned. Assigning SessionMember runs
 * UpdateControls, which loads every field into the controls while _settingUp is true. Each change
 * handler checks ListenToUserEvents, so only user edits are written back to the member; loading
 * the controls does not write anything back. The measures hierarchy name is read from the cube
 * once per context and cached, and it decides which controls are enabled.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using System.ComponentModel;
using TalmeVio.Controller;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.SessionCalculations;

/// <summary>
/// Editor panel for one session member; the MDX text box and caption preview link build on
/// EditSessionMdxControl.
/// </summary>
public class EditSessionMemberControl : EditSessionMdxControl
{
    public EditSessionMemberControl()
    {
        InitializeComponent();

        _parentHierarchyCombobox.CloseOnFirstClick = true;
        _displayFolderComboBox.CloseOnFirstClick = true;
        _measureGroupComboBox.CloseOnFirstClick = true;

        // The expression is MDX text, so a fixed-width font keeps it aligned.
        _expressionTextbox.Font = Fonts.FixedWidthFont;
    }

    /// <summary>
    /// Call this before assigning SessionMember; while _dataEngine is null, UpdateControls keeps
    /// the control cleared and disabled.
    /// </summary>
    public void SetOlapContext(DataEngine dataEngine, Connection connection,
                               WorkbookSet workbookSet)
    {
        base.SetOlapContext(dataEngine, connection);

        _workbookSet = workbookSet;

        // Dropping the old member first makes ListenToUserEvents false, so any SelectionChanged
        // raised by the combo box changes below cannot write into a member from the previous
        // context.
        _sessionMember = null;

        // Resets the cache so that GetMeasuresHierarchyUniqueName queries the new connection; this
        // must happen before SetHierarchyComboboxToMeasures reads it.
        _measuresHierarchyUniqueName = null;

        _parentHierarchyCombobox.SetOlapContext(dataEngine, connection, workbookSet.UserSettings);
        SetHierarchyComboboxToMeasures();

        UpdateControls();
    }


    /// <summary>
    /// Hidden from the designer so a runtime-only model object is never serialized into the form's
    /// layout code.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SessionMember SessionMember
    {
        get => _sessionMember;
        set
        {
            _sessionMember = value;

            UpdateControls();
        }
    }

    #region Events

    /// <summary>
    /// Raised only when the user edits the name box, not when UpdateControls loads a caption, so
    /// listeners can relabel the member in a list.
    /// </summary>
    public event EventHandler NameChanged;

    protected virtual void OnNameChanged()
    {
        if (NameChanged != null)
        {
            NameChanged(this, EventArgs.Empty);
        }
    }

    #endregion

    /// <summary>
    /// Copies the member into the controls, or clears and disables them when there is no member or
    /// no engine.
    /// </summary>
    private void UpdateControls()
    {
        if (SessionMember == null || _dataEngine == null)
        {
            ClearControls();
            Enabled = false;
        }
        else
        {
            _settingUp = true;

            // Must run before the format string is assigned, so a custom format string already
            // appears among the combo box items.
            CheckFormatStringComboBox();

            _nameTextbox.Text = SessionMember.Caption;
            _parentMemberTextbox.Text = SessionMember.ParentUniqueName;
            _expressionTextbox.Text = SessionMember.Expression;
            _visibleCheckbox.Checked = SessionMember.Visible;
            _formatStringCombobox.Text = SessionMember.FormatString;
            // NumericUpDown throws ArgumentOutOfRangeException if SolveOrder lies outside the
            // control's Minimum..Maximum range.
            _solveOrderTextbox.Value = SessionMember.SolveOrder;
            // Only the exact value "CUBE" ticks the box; the handler writes back "CUBE" or null,
            // so any other stored value becomes null once the box is toggled.
            _scopeIsolationCubeCheckbox.Checked = SessionMember.ScopeIsolation == "CUBE";

            if (string.IsNullOrEmpty(SessionMember.HierarchyUniqueName))
            {
                // This writes to the model itself: a member with no hierarchy is assigned the
                // measures hierarchy at the moment it is shown.
                SessionMember.HierarchyUniqueName = GetMeasuresHierarchyUniqueName();
            }

            _parentHierarchyCombobox.UniqueName = SessionMember.HierarchyUniqueName;
            UpdateMeasureGroupDisplayFolderControls();

            // When the server restricts the referencing hierarchy, the combo box is forced to the
            // measures hierarchy and both parent inputs are locked. The member's own
            // HierarchyUniqueName is left untouched, because _settingUp blocks the write-back.
            if (DatabaseCapabilities.Enabled(_workbookSet.DataEngine, _connection,
                                             DatabaseCapabilities.Capabilities.ReferencingHierarchyRestriction))
            {
                _parentHierarchyCombobox.UniqueName
                    = _workbookSet.DataEngine.GetCubeProp(_connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                _parentHierarchyCombobox.Enabled = _parentMemberTextbox.Enabled = false;
            }
            else
            {
                _parentHierarchyCombobox.Enabled = _parentMemberTextbox.Enabled = true;
            }

            Enabled = true;

            _settingUp = false;
        }
    }

    /// <summary>
    /// Adds the member's format string to the list when it is missing, so "0.000", for example,
    /// becomes selectable. A duplicate is never added.
    /// </summary>
    private void CheckFormatStringComboBox()
    {
        if (!string.IsNullOrEmpty(SessionMember.FormatString))
        {
            if (!_formatStringCombobox.Items.OfType<string>().Contains(SessionMember.FormatString))
            {
                _formatStringCombobox.Items.Add(SessionMember.FormatString);
            }
        }
    }


    /// <summary>
    /// Measure group and display folder apply only to members on the measures hierarchy and only
    /// when the server supports them. Otherwise both boxes are cleared and disabled together with
    /// their labels.
    /// </summary>
    private void UpdateMeasureGroupDisplayFolderControls()
    {
        bool enabled;

        if (SessionMember != null
            && SessionMember.HierarchyUniqueName == GetMeasuresHierarchyUniqueName()
            && DatabaseCapabilities.Enabled(_dataEngine, _connection, DatabaseCapabilities.Capabilities.WithMemberMeasureGroupAndDisplayFolder))
        {
            _measureGroupComboBox.SetOlapContext(_dataEngine, _connection, false, _workbookSet.UserSettings);
            _displayFolderComboBox.SetOlapContext(_dataEngine, _connection);

            _measureGroupComboBox.Text = SessionMember.AssociatedMeasureGroup;
            _displayFolderComboBox.Text = SessionMember.DisplayFolder;

            _measureGroupLabel.Enabled = _measureGroupComboBox.Enabled =
                _displayFolderLabel.Enabled = _displayFolderComboBox.Enabled = enabled = true;
        }
        else
        {
            _measureGroupComboBox.Clear();
            _displayFolderComboBox.Clear();

            _measureGroupLabel.Enabled = _measureGroupComboBox.Enabled =
                _displayFolderLabel.Enabled = _displayFolderComboBox.Enabled = enabled = false;
        }
    }

    /// <summary>
    /// Runs under _settingUp so that resetting each control does not write defaults into a member.
    /// A cleared form shows Visible checked and solve order 0.
    /// </summary>
    private void ClearControls()
    {
        _settingUp = true;

        _nameTextbox.Clear();
        _parentMemberTextbox.Clear();
        _expressionTextbox.Clear();
        _visibleCheckbox.Checked = true;
        _formatStringCombobox.Text = string.Empty;
        _solveOrderTextbox.Value = 0;
        _scopeIsolationCubeCheckbox.Checked = false;
        _displayFolderComboBox.Text = string.Empty;
        _measureGroupComboBox.Text = string.Empty;

        _settingUp = false;
    }

    private void SetHierarchyComboboxToMeasures()
    {
        _parentHierarchyCombobox.UniqueName = GetMeasuresHierarchyUniqueName();
    }

    /// <summary>
    /// A member on the measures hierarchy cannot have a parent member, so the box is emptied and
    /// locked. When ListenToUserEvents is true, clearing the text also sets ParentUniqueName to an
    /// empty string through the TextChanged handler.
    /// </summary>
    private void UpdateParentMemberState()
    {
        bool enabled;
        if (_parentHierarchyCombobox.UniqueName == GetMeasuresHierarchyUniqueName())
        {
            _parentMemberTextbox.Clear();
            _selectParentMemberButton.Enabled = _parentMemberTextbox.Enabled = enabled = false;
        }
        else
        {
            _selectParentMemberButton.Enabled = _parentMemberTextbox.Enabled = enabled = true;
        }
    }

    /// <summary>
    /// Lazily cached; null means not yet loaded, so if the cube property itself returns null it is
    /// queried again on every call.
    /// </summary>
    private string GetMeasuresHierarchyUniqueName()
    {
        if (_measuresHierarchyUniqueName == null)
        {
            _measuresHierarchyUniqueName = _dataEngine.GetCubeProp(_connection,
                                                                   "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
        }
        return _measuresHierarchyUniqueName;
    }

    /// <summary>
    /// Looks up the hierarchy that a dropped member belongs to and selects it in the combo box.
    /// </summary>
    private void MakeParentHierarchyMatchParentMember()
    {
        _parentHierarchyCombobox.UniqueName = _dataEngine.GetMemberProp(_connection,
                                                                        _parentMemberTextbox.Text, "HIERARCHY_UNIQUE_NAME");
    }

    /// <summary>
    /// The gate for every write-back handler: it is false during programmatic loading and whenever
    /// the member, engine or connection is missing.
    /// </summary>
    private bool ListenToUserEvents
    {
        get
        {
            return !_settingUp && SessionMember != null && _dataEngine != null
                   && _connection != null;
        }
    }

    private void _nameTextbox_TextChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.Caption = _nameTextbox.Text;

        OnNameChanged();
    }

    private void _parentHierarchyCombobox_SelectionChanged(object sender, EventArgs e)
    {
        // Runs before the gate so the parent member box is enabled or locked correctly even while
        // UpdateControls is loading the controls.
        UpdateParentMemberState();

        if (!ListenToUserEvents) { return; }

        SessionMember.HierarchyUniqueName = _parentHierarchyCombobox.UniqueName;
        UpdateMeasureGroupDisplayFolderControls();
    }

    private bool _settingUp;
    private WorkbookSet _workbookSet;
    private SessionMember _sessionMember;
    private string _measuresHierarchyUniqueName = null;

    private void _parentMemberTextbox_TextChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.ParentUniqueName = _parentMemberTextbox.Text;
    }

    private void _expressionTextbox_TextChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.Expression = _expressionTextbox.Text;
    }

    private void _visibleCheckbox_CheckedChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.Visible = _visibleCheckbox.Checked;
    }

    private void _formatStringCombobox_TextChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.FormatString = _formatStringCombobox.Text;
    }

    private void _solveOrderTextbox_ValueChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.SolveOrder = (int)_solveOrderTextbox.Value;
    }

    private void _scopeIsolationCubeCheckbox_CheckedChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.ScopeIsolation = _scopeIsolationCubeCheckbox.Checked ? "CUBE" : null;
    }

    private void _measureGroupComboBox_SelectionChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.AssociatedMeasureGroup = _measureGroupComboBox.Text;
    }

    /// <summary>
    /// Both this handler and the TextChanged handler below write DisplayFolder, one from UniqueName
    /// and one from Text. Whichever event fires last decides the stored value.
    /// </summary>
    private void _displayFolderComboBox_SelectionChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.DisplayFolder = _displayFolderComboBox.UniqueName;
    }

    private void _displayFolderComboBox_TextChanged(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        SessionMember.DisplayFolder = _displayFolderComboBox.Text;
    }

    /// <summary>
    /// Checks that a parent hierarchy is chosen and valid, then opens a member picker on it.
    /// Setting the text box passes the result to ParentUniqueName through its TextChanged handler.
    /// </summary>
    private void SelectParentMember(object sender, EventArgs e)
    {
        if (!ListenToUserEvents) { return; }

        if (string.IsNullOrEmpty(_parentHierarchyCombobox.UniqueName))
        {
            MessageBox.Show(TextResources.GetString("sessCalcMustChooseParentHierarchy"),
                            TextResources.GetString("TalmeVio"),
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }

        if (!_parentHierarchyCombobox.IsValid)
        {
            MessageBox.Show(string.Format(TextResources.GetString("sessCalcParentHierarchyInvalidFormat"),
                                          _parentHierarchyCombobox.Text),
                            TextResources.GetString("TalmeVio"),
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }

        try
        {
            using (var dialog = new SelectMemberDialog(_dataEngine, _connection, _workbookSet,
                                                       _parentHierarchyCombobox.UniqueName))
            {
                string memberUniqueName;
                DialogResult result = dialog.ShowDialog(ParentForm, out memberUniqueName);

                // A cancelled dialog leaves the current parent unchanged.
                if (result != DialogResult.OK) { return; }

                _parentMemberTextbox.Text = memberUniqueName;
            }
        }
        catch (MetadataException)
        {
            MessageBox.Show(string.Format(TextResources.GetString("sessCalcParentHierarchyInvalidFormat"),
                                          _parentHierarchyCombobox.Text),
                            TextResources.GetString("TalmeVio"),
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }

    private void _showAdvancedMemberControlsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // Toggles the advanced panel, which starts hidden, and swaps the link text to offer the
        // opposite view.
        _advancedControlsPanel.Visible = !_advancedControlsPanel.Visible;

        _showAdvancedMemberControlsLink.Text = _advancedControlsPanel.Visible ? TextResources.GetString("Show basic controls") : TextResources.GetString("Show advanced controls");
    }

    private void _parentMemberTextbox_DragEnter(object sender, DragEventArgs e)
    {
        // Accepts only OLAP tree nodes, and only when the source allows a copy; otherwise Effect
        // stays None and the drop is refused.
        if (e.Data.GetDataPresent(typeof(OlapTreeNode)) && ((e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy))
        {
            e.Effect = DragDropEffects.Copy;
        }
    }

    private void _parentMemberTextbox_DragDrop(object sender, DragEventArgs e)
    {
        var data = e.Data.GetData(typeof(OlapTreeNode)) as OlapTreeNode;
        if (data == null) { return; }
        // Hierarchies, levels and other node types are ignored; only a member can become a parent.
        if (data.Type != OlapObjectType.Member) { return; }

        _parentMemberTextbox.Text = data.UniqueName;
        MakeParentHierarchyMatchParentMember();
    }

    private void _showCaptionsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        ShowMdxWithCaptions(_expressionTextbox.Text);
    }

    /// <summary>
    /// Appends the MDX at the end of the expression rather than at the caret. TextChanged then
    /// stores the result in Expression.
    /// </summary>
    public override void AddMdx(string mdx)
    {
        _expressionTextbox.Text += mdx;
    }

    #region Component Designer generated code

    private System.Windows.Forms.Panel _advancedControlsPanel;
    private MDXTextBox _expressionTextbox;
    private System.Windows.Forms.CheckBox _visibleCheckbox;
    private System.Windows.Forms.TextBox _parentMemberTextbox;
    private System.Windows.Forms.TextBox _nameTextbox;
    private System.Windows.Forms.LinkLabel _showAdvancedMemberControlsLink;
    private System.Windows.Forms.NumericUpDown _solveOrderTextbox;
    private System.Windows.Forms.ComboBox _formatStringCombobox;
    private System.Windows.Forms.Button _selectParentMemberButton;
    private HierarchyTreeViewComboBoxWithMeasureGroup _parentHierarchyCombobox;
    private System.Windows.Forms.LinkLabel _showCaptionsLink;
    private MeasureGroupTreeViewComboBox _measureGroupComboBox;
    private System.Windows.Forms.Label _displayFolderLabel;
    private System.Windows.Forms.Label _measureGroupLabel;
    private MeasureDisplayFolderTreeViewComboBox _displayFolderComboBox;
    private System.Windows.Forms.CheckBox _scopeIsolationCubeCheckbox;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Panel panel2;
    private System.Windows.Forms.Panel panel3;

    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// The components container is disposed only on an explicit Dispose, not from a finalizer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the child controls, docks them into the layout and connects each control's events to
    /// the handlers above. The advanced panel starts hidden.
    /// </summary>
    private void InitializeComponent()
    {
        this._selectParentMemberButton = new System.Windows.Forms.Button();
        this._showAdvancedMemberControlsLink = new System.Windows.Forms.LinkLabel();
        this._advancedControlsPanel = new System.Windows.Forms.Panel();
        this._scopeIsolationCubeCheckbox = new System.Windows.Forms.CheckBox();
        this._displayFolderComboBox = new MeasureDisplayFolderTreeViewComboBox();
        this._measureGroupComboBox = new MeasureGroupTreeViewComboBox();
        this._displayFolderLabel = new System.Windows.Forms.Label();
        this._measureGroupLabel = new System.Windows.Forms.Label();
        this._formatStringCombobox = new System.Windows.Forms.ComboBox();
        this._solveOrderTextbox = new System.Windows.Forms.NumericUpDown();
        this._visibleCheckbox = new System.Windows.Forms.CheckBox();
        this._parentMemberTextbox = new System.Windows.Forms.TextBox();
        this._nameTextbox = new System.Windows.Forms.TextBox();
        this._showCaptionsLink = new System.Windows.Forms.LinkLabel();
        this._parentHierarchyCombobox = new HierarchyTreeViewComboBoxWithMeasureGroup();
        this._expressionTextbox = new MDXTextBox();
        this.panel1 = new System.Windows.Forms.Panel();
        this.panel2 = new System.Windows.Forms.Panel();
        this.panel3 = new System.Windows.Forms.Panel();
        System.Windows.Forms.Label _solveOrderLabel = new System.Windows.Forms.Label();
        System.Windows.Forms.Label _formatStringLabel = new System.Windows.Forms.Label();
        System.Windows.Forms.Label _expressionLabel = new System.Windows.Forms.Label();
        System.Windows.Forms.Label _parentMemberLabel = new System.Windows.Forms.Label();
        System.Windows.Forms.Label _parentHierarchyLabel = new System.Windows.Forms.Label();
        System.Windows.Forms.Label _nameLabel = new System.Windows.Forms.Label();
        this._advancedControlsPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._solveOrderTextbox)).BeginInit();
        this.panel1.SuspendLayout();
        this.panel2.SuspendLayout();
        this.panel3.SuspendLayout();
        this.SuspendLayout();
        // 
        // _solveOrderLabel
        // 
        _solveOrderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        _solveOrderLabel.AutoSize = true;
        _solveOrderLabel.Location = new System.Drawing.Point(201, 0);
        _solveOrderLabel.Name = "_solveOrderLabel";
        _solveOrderLabel.Size = new System.Drawing.Size(102, 13);
        _solveOrderLabel.TabIndex = 2;
        _solveOrderLabel.Text = "sessCalcSolveOrder";
        // 
        // _formatStringLabel
        // 
        _formatStringLabel.AutoSize = true;
        _formatStringLabel.Location = new System.Drawing.Point(-3, 0);
        _formatStringLabel.Name = "_formatStringLabel";
        _formatStringLabel.Size = new System.Drawing.Size(108, 13);
        _formatStringLabel.TabIndex = 0;
        _formatStringLabel.Text = "sessCalcFormatString";
        // 
        // _expressionLabel
        // 
        _expressionLabel.AutoSize = true;
        _expressionLabel.Dock = System.Windows.Forms.DockStyle.Left;
        _expressionLabel.Location = new System.Drawing.Point(0, 0);
        _expressionLabel.Name = "_expressionLabel";
        _expressionLabel.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _expressionLabel.Size = new System.Drawing.Size(100, 19);
        _expressionLabel.TabIndex = 8;
        _expressionLabel.Text = "sessCalcExpression";
        // 
        // _parentMemberLabel
        // 
        _parentMemberLabel.AutoSize = true;
        _parentMemberLabel.Dock = System.Windows.Forms.DockStyle.Top;
        _parentMemberLabel.Location = new System.Drawing.Point(0, 79);
        _parentMemberLabel.Name = "_parentMemberLabel";
        _parentMemberLabel.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _parentMemberLabel.Size = new System.Drawing.Size(118, 19);
        _parentMemberLabel.TabIndex = 4;
        _parentMemberLabel.Text = "sessCalcParentMember";
        // 
        // _parentHierarchyLabel
        // 
        _parentHierarchyLabel.AutoSize = true;
        _parentHierarchyLabel.Dock = System.Windows.Forms.DockStyle.Top;
        _parentHierarchyLabel.Location = new System.Drawing.Point(0, 39);
        _parentHierarchyLabel.Name = "_parentHierarchyLabel";
        _parentHierarchyLabel.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _parentHierarchyLabel.Size = new System.Drawing.Size(125, 19);
        _parentHierarchyLabel.TabIndex = 2;
        _parentHierarchyLabel.Text = "sessCalcParentHierarchy";
        // 
        // _nameLabel
        // 
        _nameLabel.AutoSize = true;
        _nameLabel.Dock = System.Windows.Forms.DockStyle.Top;
        _nameLabel.Location = new System.Drawing.Point(0, 0);
        _nameLabel.Name = "_nameLabel";
        _nameLabel.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _nameLabel.Size = new System.Drawing.Size(77, 19);
        _nameLabel.TabIndex = 0;
        _nameLabel.Text = "sessCalcName";
        // 
        // _selectParentMemberButton
        // 
        this._selectParentMemberButton.Dock = System.Windows.Forms.DockStyle.Right;
        this._selectParentMemberButton.Image = TalmeVio.Excel.UserInterface.Properties.Resources.Dots;
        this._selectParentMemberButton.Location = new System.Drawing.Point(561, 0);
        this._selectParentMemberButton.Name = "_selectParentMemberButton";
        this._selectParentMemberButton.Size = new System.Drawing.Size(20, 22);
        this._selectParentMemberButton.TabIndex = 6;
        this._selectParentMemberButton.UseVisualStyleBackColor = true;
        this._selectParentMemberButton.Click += new System.EventHandler(this.SelectParentMember);
        // 
        // _showAdvancedMemberControlsLink
        // 
        this._showAdvancedMemberControlsLink.AutoSize = true;
        this._showAdvancedMemberControlsLink.Dock = System.Windows.Forms.DockStyle.Left;
        this._showAdvancedMemberControlsLink.Location = new System.Drawing.Point(0, 3);
        this._showAdvancedMemberControlsLink.Name = "_showAdvancedMemberControlsLink";
        this._showAdvancedMemberControlsLink.Size = new System.Drawing.Size(125, 13);
        this._showAdvancedMemberControlsLink.TabIndex = 10;
        this._showAdvancedMemberControlsLink.TabStop = true;
        this._showAdvancedMemberControlsLink.Text = "Show advanced controls";
        this._showAdvancedMemberControlsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._showAdvancedMemberControlsLink_LinkClicked);
        // 
        // _advancedControlsPanel
        // 
        this._advancedControlsPanel.Controls.Add(this._scopeIsolationCubeCheckbox);
        this._advancedControlsPanel.Controls.Add(this._displayFolderComboBox);
        this._advancedControlsPanel.Controls.Add(this._measureGroupComboBox);
        this._advancedControlsPanel.Controls.Add(this._displayFolderLabel);
        this._advancedControlsPanel.Controls.Add(this._measureGroupLabel);
        this._advancedControlsPanel.Controls.Add(this._formatStringCombobox);
        this._advancedControlsPanel.Controls.Add(this._solveOrderTextbox);
        this._advancedControlsPanel.Controls.Add(_solveOrderLabel);
        this._advancedControlsPanel.Controls.Add(_formatStringLabel);
        this._advancedControlsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
        this._advancedControlsPanel.Location = new System.Drawing.Point(0, 356);
        this._advancedControlsPanel.Name = "_advancedControlsPanel";
        this._advancedControlsPanel.Size = new System.Drawing.Size(581, 89);
        this._advancedControlsPanel.TabIndex = 20;
        this._advancedControlsPanel.Visible = false;
        // 
        // _scopeIsolationCubeCheckbox
        // 
        this._scopeIsolationCubeCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this._scopeIsolationCubeCheckbox.AutoSize = true;
        this._scopeIsolationCubeCheckbox.Location = new System.Drawing.Point(411, 18);
        this._scopeIsolationCubeCheckbox.Name = "_scopeIsolationCubeCheckbox";
        this._scopeIsolationCubeCheckbox.Size = new System.Drawing.Size(119, 17);
        this._scopeIsolationCubeCheckbox.TabIndex = 7;
        this._scopeIsolationCubeCheckbox.Text = "scopeIsolationCube";
        this._scopeIsolationCubeCheckbox.UseVisualStyleBackColor = true;
        this._scopeIsolationCubeCheckbox.CheckedChanged += new System.EventHandler(this._scopeIsolationCubeCheckbox_CheckedChanged);
        // 
        // _displayFolderComboBox
        // 
        this._displayFolderComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this._displayFolderComboBox.DropDownHeight = 160;
        this._displayFolderComboBox.FormattingEnabled = true;
        this._displayFolderComboBox.IntegralHeight = false;
        this._displayFolderComboBox.Location = new System.Drawing.Point(401, 60);
        this._displayFolderComboBox.Name = "_displayFolderComboBox";
        this._displayFolderComboBox.Size = new System.Drawing.Size(160, 21);
        this._displayFolderComboBox.TabIndex = 6;
        this._displayFolderComboBox.SelectionChanged += new System.EventHandler(this._displayFolderComboBox_SelectionChanged);
        this._displayFolderComboBox.TextChanged += new System.EventHandler(this._displayFolderComboBox_TextChanged);
        // 
        // _measureGroupComboBox
        // 
        this._measureGroupComboBox.AllowTyping = false;
        this._measureGroupComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this._measureGroupComboBox.DropDownHeight = 160;
        this._measureGroupComboBox.FormattingEnabled = true;
        this._measureGroupComboBox.IntegralHeight = false;
        this._measureGroupComboBox.Location = new System.Drawing.Point(0, 60);
        this._measureGroupComboBox.Name = "_measureGroupComboBox";
        this._measureGroupComboBox.ShowAllNode = false;
        this._measureGroupComboBox.Size = new System.Drawing.Size(395, 21);
        this._measureGroupComboBox.TabIndex = 5;
        this._measureGroupComboBox.SelectionChanged += new System.EventHandler(this._measureGroupComboBox_SelectionChanged);
        // 
        // _displayFolderLabel
        // 
        this._displayFolderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this._displayFolderLabel.AutoSize = true;
        this._displayFolderLabel.Location = new System.Drawing.Point(398, 44);
        this._displayFolderLabel.Name = "_displayFolderLabel";
        this._displayFolderLabel.Size = new System.Drawing.Size(112, 13);
        this._displayFolderLabel.TabIndex = 4;
        this._displayFolderLabel.Text = "sessCalcDisplayFolder";
        // 
        // _measureGroupLabel
        // 
        this._measureGroupLabel.AutoSize = true;
        this._measureGroupLabel.Location = new System.Drawing.Point(-3, 44);
        this._measureGroupLabel.Name = "_measureGroupLabel";
        this._measureGroupLabel.Size = new System.Drawing.Size(119, 13);
        this._measureGroupLabel.TabIndex = 4;
        this._measureGroupLabel.Text = "sessCalcMeasureGroup";
        // 
        // _formatStringCombobox
        // 
        this._formatStringCombobox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this._formatStringCombobox.FormattingEnabled = true;
        this._formatStringCombobox.Items.AddRange(new object[] {
            "",
            "0",
            "0.00",
            "#,##0",
            "#,##0.00",
            "#,##0;[Red]-#,##0",
            "0%",
            "0.00%"});
        this._formatStringCombobox.Location = new System.Drawing.Point(0, 16);
        this._formatStringCombobox.Name = "_formatStringCombobox";
        this._formatStringCombobox.Size = new System.Drawing.Size(195, 21);
        this._formatStringCombobox.TabIndex = 1;
        this._formatStringCombobox.TextChanged += new System.EventHandler(this._formatStringCombobox_TextChanged);
        // 
        // _solveOrderTextbox
        // 
        this._solveOrderTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this._solveOrderTextbox.Location = new System.Drawing.Point(201, 16);
        this._solveOrderTextbox.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
        this._solveOrderTextbox.Minimum = new decimal(new int[] {
            8181,
            0,
            0,
            -2147483648});
        this._solveOrderTextbox.Name = "_solveOrderTextbox";
        this._solveOrderTextbox.Size = new System.Drawing.Size(194, 20);
        this._solveOrderTextbox.TabIndex = 3;
        this._solveOrderTextbox.ValueChanged += new System.EventHandler(this._solveOrderTextbox_ValueChanged);
        // 
        // _visibleCheckbox
        // 
        this._visibleCheckbox.AutoSize = true;
        this._visibleCheckbox.Dock = System.Windows.Forms.DockStyle.Right;
        this._visibleCheckbox.Location = new System.Drawing.Point(483, 0);
        this._visibleCheckbox.Name = "_visibleCheckbox";
        this._visibleCheckbox.Size = new System.Drawing.Size(98, 20);
        this._visibleCheckbox.TabIndex = 7;
        this._visibleCheckbox.Text = "sessCalcVisible";
        this._visibleCheckbox.UseVisualStyleBackColor = true;
        this._visibleCheckbox.CheckedChanged += new System.EventHandler(this._visibleCheckbox_CheckedChanged);
        // 
        // _parentMemberTextbox
        // 
        this._parentMemberTextbox.AllowDrop = true;
        this._parentMemberTextbox.Dock = System.Windows.Forms.DockStyle.Fill;
        this._parentMemberTextbox.Location = new System.Drawing.Point(0, 0);
        this._parentMemberTextbox.Name = "_parentMemberTextbox";
        this._parentMemberTextbox.Size = new System.Drawing.Size(561, 20);
        this._parentMemberTextbox.TabIndex = 5;
        this._parentMemberTextbox.TextChanged += new System.EventHandler(this._parentMemberTextbox_TextChanged);
        this._parentMemberTextbox.DragDrop += new System.Windows.Forms.DragEventHandler(this._parentMemberTextbox_DragDrop);
        this._parentMemberTextbox.DragEnter += new System.Windows.Forms.DragEventHandler(this._parentMemberTextbox_DragEnter);
        // 
        // _nameTextbox
        // 
        this._nameTextbox.Dock = System.Windows.Forms.DockStyle.Top;
        this._nameTextbox.Location = new System.Drawing.Point(0, 19);
        this._nameTextbox.Name = "_nameTextbox";
        this._nameTextbox.Size = new System.Drawing.Size(581, 20);
        this._nameTextbox.TabIndex = 1;
        this._nameTextbox.TextChanged += new System.EventHandler(this._nameTextbox_TextChanged);
        // 
        // _showCaptionsLink
        // 
        this._showCaptionsLink.AutoSize = true;
        this._showCaptionsLink.Dock = System.Windows.Forms.DockStyle.Right;
        this._showCaptionsLink.Location = new System.Drawing.Point(464, 3);
        this._showCaptionsLink.Name = "_showCaptionsLink";
        this._showCaptionsLink.Size = new System.Drawing.Size(117, 13);
        this._showCaptionsLink.TabIndex = 21;
        this._showCaptionsLink.TabStop = true;
        this._showCaptionsLink.Text = "sessCalcShowCaptions";
        this._showCaptionsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._showCaptionsLink_LinkClicked);
        // 
        // _parentHierarchyCombobox
        // 
        this._parentHierarchyCombobox.AllowDrop = true;
        this._parentHierarchyCombobox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
        this._parentHierarchyCombobox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
        this._parentHierarchyCombobox.Dock = System.Windows.Forms.DockStyle.Top;
        this._parentHierarchyCombobox.DropDownHeight = 159;
        this._parentHierarchyCombobox.FormattingEnabled = true;
        this._parentHierarchyCombobox.IntegralHeight = false;
        this._parentHierarchyCombobox.Location = new System.Drawing.Point(0, 58);
        this._parentHierarchyCombobox.Name = "_parentHierarchyCombobox";
        this._parentHierarchyCombobox.Size = new System.Drawing.Size(581, 21);
        this._parentHierarchyCombobox.TabIndex = 3;
        this._parentHierarchyCombobox.SelectionChanged += new System.EventHandler(this._parentHierarchyCombobox_SelectionChanged);
        // 
        // _expressionTextbox
        // 
        this._expressionTextbox.AcceptsTab = true;
        this._expressionTextbox.AllowDrop = true;
        this._expressionTextbox.Dock = System.Windows.Forms.DockStyle.Fill;
        this._expressionTextbox.Location = new System.Drawing.Point(0, 140);
        this._expressionTextbox.Name = "_expressionTextbox";
        this._expressionTextbox.Size = new System.Drawing.Size(581, 195);
        this._expressionTextbox.TabIndex = 9;
        this._expressionTextbox.Text = "";
        this._expressionTextbox.TextChanged += new System.EventHandler(this._expressionTextbox_TextChanged);
        // 
        // panel1
        // 
        this.panel1.Controls.Add(this._showAdvancedMemberControlsLink);
        this.panel1.Controls.Add(this._showCaptionsLink);
        this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.panel1.Location = new System.Drawing.Point(0, 335);
        this.panel1.Name = "panel1";
        this.panel1.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
        this.panel1.Size = new System.Drawing.Size(581, 21);
        this.panel1.TabIndex = 22;
        // 
        // panel2
        // 
        this.panel2.Controls.Add(this._parentMemberTextbox);
        this.panel2.Controls.Add(this._selectParentMemberButton);
        this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
        this.panel2.Location = new System.Drawing.Point(0, 98);
        this.panel2.Name = "panel2";
        this.panel2.Size = new System.Drawing.Size(581, 22);
        this.panel2.TabIndex = 23;
        // 
        // panel3
        // 
        this.panel3.Controls.Add(_expressionLabel);
        this.panel3.Controls.Add(this._visibleCheckbox);
        this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
        this.panel3.Location = new System.Drawing.Point(0, 120);
        this.panel3.Name = "panel3";
        this.panel3.Size = new System.Drawing.Size(581, 20);
        this.panel3.TabIndex = 24;
        // 
        // EditSessionMemberControl
        // 
        this.Controls.Add(this._expressionTextbox);
        this.Controls.Add(this.panel3);
        this.Controls.Add(this.panel2);
        this.Controls.Add(_parentMemberLabel);
        this.Controls.Add(this.panel1);
        this.Controls.Add(this._parentHierarchyCombobox);
        this.Controls.Add(this._advancedControlsPanel);
        this.Controls.Add(_parentHierarchyLabel);
        this.Controls.Add(this._nameTextbox);
        this.Controls.Add(_nameLabel);
        this.Name = "EditSessionMemberControl";
        this.Size = new System.Drawing.Size(581, 445);
        this._advancedControlsPanel.ResumeLayout(false);
        this._advancedControlsPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this._solveOrderTextbox)).EndInit();
        this.panel1.ResumeLayout(false);
        this.panel1.PerformLayout();
        this.panel2.ResumeLayout(false);
        this.panel2.PerformLayout();
        this.panel3.ResumeLayout(false);
        this.panel3.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
