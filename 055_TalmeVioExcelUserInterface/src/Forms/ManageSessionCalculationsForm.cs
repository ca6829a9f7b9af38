/*
 * Lets the user edit, per connection, the workbook's session calculations (calculated members,
 * sets, scripts and DAX measures) and applies them on the server when the dialog is accepted. The
 * constructor snapshots every calculation as XML. Choosing a connection then loads that
 * connection's live collection into _connScripts, points the editors and metadata trees at the
 * connection, and rebuilds the grid. Grid rows mirror _connScripts by index, so each add, move or
 * delete changes the collection first and then rebuilds the grid and reselects a row, which
 * decides which editor panel is shown. OK drops the snapshot's calculations on the server and runs
 * the current ones, rerunning the snapshot if that fails; Cancel or a user close puts the snapshot
 * back on the workbook.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Controls.Tabular;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Excel.UserInterface.SessionCalculations;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

using StringComparison = System.StringComparison;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The Session Calculations Dialog
    /// </summary>
    public partial class ManageSessionCalculationsForm : BaseForm
    {
        /// <summary>
        /// The workbook whose SessionCalculations collection is edited in place. Every add, move,
        /// delete or import goes straight into it, which is why a detached snapshot is kept for
        /// cancelling.
        /// </summary>
        private readonly TalmeVio.Excel.Model.Workbook _workbook;
        private readonly TalmeVio.Excel.Model.WorkbookSet _workbookSet;

        /// <summary>
        /// Detached copy of all calculations for all connections, made at construction by
        /// round-tripping the XML, so later edits to the live collection never reach it. It is
        /// written back on cancel, dropped from the server before a run, and rerun if the new
        /// calculations fail.
        /// </summary>
        private TalmeVio.Data.ReportDefinition.SessionCalculationCollectionByConnection? _oldAllScripts;

        /// <summary>
        /// The selected connection's collection, taken from the workbook's own collection rather
        /// than copied, so editing it edits the workbook. It is null when no connection is selected
        /// or the connection cannot hold calculations; the toolbar is then disabled and most
        /// handlers return early. Grid row i always shows item i.
        /// </summary>
        private TalmeVio.Data.ReportDefinition.SessionCalculationCollection? _connScripts;

        /// <summary>
        /// Raised while SetupCalculationsGrid rebuilds rows, so that the SelectionChanged events
        /// fired by clearing and adding rows do not refresh the editors halfway through the
        /// rebuild.
        /// </summary>
        private bool _settingUp = false;
        /// <summary>
        /// The editor panel currently shown, as resolved at the end of UpdateEditControls; member
        /// search inserts its MDX here. It is null when no editor is visible.
        /// </summary>
        private EditSessionMdxControl? _currentEditor;

        /// <inheritdoc />
        protected override string HelpUrl { get; } = "https://help.example/mdx-calculations";

        /// <summary>
        /// Passed to the connections combo box as RequiredCapabilities; how the box uses the list
        /// to decide which connections it offers is up to that control.
        /// </summary>
        private static readonly TalmeVio.Model.DatabaseCapabilities.Capabilities[] PossibleCalcCapabilities = new[]
                                {
                                    TalmeVio.Model.DatabaseCapabilities.Capabilities.SessionCalculations,
                                    TalmeVio.Model.DatabaseCapabilities.Capabilities.WithMembersSessionCalculations,
                                    TalmeVio.Model.DatabaseCapabilities.Capabilities.TalmeVioMultiDimensionalData,
                                    TalmeVio.Model.DatabaseCapabilities.Capabilities.TalmeVioMultiDimensionalQueryDesign,
                                    TalmeVio.Model.DatabaseCapabilities.Capabilities.TalmeVioTabularData,
                                    TalmeVio.Model.DatabaseCapabilities.Capabilities.TalmeVioTabularQueryDesign,
                                    TalmeVio.Model.DatabaseCapabilities.Capabilities.QlikStandardEngine
                                };

        /// <summary>
        /// Creates the dialog for the given workbook
        /// </summary>
        public ManageSessionCalculationsForm(TalmeVio.Excel.Model.WorkbookSet workbookSet, TalmeVio.Excel.Model.Workbook workbook)
        {
            // Both fields are assigned before BackupCalculations, which reads _workbook.
            _workbook = workbook;
            _workbookSet = workbookSet;

            // The snapshot is taken before any control exists and before any connection is loaded,
            // so it reflects the workbook exactly as it was when the dialog opened.
            BackupCalculations();

            InitializeComponent();

            // Runs after InitializeComponent because picMemberSearch and toolTip1 are created
            // there.
            toolTip1.SetToolTip(picMemberSearch, TextResources.GetString("dimAdvancedSearch"));

            // Toolbar icons are scaled to 1.3 times the line height of the form font; for example
            // a 13 px line gives (int)16.9 = 16, so the icons are 16 by 16.
            var height = TextRenderer.MeasureText("8", Font).Height;
            _toolbar.ImageScalingSize = new Size((int)(height * 1.3), (int)(height * 1.3));

            UpdateForm(this);

            // Menu texts
            _mdUnMnuItem.Text = $@"{TextResources.GetString("Copy")} {TextResources.GetString("MemberSelectedOutputTypes.UniqueName")}";
            // The designer texts of the context menu items are placeholders; each is replaced by
            // the localized "Copy" followed by the localized name of what is copied.
            _mdCapMnuItem.Text = $@"{TextResources.GetString("Copy")} {TextResources.GetString("MemberSelectedOutputTypes.Caption")}";
            _mdExprMnuItem.Text = $@"{TextResources.GetString("Copy")} {TextResources.GetString("Expression")}";
            _tabNameMnuItem.Text = $@"{TextResources.GetString("Copy")} {TextResources.GetString("Name")}";
            // The tabular caption and expression items reuse the wording already built for the
            // cube tree menu.
            _tabCapMnuItem.Text = _mdCapMnuItem.Text;
            _tabExprMnuItem.Text = _mdExprMnuItem.Text;

            // Engine and required capabilities are set on the combo box before its connection
            // list. If assigning the list selects an item, SelectedItemChanged runs
            // UpdateConnection, which builds the grid and toolbar.
            _connectionsCombobox.DataEngine = _workbookSet.DataEngine;
            _connectionsCombobox.RequiredCapabilities = PossibleCalcCapabilities;
            _connectionsCombobox.Connections = _workbook.Connections;

            // With no connection selected no change event has loaded a collection, so the toolbar
            // is updated here to disable itself while _connScripts is still null.
            if (_connectionsCombobox.SelectedItem == null)
            {
                UpdateToolbar();
            }
        }

        #region Utility methods

        /// <summary>
        /// Round-trips the workbook's XML through LoadSessionCalculations to get an independent
        /// copy of every connection's calculations.
        /// </summary>
        private void BackupCalculations()
        {
            _oldAllScripts = TalmeVio.Data.DataEngine.LoadSessionCalculations(_workbook.SessionCalculations.Xml);
        }

        private void RestoreCalculations()
        {
            // Replaces the workbook's whole collection with a fresh parse of the snapshot XML, so
            // the snapshot object itself stays untouched and can be restored again. _connScripts
            // is not repointed and still refers to the collection that was replaced.
            if (_oldAllScripts != null)
            {
                _workbook.SessionCalculations = TalmeVio.Data.DataEngine.LoadSessionCalculations(_oldAllScripts.Xml);
            }
        }

        /// <summary>
        /// Clears the editors, rebuilds the rows from _connScripts, sets the toolbar for the new
        /// list, then selects the first row; through SelectRow that selection fills and shows the
        /// matching editor, or empties the editors when the list is empty.
        /// </summary>
        private void SetupControls()
        {
            ClearEditControls();

            SetupCalculationsGrid();
            UpdateToolbar();
            SelectFirstRow();
        }

        /// <summary>
        /// Detaches the member, set and script editors from their objects; the DAX measure editor
        /// is left as it is and is reset by UpdateEditControls once a row is selected or the
        /// selection is cleared.
        /// </summary>
        private void ClearEditControls()
        {
            _sessionMemberControl.SessionMember = null;
            _sessionSetControl.SessionSet = null;
            _sessionScriptControl.SessionScript = null;
        }

        /// <summary>
        /// Shows the editor and metadata tree that fit the selected calculation, or detaches every
        /// editor when nothing is selected, then records the visible editor in _currentEditor and
        /// refreshes the toolbar. Any exception is shown to the user rather than thrown.
        /// </summary>
        private void UpdateEditControls()
        {
            try
            {
                var selectedIndex = GetSelectedRow();

                // With no selection the editors lose their objects but keep their current
                // visibility, so _currentEditor below still resolves to whichever editor was shown
                // last.
                if (selectedIndex == -1)
                {
                    _sessionMemberControl.SessionMember = null;
                    _sessionSetControl.SessionSet = null;
                    _sessionScriptControl.SessionScript = null;
                    _sessionDaxMeasureControl.SessionDaxMeasure = null;
                }
                else
                {
                    // Every editor and both trees are hidden and detached first, so after the
                    // switch exactly one editor and one tree are visible.
                    _sessionMemberControl.Visible = false;
                    _sessionMemberControl.SessionMember = null;
                    _sessionSetControl.Visible = false;
                    _sessionSetControl.SessionSet = null;
                    _sessionScriptControl.Visible = false;
                    _sessionScriptControl.SessionScript = null;
                    _sessionDaxMeasureControl.Visible = false;
                    _sessionDaxMeasureControl.SessionDaxMeasure = null;
                    _membersTreeView.Visible = false;
                    _tabularMetadataTree.Visible = false;

                    // The grid row index is used directly as the collection index; this holds
                    // because rows are created in collection order and the filter only hides rows,
                    // never removes them.
                    var selectedScript = _connScripts![selectedIndex];
                    switch (selectedScript.Type)
                    {
                        case SessionCalculationType.Member:
                            _sessionMemberControl.SessionMember = (SessionMember)selectedScript;
                            _sessionMemberControl.Visible = true;
                            _membersTreeView.Visible = true;
                            break;

                        case SessionCalculationType.Set:
                            _sessionSetControl.SessionSet = (SessionSet)selectedScript;
                            _sessionSetControl.Visible = true;
                            _membersTreeView.Visible = true;
                            break;

                        case SessionCalculationType.Script:
                            _sessionScriptControl.SessionScript = (SessionScript)selectedScript;
                            _sessionScriptControl.Visible = true;
                            _membersTreeView.Visible = true;
                            break;

                        // DAX measures are edited against the tabular metadata tree instead of the
                        // cube member tree that the three MDX types share.
                        case SessionCalculationType.DaxMeasure:
                            _sessionDaxMeasureControl.SessionDaxMeasure = (TalmeVio.Data.TabularDefinition.SessionDaxMeasure)selectedScript;
                            _sessionDaxMeasureControl.Visible = true;
                            _tabularMetadataTree.Visible = true;
                            break;

                        default:
                            // An unknown type throws here; the exception is caught below and shown
                            // in a message box, and the toolbar is still refreshed.
                            throw new InvalidEnumArgumentException("selectedScript.Type", (int)selectedScript.Type, typeof(SessionCalculationType));
                    }
                }

                // Picks the first visible editor in the fixed order member, set, script, DAX
                // measure. After a selection only one can be visible; with no selection whatever
                // was visible before is kept.
                _currentEditor = _sessionMemberControl.Visible
                    ? (EditSessionMdxControl)_sessionMemberControl
                    : _sessionSetControl.Visible
                        ? _sessionSetControl
                        : _sessionScriptControl.Visible
                            ? _sessionScriptControl
                            : _sessionDaxMeasureControl.Visible
                                ? _sessionDaxMeasureControl
                                : null;
                // Member search produces MDX, so its icon is hidden while the DAX measure editor
                // is current and shown for the MDX editors or when no editor is current.
                picMemberSearch.Visible = _currentEditor != _sessionDaxMeasureControl;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }

            // Runs after the try block so the move and delete buttons follow the selection even
            // when setting up an editor failed.
            UpdateToolbar();
        }

        /// <summary>
        /// Rebuilds every row from _connScripts: column 0 holds the 1-based position as text,
        /// column 1 the type icon, column 2 the caption. For example the third calculation, a set
        /// captioned "Top10", becomes the row "3", set icon, "Top10".
        /// </summary>
        private void SetupCalculationsGrid()
        {
            var conn = _connectionsCombobox.SelectedItem;

            // The flag is raised before Rows.Clear, because clearing and adding rows can move the
            // selection and raise SelectionChanged; callers choose the row to select after the
            // rebuild instead.
            _settingUp = true;
            _calculationsGrid.SuspendLayout();
            _calculationsGrid.Rows.Clear();
            if (_connScripts != null)
            {
                // Rows are built into a list with the expected capacity and added in a single
                // AddRange call instead of one at a time.
                var rows = new List<DataGridViewRow>(_connScripts.Count);
                for (var index = 0; index < _connScripts.Count; index++)
                {
                    var row = new DataGridViewRow();
                    var script = _connScripts[index];
                    row.CreateCells(_calculationsGrid, (index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), GetImageForCalculation(conn, script.Type), GetCaptionForCalculation(script));
                    rows.Add(row);
                }
                _calculationsGrid.Rows.AddRange(rows.ToArray());
            }

            // The current filter is applied again because the rebuilt rows all start visible.
            FilterVisibleRows();

            _calculationsGrid.ResumeLayout();
            _settingUp = false;
        }

        private void ClearFilter()
        {
            _txtFilter.Text = "";
        }

        /// <summary>
        /// Hides each row whose caption (column 2) does not contain the filter text, ignoring case
        /// under the current culture; an empty filter keeps every row. Hidden rows keep their
        /// index, so row indexes still match _connScripts.
        /// </summary>
        private void FilterVisibleRows()
        {
            var filter = _txtFilter.Text;
            foreach (DataGridViewRow row in _calculationsGrid.Rows)
            {
                row.Visible = ((string)row.Cells[2].Value).Contains(filter, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Handler for the editors' NameChanged and the script editor's ExpressionChanged: it
        /// rewrites the selected row's caption from the calculation object so the grid follows
        /// typing. Script captions come from the first expression line, which is why the script
        /// editor hooks its expression event here.
        /// </summary>
        private void UpdateSelectedRowCaption(object sender, EventArgs e)
        {
            var index = GetSelectedRow();
            _calculationsGrid[_nameColumn.Index, index].Value = GetCaptionForCalculation(_connScripts![index]);
        }

        /// <summary>
        /// MultiSelect is off in the grid, so the first selected row is the whole selection; -1
        /// means nothing is selected.
        /// </summary>
        private int GetSelectedRow()
        {
            return _calculationsGrid.SelectedRows.Count > 0
                ? _calculationsGrid.SelectedRows[0].Index
                : -1;
        }

        /// <summary>
        /// Scrolls so the given row is the first one displayed, clamped to the last row; with 5
        /// rows an index of 7 scrolls to row 4. It does nothing on an empty grid or while a filter
        /// is active, when the index may point at a hidden row.
        /// </summary>
        private void SetRowVisible(int index)
        {
            if (_calculationsGrid.Rows.Count == 0 || !string.IsNullOrEmpty(_txtFilter.Text))
            {
                return;
            }

            // Try and preserve scrolling to keep familiar rows in view
            _calculationsGrid.FirstDisplayedScrollingRowIndex = Math.Min(index, _calculationsGrid.Rows.Count - 1);
        }

        /// <summary>
        /// Any index outside the rows, including -1 or 0 on an empty grid, clears the selection and
        /// refreshes the editors directly, since that path may raise no selection event.
        /// </summary>
        private void SelectRow(int index)
        {
            if (index >= _calculationsGrid.Rows.Count || index < 0)
            {
                _calculationsGrid.ClearSelection();
                UpdateEditControls();
            }
            else
            {
                //otherwise changing the selection will update and setup the controls (this will do nothing if the row is already selected...)
                if (_calculationsGrid.Rows[index].Selected)
                {
                    // Setting Selected on a row that is already selected raises no
                    // SelectionChanged, so the editors are refreshed here by hand to pick up
                    // rebuilt data.
                    UpdateEditControls();
                }
                else
                {
                    // This raises SelectionChanged, and since _settingUp is false again by now the
                    // handler calls UpdateEditControls.
                    _calculationsGrid.Rows[index].Selected = true;
                }
            }
        }

        private void SelectFirstRow()
        {
            SelectRow(0);
            SetRowVisible(0);
        }

        /// <summary>
        /// Selects by collection count and scrolls by row count; after SetupCalculationsGrid both
        /// are the same number, so the new last item is both selected and scrolled into view.
        /// </summary>
        private void SelectLastRow()
        {
            SelectRow(_connScripts!.Count - 1);
            SetRowVisible(_calculationsGrid.Rows.Count - 1);
        }

        /// <summary>
        /// Sets which create buttons the selected connection allows, the settings button, and the
        /// move and delete buttons for the current selection. Without a collection the whole
        /// toolbar is disabled and nothing else is checked.
        /// </summary>
        private void UpdateToolbar()
        {
            if (_connScripts == null)
            {
                _toolbar.Enabled = false;
            }
            else
            {
                _toolbar.Enabled = true;

                var conn = _connectionsCombobox.SelectedItem;
                // Flags of the query languages the engine can use with this connection; MDX and
                // DAX are tested bitwise below.
                var queryTypes = _workbookSet.DataEngine.GetUsableQueryTypes(conn);

                // Xl3 member calcs
                if (DatabaseCapabilities.Enabled(_workbookSet.DataEngine, conn, DatabaseCapabilities.Capabilities.TalmeVioMultiDimensionalQueryDesign))
                {
                    // Connections with the multidimensional query-design capability get plain
                    // calculated members only; the wizard, set, script and measure buttons stay
                    // off.
                    _newMemberButton.Enabled = true;
                    _newMemberWizardButton.Enabled = _newSetButton.Enabled = _newScriptButton.Enabled = _newDaxMeasureButton.Enabled = false;
                }
                else if (conn.Type.IsQlik())
                {
                    // For this connection type only the measure button is enabled; the MDX member,
                    // set, script and wizard buttons stay off.
                    _newMemberButton.Enabled = _newSetButton.Enabled = _newScriptButton.Enabled = _newMemberWizardButton.Enabled = false;
                    _newDaxMeasureButton.Enabled = true;
                }
                else
                {
                    // Otherwise member, set and script buttons follow the MDX flag and the measure
                    // button follows the DAX flag; a connection reporting both flags starts with
                    // all four enabled before the narrower checks below.
                    _newMemberButton.Enabled = _newSetButton.Enabled = _newScriptButton.Enabled = (queryTypes & QueryTypes.Mdx) == QueryTypes.Mdx;
                    _newDaxMeasureButton.Enabled = (queryTypes & QueryTypes.Dax) == QueryTypes.Dax;
                    if (conn.Type.IsTalmeVioMultidimensional())
                    {
                        // For this multidimensional connection type members stay available but
                        // sets and scripts are switched off.
                        _newSetButton.Enabled = _newScriptButton.Enabled = false;
                    }
                    bool isSql = conn.Type == Data.ConnectionType.SqlServer;
                    // For the SqlServer connection type the measure button shows the SQL icon and
                    // the SQL tooltip text; any other type gets the DAX icon and text.
                    _newDaxMeasureButton.Image = GetDaxCalcImage(conn);
                    _newDaxMeasureButton.Text = _newDaxMeasureButton.ToolTipText = TextResources.GetString(isSql ? "sessCalcNewSqlMeasure" : "sessCalcNewDaxMeasure");
                    // The wizard follows the member button, after the multidimensional check above
                    // may have changed nothing for members.
                    _newMemberWizardButton.Enabled = _newMemberButton.Enabled; // These toggle based on the same capabilty
                    // Provider support for custom calculations is checked last, so it can only
                    // turn the script button off, never on.
                    if (!_workbookSet.DataEngine.GetProviderSupportsProp(conn, "CUSTOM_CALCULATION_SUPPORT"))
                    {
                        //scripts need custom calculation support from the provider
                        _newScriptButton.Enabled = false;
                    }
                }

                //settings button is always enabled for XL3 calc settings with XL3 connections
                if (DatabaseCapabilities.Enabled(_workbookSet.DataEngine, conn, DatabaseCapabilities.Capabilities.TalmeVioMdxCalculations))
                {
                    // For connections with the MDX calculation capability the settings button is
                    // on, and a collection with no settings or empty settings gets them created
                    // and auto-detected here, so they exist before EditSettings opens.
                    _settingsButton.Enabled = true;
                    if (_connScripts!.Settings == null || _connScripts.Settings.IsEmpty)
                    {
                        //If there are no settings defined for this connection, then apply autodetection on demand
                        InitSettings();
                    }
                }
                else
                {
                    _settingsButton.Enabled = false;
                }

                // The move and delete buttons follow the selected row; for example with 4 items
                // and row 3 selected, move up is on and move down is off.
                var selectedRow = GetSelectedRow();

                if (selectedRow != -1) // row is selected
                {
                    _moveUpButton.Enabled = selectedRow > 0;
                    _moveDownButton.Enabled = selectedRow < _connScripts.Count - 1;
                    _deleteButton.Enabled = true;
                }
                else
                {
                    _moveUpButton.Enabled = _moveDownButton.Enabled = _deleteButton.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Caption used for the grid's name column, the duplicate warning and the export chooser.
        /// Members, sets and DAX measures use their Caption; scripts use the first line of their
        /// expression.
        /// </summary>
        private static string GetCaptionForCalculation(ISessionCalculation calculation)
        {
            switch (calculation.Type)
            {
                case SessionCalculationType.Member:
                    {
                        return ((SessionMember)calculation).Caption;
                    }

                case SessionCalculationType.Set:
                    {
                        return ((SessionSet)calculation).Caption;
                    }

                case SessionCalculationType.Script:
                    {
                        var script = (SessionScript)calculation;
                        return GetCaptionForScript(script);
                    }

                case SessionCalculationType.DaxMeasure:
                {
                    return ((TalmeVio.Data.TabularDefinition.SessionDaxMeasure)calculation).Caption;
                }

                default:
                    throw new InvalidEnumArgumentException("calculation.Type", (int)calculation.Type, typeof(SessionCalculationType));
            }
        }

        /// <summary>
        /// Returns the first non-empty line of the expression, splitting on both carriage return
        /// and line feed; for example "\r\nSCOPE(x);\r\nEND SCOPE;" gives "SCOPE(x);". A null or
        /// empty expression, or one made only of line breaks, gives an empty string.
        /// </summary>
        private static string GetCaptionForScript(SessionScript script)
        {
            if (!string.IsNullOrEmpty(script.Expression))
            {
                var lines = script.Expression.Split(new[ ] { '\r', '\n', }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    return lines[0];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A null connection makes the ?. comparison false, so it gets the DAX icon; only the
        /// SqlServer connection type gets the SQL icon.
        /// </summary>
        private static Bitmap GetDaxCalcImage(TalmeVio.Data.Connection conn)
        {
            return conn?.Type == Data.ConnectionType.SqlServer ? Properties.Resources.CalcSql : Properties.Resources.CalcDax;
        }

        /// <summary>
        /// Member, set and script icons are converted with ToBitmap for the grid's image column;
        /// DAX measures use the same connection-dependent bitmap as the toolbar button.
        /// </summary>
        private static Image GetImageForCalculation(TalmeVio.Data.Connection conn, SessionCalculationType calculationType)
        {
            switch (calculationType)
            {
                case SessionCalculationType.Member:
                    return Properties.Resources.CalculatedMember.ToBitmap();

                case SessionCalculationType.Set:
                    return Properties.Resources.Set.ToBitmap();

                case SessionCalculationType.Script:
                    return Properties.Resources.Script.ToBitmap();

                case SessionCalculationType.DaxMeasure:
                    return GetDaxCalcImage(conn);

                default:
                    throw new InvalidEnumArgumentException(nameof(calculationType), (int)calculationType, typeof(SessionCalculationType));
            }
        }

        /// <summary>
        /// Builds the next default caption: member, set and DAX captions (scripts are skipped) that
        /// start with the localized prefix, ignoring case, and end in an integer are collected, and
        /// the result is the prefix plus the highest number plus one. If the prefix were
        /// "Untitled", captions "Untitled1", "untitled4" and "Sales" would give "Untitled5"; with
        /// no match it gives "Untitled1". Gaps are never reused.
        /// </summary>
        private string GetNextUntitledCaption()
        {
            var prefix = TextResources.GetString("sessCalcUntitledPrefix");
            var untitledNumbers = new List<int>();
            foreach (var calc in _connScripts!)
            {
                string name;
                switch (calc.Type)
                {
                    case SessionCalculationType.Member:
                        name = ((SessionMember)calc).Caption;
                        break;

                    case SessionCalculationType.Set:
                        name = ((SessionSet)calc).Caption;
                        break;

                    case SessionCalculationType.DaxMeasure:
                        name = ((TalmeVio.Data.TabularDefinition.SessionDaxMeasure)calc).Caption;
                        break;

                    default:
                        continue;
                }

                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var number = name.Remove(0, prefix.Length);
                    int numericNum;
                    if (int.TryParse(number, out numericNum))
                    {
                        untitledNumbers.Add(numericNum);
                    }
                }
            }

            return untitledNumbers.Count == 0
                ? prefix + "1"
                : prefix + (untitledNumbers.Max() + 1).ToString("0", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Clearing the filter first means the new row added at the end is visible, so
        /// SelectLastRow and its scrolling reach it.
        /// </summary>
        private void BeforeAddCalc()
        {
            ClearFilter();
        }

        #endregion

        #region Event handlers

        private void AddNewCalculatedMember(object sender, EventArgs e)
        {
            AddCalculatedMember();
        }

        private void _newMemberWizardButton_Click(object sender, EventArgs e)
        {
            var conn = _connectionsCombobox.SelectedItem;
            // Find hierarchy for measures ownly:
            var measuresHierarchy = _workbookSet.DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            using (var wizardForm = new MeasuresCalcForm(measuresHierarchy, conn, _workbookSet))
            {
                // The values start null, so a cancelled wizard leaves mdx null.
                string? hier = null, mdx = null, caption = null, format = null;

                if (wizardForm.ShowDialog(this) == DialogResult.OK)
                {
                    hier = wizardForm.Hierarchy;
                    mdx = wizardForm.Mdx;
                    caption = wizardForm.Caption;
                    format = wizardForm.FormatString;
                }
                // A member is added only when the wizard produced MDX; otherwise the grid is
                // rebuilt and the last row selected without changing the collection.
                if (!mdx.IsNullOrEmpty())
                {
                    AddCalculatedMember(hier, mdx, caption, format);
                }
                else
                {
                    SetupCalculationsGrid();
                    SelectLastRow();
                }
            }
        }

        private void AddCalculatedMember()
        {
            AddCalculatedMember(null, null, null, null);
        }

        /// <summary>
        /// Creates a member through the collection's factory, fills it, appends it, rebuilds the
        /// grid and selects the new last row, which shows it in the member editor. A null caption
        /// gets the next default caption; the hierarchy, expression and format are stored as given,
        /// null included.
        /// </summary>
        private void AddCalculatedMember(string hier, string mdx, string caption, string format)
        {
            if (_connScripts == null)
            {
                return;
            }

            BeforeAddCalc();
            var newMember = _connScripts.CreateSessionMember();
            newMember.HierarchyUniqueName = hier;
            newMember.Caption = caption ?? GetNextUntitledCaption();
            newMember.Expression = mdx;
            newMember.FormatString = format;
            newMember.Visible = true;
            _connScripts.Add(newMember);

            SetupCalculationsGrid();
            SelectLastRow();
        }

        /// <summary>
        /// Adds an empty set with the next default caption at the end of the list and selects it.
        /// </summary>
        private void AddNewSet(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            BeforeAddCalc();
            var newSet = _connScripts.CreateSessionSet();
            newSet.Caption = GetNextUntitledCaption();
            newSet.Visible = true;
            _connScripts.Add(newSet);
            SetupCalculationsGrid();
            SelectLastRow();
        }

        /// <summary>
        /// Scripts get no caption; their grid text comes from the first line of the expression,
        /// which starts empty.
        /// </summary>
        private void AddNewScript(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            BeforeAddCalc();
            var newScript = _connScripts.CreateSessionScript();
            _connScripts.Add(newScript);
            SetupCalculationsGrid();
            SelectLastRow();
        }

        /// <summary>
        /// New DAX measures get the next default caption and a formula of just "=".
        /// </summary>
        private void AddNewDaxMeasure(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            BeforeAddCalc();
            var newDax = _connScripts.CreateSessionDaxMeasure();
            newDax.Caption = GetNextUntitledCaption();
            newDax.Formula = "=";
            _connScripts.Add(newDax);
            SetupCalculationsGrid();
            SelectLastRow();
        }

        /// <summary>
        /// Filter is cleared first so that row indexes and scroll positions refer to the full,
        /// unfiltered list.
        /// </summary>
        private void MoveSelectedItemUp(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            ClearFilter();

            var selectedIndex = GetSelectedRow();
            var firstDisplayedIndex = _calculationsGrid.FirstDisplayedScrollingRowIndex;

            if (selectedIndex == 0)
            {
                return;
            }

            // Moves the item one place up by removing and reinserting it; for example [A, B, C]
            // with B selected (index 1) becomes [B, A, C], and row 0 is then selected.
            var item = _connScripts[selectedIndex];
            _connScripts.RemoveAt(selectedIndex);
            _connScripts.Insert(selectedIndex - 1, item);

            SetupCalculationsGrid();
            SelectRow(selectedIndex - 1);

            // If the moved row is now above the first displayed row it is scrolled into view;
            // otherwise the earlier scroll position is restored so the rebuilt grid does not jump.
            if (selectedIndex - 1 < firstDisplayedIndex)
            {
                SetRowVisible(selectedIndex - 1);
            }
            else
            {
                SetRowVisible(firstDisplayedIndex);
            }
        }

        /// <summary>
        /// Filter is cleared first so that row indexes and scroll positions refer to the full,
        /// unfiltered list.
        /// </summary>
        private void MoveSelectedItemDown(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            ClearFilter();

            var selectedIndex = GetSelectedRow();
            var firstDisplayedIndex = _calculationsGrid.FirstDisplayedScrollingRowIndex;

            // Nothing moves when the selected item is already last.
            if (selectedIndex >= _connScripts.Count - 1)
            {
                return;
            }

            var item = _connScripts[selectedIndex];
            _connScripts.RemoveAt(selectedIndex);
            // After the removal the list is one shorter, so an item that was second to last now
            // belongs at the end; for example moving B in [A, B, C] leaves [A, C] with Count - 1 =
            // 1, and Add gives [A, C, B].
            if (selectedIndex == _connScripts.Count - 1)
            {
                _connScripts.Add(item);
            }
            else
            {
                _connScripts.Insert(selectedIndex + 1, item);
            }

            SetupCalculationsGrid();
            SelectRow(selectedIndex + 1);

            // selectedIndex + 2 is the moved row's 1-based position; if that passes the last
            // displayed row the view scrolls down by one. For example, first row 0 with 5 rows
            // shown, moving row 4 to 5 gives 6 > 5, so row 1 becomes first.
            if (selectedIndex + 2 > firstDisplayedIndex + _calculationsGrid.DisplayedRowCount(false))
            {
                SetRowVisible(firstDisplayedIndex + 1);
            }
            else
            {
                SetRowVisible(firstDisplayedIndex);
            }
        }

        private void DeleteSelectedItem(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            // Filter is cleared first so that row indexes and scroll positions refer to the full,
            // unfiltered list.
            ClearFilter();

            var selectedIndex = GetSelectedRow();
            var firstDisplayedIndex = _calculationsGrid.FirstDisplayedScrollingRowIndex;

            if (selectedIndex == -1)
            {
                // no selection
                return;
            }

            _connScripts.RemoveAt(selectedIndex);
            SetupCalculationsGrid();
            // When the last row was deleted the row count now equals the old index, so the new
            // last row is selected; otherwise the row that slid into the old index, the next item,
            // is selected. Deleting the only item makes SelectLastRow pass -1, which clears the
            // selection.
            if (selectedIndex == _calculationsGrid.Rows.Count)
            {
                SelectLastRow();
            }
            else
            {
                SelectRow(selectedIndex);
            }
            SetRowVisible(firstDisplayedIndex);
        }

        private void DeleteAll(object sender, EventArgs e)
        {
            // Everything is removed only after the user confirms.
            if (MessageBox.Show(TextResources.GetString("sessCalcDeleteAllConfirm"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                ClearFilter();

                _connScripts!.Clear();
                SetupCalculationsGrid();
                // Row 0 of an empty grid is out of range, so SelectRow clears the selection and
                // empties the editors.
                SelectRow(0);
            }
        }

        /// <summary>
        /// True when the provider reports custom calculation or WITH members support, or when any
        /// of the multidimensional query design, tabular query design or standard engine
        /// capabilities is enabled for the connection.
        /// </summary>
        private bool CanHaveCalculations(TalmeVio.Data.Connection connection)
        {
            return
                (_workbookSet.DataEngine.GetProviderSupportsProp(connection, "CUSTOM_CALCULATION_SUPPORT"))
                    || _workbookSet.DataEngine.GetProviderSupportsProp(connection, "WITH_MEMBERS_SUPPORT")
                    || DatabaseCapabilities.Enabled(_workbookSet.DataEngine, connection, DatabaseCapabilities.Capabilities.TalmeVioMultiDimensionalQueryDesign)
                    || DatabaseCapabilities.Enabled(_workbookSet.DataEngine, connection, DatabaseCapabilities.Capabilities.TalmeVioTabularQueryDesign)
                    || DatabaseCapabilities.Enabled(_workbookSet.DataEngine, connection, DatabaseCapabilities.Capabilities.QlikStandardEngine);
        }

        private void UpdateConnection(TalmeVio.Data.Connection connection)
        {
            // A null connection or one that cannot hold calculations leaves _connScripts null,
            // which disables the toolbar and most handlers.
            if (connection == null || !CanHaveCalculations(connection))
            {
                _connScripts = null;
            }
            else
            {
                // An existing collection for the connection is reused; otherwise a new empty one
                // is created and added to the workbook, so anything added in the dialog is kept
                // with the workbook.
                _connScripts = _workbook.SessionCalculations[connection];
                if (_connScripts == null)
                {
                    _connScripts = new TalmeVio.Data.ReportDefinition.SessionCalculationCollection(connection);
                    _workbook.SessionCalculations.Add(_connScripts);
                }
            }

            // For multidimensional query design connections the member tree is limited to the
            // measures hierarchy; null removes that limit for other connections.
            if (DatabaseCapabilities.Enabled(_workbookSet.DataEngine, connection, DatabaseCapabilities.Capabilities.TalmeVioMultiDimensionalQueryDesign))
            {
                _membersTreeView.SetIncludedHierarchies(new[] { _workbookSet.DataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") });
            }
            else
            {
                _membersTreeView.SetIncludedHierarchies(null);
            }

            // Each control is set up on its own, so one failure does not stop the rest; the shared
            // flag makes only the first failure show a message.
            bool errors = false;
            TrySetupOlapControl(() => _membersTreeView.SetOlapContext(_workbookSet.DataEngine, connection, _workbookSet.UserSettings), ref errors);
            TrySetupOlapControl(() => _sessionMemberControl.SetOlapContext(_workbookSet.DataEngine, connection, _workbookSet), ref errors);
            TrySetupOlapControl(() => _sessionSetControl.SetOlapContext(_workbookSet.DataEngine, connection), ref errors);
            TrySetupOlapControl(() => _sessionScriptControl.SetOlapContext(_workbookSet.DataEngine, connection), ref errors);
            TrySetupOlapControl(() => _tabularMetadataTree.Init(_workbookSet, connection), ref errors);
            TrySetupOlapControl(() => _sessionDaxMeasureControl.Init(_workbookSet, connection), ref errors);

            // The grid and toolbar are rebuilt even when some controls failed to set up.
            SetupControls();
        }

        private void TrySetupOlapControl(Action action, ref bool hasErrors)
        {
            // The flag as it was before this call decides whether this failure is the first one
            // and is shown.
            bool previous = hasErrors;
            try
            {
                action();
            }
            catch (Exception e)
            {
                hasErrors = true;
                if (!previous)
                {
                    MessageBox.Show(e);
                }
            }
        }

        /// <summary>
        /// Try to setup and run all Calculations
        /// </summary>
        /// <returns>false if the calculations were refused because of duplication, or the Execution failed on the server (in which case the calc Dialog is re-opened)</returns>
        public bool TryRunCalculations()
        {
            // Check for duplicate calculation names first:
            if (DuplicateCalculationsExist(out var duplicateCalculationNames))
            {
                // Sad face showing user an error of some kind
                MessageBox.Show(
                    string.Format(TextResources.GetString("sessCalcDuplicateCalculationsFormat"), string.Join("\n", duplicateCalculationNames)),
                    TextResources.GetString("sessCalcErrorDialogTitle"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Duplicates are refused before anything on the server is touched, and the dialog
                // stays open.
                return false;
            }

            // The snapshot's calculations are dropped from the server first so the edited set
            // replaces them instead of being added alongside.
            DropOldCalculations();

            TalmeVio.Data.Connection? failedConnection;
            TalmeVio.Data.ReportDefinition.ISessionCalculation? failedScript;
            string errorMessage;
            // The engine reports which connection and calculation failed, if any, along with an
            // error text.
            var result = RunCurrentCalculations(out failedConnection, out failedScript, out errorMessage);

            switch (result)
            {
                case TalmeVio.Data.DataEngine.CalculationRunResult.Success:
                    return true;

                // Scripts were found: the run still counts as a success, but the user is told a
                // restart is needed, with any error text appended after a blank line.
                case TalmeVio.Data.DataEngine.CalculationRunResult.SuccessButScriptFound:
                    var msgScriptRestart = TextResources.GetString("sessCalcScriptFoundRestartRequired");
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        msgScriptRestart += Environment.NewLine + Environment.NewLine + errorMessage;
                    }
                    MessageBox.Show(msgScriptRestart, TextResources.GetString("TalmeVio"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                    return true;

                // Failure leaves the switch and falls into the rollback below.
                case TalmeVio.Data.DataEngine.CalculationRunResult.Failure:
                    //do nothing here, fall through to the error reversion functionality below
                    break;
            }

            //if we get here, we know we failed to execute the current OLAP calculations, so we need to reopen the dialog to allow the user to fix the problematic calc
            //try and reselect the problematic calculation if possible
            SelectFailedCalculation(failedConnection, failedScript);

            // The failed calculation is selected before this message, so it is already in view
            // when the user reads the error.
            MessageBox.Show(string.Format(TextResources.GetString("sessCalcExecutionErrorFormat"), errorMessage), TextResources.GetString("sessCalcErrorDialogTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Rollback: the partly run current calculations are dropped and the snapshot's are run
            // again; the workbook still holds the edited calculations so the user can correct
            // them.
            DropCurrentCalculations();
            //restore any previous Excel query calculations for this connection
            if (!RunOldCalculations(out errorMessage))
            {
                // Shown only when rerunning the snapshot also failed.
                MessageBox.Show(string.Format(TextResources.GetString("sessCalcRestorationErrorFormat"), errorMessage), TextResources.GetString("sessCalcErrorDialogTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // False keeps the dialog open, since the OK handler sets DialogResult only on success.
            return false;
        }

        /// <summary>
        /// Determines if any duplicate calculations exist in the current dialog state
        /// </summary>
        private bool DuplicateCalculationsExist(out IEnumerable<string> duplicateCalculationNames)
        {
            // Each connection's collection is checked on its own, so the same caption under two
            // connections is allowed; within one collection every pair is compared once.
            var duplicateCalculationNames2 = new List<string>();
            foreach (TalmeVio.Data.ReportDefinition.SessionCalculationCollection scriptsForConn in _workbook.SessionCalculations)
            {
                // A collection with fewer than two calculations cannot hold a duplicate.
                if (scriptsForConn.Count < 2)
                {
                    //nothing to do here
                    continue;
                }

                for(int calc1Idx = 0; calc1Idx < scriptsForConn.Count; ++calc1Idx)
                {
                    for(int calc2Idx = calc1Idx + 1; calc2Idx < scriptsForConn.Count; ++calc2Idx)
                    {
                        string dupCalculationName;
                        if (IsDuplicateCalculation(scriptsForConn[calc1Idx], scriptsForConn[calc2Idx], out dupCalculationName))
                        {
                            duplicateCalculationNames2.Add(dupCalculationName);
                            // After the first partner is found, the outer loop moves to the next
                            // item; the same name reported by several pairs is collapsed by
                            // Distinct. For example three members "X" in one hierarchy match at
                            // pairs (0,1) and (1,2), and "X" is listed once.
                            break;
                        }
                    }
                }
            }

            duplicateCalculationNames = duplicateCalculationNames2.Distinct();
            return duplicateCalculationNames.Any();
        }

        /// <summary>
        /// Only calculations of the same type can clash, and captions are compared with ==, so case
        /// matters: "Sales" and "sales" are not duplicates.
        /// </summary>
        private bool IsDuplicateCalculation(ISessionCalculation calc1, ISessionCalculation calc2, out string duplicateCalculationName)
        {
            //different types are never a duplicate calculation
            if (calc1.Type != calc2.Type)
            {
                duplicateCalculationName = null;
                return false;
            }

            switch (calc1.Type)
            {
                // Members clash when hierarchy and caption are equal and their parents are equal
                // or both missing; a null parent and an empty parent count as the same.
                case SessionCalculationType.Member:
                    var memCalc1 = (SessionMember)calc1;
                    var memCalc2 = (SessionMember)calc2;
                    //if we're the same caption and in the same parent hierarchy (Both null or both the same unique name) we're a dup
                    if ((memCalc1.HierarchyUniqueName == memCalc2.HierarchyUniqueName)
                        && (memCalc1.ParentUniqueName == memCalc2.ParentUniqueName || (string.IsNullOrEmpty(memCalc1.ParentUniqueName) && string.IsNullOrEmpty(memCalc2.ParentUniqueName)))
                        && (memCalc1.Caption == memCalc2.Caption))
                    {
                        duplicateCalculationName = GetCaptionForCalculation(memCalc1);
                        return true;
                    }
                    break;

                case SessionCalculationType.Set:
                    var setCalc1 = (SessionSet)calc1;
                    var setCalc2 = (SessionSet)calc2;
                    if (setCalc1.Caption == setCalc2.Caption)
                    {
                        duplicateCalculationName = GetCaptionForCalculation(setCalc1);
                        return true;
                    }
                    break;

                // Scripts are never reported as duplicates.
                case SessionCalculationType.Script:
                    //no audit on Scripts, always allow them
                    break;

                case SessionCalculationType.DaxMeasure:
                    var daxCalc1 = (TalmeVio.Data.TabularDefinition.SessionDaxMeasure)calc1;
                    var daxCalc2 = (TalmeVio.Data.TabularDefinition.SessionDaxMeasure)calc2;
                    if (daxCalc1.Caption == daxCalc2.Caption)
                    {
                        duplicateCalculationName = GetCaptionForCalculation(daxCalc1);
                        return true;
                    }
                    break;

                default:
                    // An unknown type throws here.
                    throw new InvalidEnumArgumentException("selectedScript.Type", (int)calc1.Type, typeof(SessionCalculationType));
            }

            duplicateCalculationName = null;
            return false;
        }

        /// <summary>
        /// Puts the failed connection in the combo box, then selects the failed calculation when it
        /// is found in _connScripts; a null connection or calculation stops early.
        /// </summary>
        private void SelectFailedCalculation(TalmeVio.Data.Connection failedConnection, TalmeVio.Data.ReportDefinition.ISessionCalculation failedScript)
        {
            if (failedConnection == null)
            {
                return;
            }

            _connectionsCombobox.SelectedItem = failedConnection;

            if (failedScript == null)
            {
                return;
            }

            var index = _connScripts!.IndexOf(failedScript);
            if (index != -1)
            {
                SelectRow(index);
            }
        }

        /// <summary>
        /// Drops the snapshot's calculations from the server across all of the workbook's
        /// connections; with no snapshot there is nothing to drop.
        /// </summary>
        private void DropOldCalculations()
        {
            if (_oldAllScripts == null)
            {
                //nothing to do here
            }
            else
                _workbookSet.DataEngine.DropCalculations(_workbook.Connections, _oldAllScripts);
        }

        /// <summary>
        /// Drops whatever the workbook currently holds, across all of its connections.
        /// </summary>
        private void DropCurrentCalculations()
        {
            _workbookSet.DataEngine.DropCalculations(_workbook.Connections, _workbook.SessionCalculations);
        }

        /// <summary>
        /// No snapshot counts as success. Any result other than Failure, the script-found result
        /// included, counts as success; only the error text is passed back.
        /// </summary>
        private bool RunOldCalculations(out string errorMessage)
        {
            if (_oldAllScripts == null)
            {
                errorMessage = null;
                return true;
            }

            TalmeVio.Data.Connection errorCon;
            TalmeVio.Data.ReportDefinition.ISessionCalculation errorScript;

            return _workbookSet.DataEngine.RunCalculations(_workbook.Connections, _oldAllScripts, out errorCon, out errorScript, out errorMessage) != TalmeVio.Data.DataEngine.CalculationRunResult.Failure;
        }

        private TalmeVio.Data.DataEngine.CalculationRunResult RunCurrentCalculations(out TalmeVio.Data.Connection failedConnection, out TalmeVio.Data.ReportDefinition.ISessionCalculation failedScript, out string errorMessage)
        {
            // Runs everything the workbook holds for all its connections, not just the selected
            // connection's list.
            return _workbookSet.DataEngine.RunCalculations(_workbook.Connections, _workbook.SessionCalculations, out failedConnection, out failedScript, out errorMessage);
        }

        #endregion Event handlers

        private void _connectionsCombobox_ConnectionChanged(object sender, CustomItemComboBox<TalmeVio.Data.Connection>.ItemEventArgs e)
        {
            // The new item may be null, which UpdateConnection treats as no connection.
            UpdateConnection(e.NewItem);
        }

        private void _calculationsGrid_SelectionChanged(object sender, EventArgs e)
        {
            //do not update the controls if this is fired from SetupCalculationsGrid
            if (_settingUp)
            {
                return;
            }

            UpdateEditControls();
        }

        private void _okButton_Click(object sender, EventArgs e)
        {
            // The workbook's RemoveInvalidCalculations runs before the duplicate check and the
            // server run.
            _workbook.RemoveInvalidCalculations();

            //Run the OLAP calcs to check they're valid before letting the user accidentally destroy them by closing the dialog
            if (TryRunCalculations())
            {
                // DialogResult is set only on success, so a failed run keeps the dialog open for
                // corrections.
                DialogResult = DialogResult.OK;
            }
        }

        private void _cancelButton_Click(object sender, EventArgs e)
        {
            //putting the Old scripts back in if cancel is clicked
            RestoreCalculations();
        }

        private void _calculationsGrid_RowDrag(object sender, DataGridViewRowEventArgs e)
        {
            // Row index maps straight to the collection because rows follow collection order.
            var script = _connScripts![e.Row.Index];

            //add the calculation into the Drag DataObject
            var obj = new DataObject(script);

            // Members and sets also carry their cubeless calculated unique name as Unicode text,
            // so targets that accept text get a name. Scripts and DAX measures carry only the
            // object.
            string? tag = null;
            switch (script.Type)
            {
                case SessionCalculationType.Member:
                    tag = ((SessionMember)script).GetCubelessCalculatedUniqueName();
                    break;

                case SessionCalculationType.Set:
                    tag = ((SessionSet)script).GetCubelessCalculatedUniqueName();
                    break;

                case SessionCalculationType.Script:
                    //dragging a script is meaningless for the tags
                    break;
            }

            //if there is a target tag, add it into the Drag DataObject
            if (tag != null)
            {
                obj.SetText(tag, TextDataFormat.UnicodeText);
            }

            DoDragDrop(obj, DragDropEffects.All);
        }

        private void ManageSessionCalculationsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing from the title bar or the system menu counts as UserClosing and restores the
            // snapshot, like Cancel.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                RestoreCalculations();
            }
        }

        private void _txtFilter_TextChanged(object sender, EventArgs e)
        {
            // Refilters on every keystroke; rows are only hidden, so indexes are unaffected.
            FilterVisibleRows();
        }

        private void _export_Click(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            TalmeVio.Data.ReportDefinition.SessionCalculationCollection exportCalcs;
            using (var chooser = new ManageSessionCalculationsExportForm())
            {
                // The chooser lists captions in collection order, so its ExportIndexes are
                // positions in _connScripts.
                chooser.ScriptNames = _connScripts.Select(s => GetCaptionForCalculation(s)).ToList();
                if (chooser.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                if (chooser.ExportAll)
                {
                    // Exporting everything writes the live collection itself; a partial export
                    // builds a new collection with the same connection id and type holding only
                    // the chosen items.
                    exportCalcs = _connScripts;
                }
                else
                {
                    exportCalcs = new TalmeVio.Data.ReportDefinition.SessionCalculationCollection(_connScripts.ConnectionID, _connScripts.ConnectionType);
                    foreach (var idx in chooser.ExportIndexes)
                    {
                        exportCalcs.Add(_connScripts[idx]);
                    }
                }
            }

            using (var saveDialog = new SaveFileDialog())
            {
                saveDialog.Filter = @"Xml File (*.xml)|*.xml";
                saveDialog.Title = @"Export the calculations";
                saveDialog.FileName = "Calculations.xml";
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(saveDialog.FileName))
                    {
                        // The file gets the collection's XML, the same form the snapshot uses.
                        File.WriteAllText(saveDialog.FileName, exportCalcs.Xml);
                    }
                }
            }
        }

        private void _import_Click(object sender, EventArgs e)
        {
            if (_connScripts == null)
            {
                return;
            }

            using (var openDialog = new OpenFileDialog())
            {
                openDialog.Filter = @"Xml File (*.xml)|*.xml";
                openDialog.Title = @"Import the calculations";
                openDialog.FileName = "Calculations.xml";
                if (openDialog.ShowDialog() == DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(openDialog.FileName))
                    {
                        var xml = File.ReadAllText(openDialog.FileName);

                        // The file's XML is parsed into a new collection; a parse error is shown
                        // in a message box.
                        var importCalcs = new TalmeVio.Data.ReportDefinition.SessionCalculationCollection();
                        try
                        {
                            importCalcs.Xml = xml;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex);
                        }

                        // Imported calculations are appended to the selected connection's list,
                        // then the grid is rebuilt and the first row selected.
                        _connScripts.AddRange(importCalcs);
                        SetupControls();
                    }
                }
            }
        }

        /// <summary>
        /// Opens member search for the dimension of the selected cube tree node and inserts the
        /// chosen members into the current editor. The measures hierarchy itself is used as is; any
        /// other node is walked up to its dimension ancestor. A missing node or no dimension
        /// ancestor shows a message instead. Errors are shown, not thrown.
        /// </summary>
        private void picMemberSearch_Click(object sender, EventArgs e)
        {
            try
            {
                var engine = _workbookSet.DataEngine;
                var conn = _connectionsCombobox.SelectedItem;
                OlapTreeNode node = _membersTreeView.SelectedNode;
                if (node != null && node.Type == OlapObjectType.Hierarchy &&
                    node.UniqueName == engine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
                {
                    // Nothing
                }
                else
                {
                    while (node != null && node.Type != OlapObjectType.Dimension)
                    {
                        node = node.Parent;
                    }
                }
                if (node == null)
                {
                    MessageBox.Show(TextResources.GetString("calcErrorMustSelectHierarchy"));
                }
                else
                {
                    using (var ms = new MemberSearch())
                    {
                        var dim = engine.InitDimension(conn, node.UniqueName);
                        ms.InitMemberSearch(_workbookSet, dim, conn);
                        if (ms.ShowDialog(this) == DialogResult.OK)
                        {
                            if (ms.SelectedMembers.Count > 0)
                            {
                                // A single member is inserted as is; several are joined with ", "
                                // between braces.
                                string mdx = ms.SelectedMembers.Count == 1
                                    ? ms.SelectedMembers[0]
                                    : ms.SelectedMembers.Join(", ", "{", "}");

                                // Nothing is inserted when no editor is current or the current one
                                // is disabled.
                                if (_currentEditor != null && _currentEditor.Enabled)
                                {
                                    _currentEditor.AddMdx(mdx);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Ensures the collection has a settings object, creating a blank one if missing, and wraps
        /// it in a view model; when those settings are empty it asks the view model to auto-detect
        /// them.
        /// </summary>
        private void InitSettings()
        {
            if (_connScripts!.Settings == null)
            {
                _connScripts.Settings = new(); //Create a blank set of settings initially, so we have somehting there already
            }

            var settingsViewModel = new SessionCalculationSettingsViewModel(_connectionsCombobox.SelectedItem, _connScripts.Settings);

            if (settingsViewModel.CalcSettings.IsEmpty)
            {
                //Detect the current settings from the destination set on the server, if we don't have any current settings stored already
                settingsViewModel.AutoDetectSettings();
            }
        }

        /// <summary>
        /// Opens the settings editor for the selected connection and its settings; UpdateToolbar
        /// creates those settings whenever it enables this button.
        /// </summary>
        private void EditSettings(object sender, EventArgs e)
        {
            //_connScripts.Settings should be Initiliazed via InSettings above upon connection change
            FormExtensions.ShowDialog<ISessionCalculationSettingsEditor>(f => f.SetContext(_connectionsCombobox.SelectedItem, _connScripts!.Settings!));
        }

        /// <summary>
        /// Copy unique name and copy caption need only a selected node. Copy expression needs a
        /// member node whose Expression is not empty; for any other node ?. gives null, and null ==
        /// false is false, so the item is disabled.
        /// </summary>
        private void _mdCtxMenu_Popup(object sender, EventArgs e)
        {
            OlapTreeNode node = _membersTreeView.SelectedNode;
            if (node != null)
            {
                _mdUnMnuItem.Enabled = _mdCapMnuItem.Enabled = true;
                _mdExprMnuItem.Enabled = (node.NodeBuilder as MemberNode)?.Expression.IsNullOrEmpty() == false;
            }
            else
            {
                _mdUnMnuItem.Enabled = _mdCapMnuItem.Enabled = _mdExprMnuItem.Enabled = false;
            }
        }

        private void _mdUnMnuItem_Click(object sender, EventArgs e)
        {
            OlapTreeNode node = _membersTreeView.SelectedNode;
            if (node != null)
            {
                SetClipboardText(node.UniqueName);
            }
        }

        private void _mdCapMnuItem_Click(object sender, EventArgs e)
        {
            OlapTreeNode node = _membersTreeView.SelectedNode;
            if (node != null)
            {
                SetClipboardText(node.Caption);
            }
        }

        private void _mdExprMnuItem_Click(object sender, EventArgs e)
        {
            OlapTreeNode node = _membersTreeView.SelectedNode;
            if (node != null && (node.NodeBuilder as MemberNode) is { } mNode)
            {
                SetClipboardText(mNode.Expression);
            }
        }

        /// <summary>
        /// Name copy is enabled only when the node has a DAX name, caption copy for any DAX node,
        /// and expression copy only for measure nodes.
        /// </summary>
        private void _tabCtxMenu_Popup(object sender, EventArgs e)
        {
            TabularMetadataTree.DaxTreeNode node = _tabularMetadataTree.SelectedNode as TabularMetadataTree.DaxTreeNode;
            if (node != null)
            {
                _tabNameMnuItem.Enabled = !node.DaxName.IsNullOrEmpty();
                _tabCapMnuItem.Enabled = true;
                _tabExprMnuItem.Enabled = node is TabularMetadataTree.MeasureTreeNode;
            }
            else
            {
                _tabExprMnuItem.Enabled = _tabCapMnuItem.Enabled = false;
            }
        }

        private void _tabNameMnuItem_Click(object sender, EventArgs e)
        {
            TabularMetadataTree.DaxTreeNode node = _tabularMetadataTree.SelectedNode as TabularMetadataTree.DaxTreeNode;
            if (node != null)
            {
                SetClipboardText(node.DaxName);
            }
        }

        private void _tabCapMnuItem_Click(object sender, EventArgs e)
        {
            TabularMetadataTree.DaxTreeNode node = _tabularMetadataTree.SelectedNode as TabularMetadataTree.DaxTreeNode;
            if (node != null)
            {
                SetClipboardText(node.Caption);
            }
        }

        /// <summary>
        /// Looks up the measure's column metadata, then finds the server measure whose MEASURE_NAME
        /// equals the column's query-name property and copies its EXPRESSION if it is not empty.
        /// Errors are shown, not thrown.
        /// </summary>
        private void _tabExprMnuItem_Click(object sender, EventArgs e)
        {
            var node = _tabularMetadataTree.SelectedNode as TabularMetadataTree.MeasureTreeNode;
            if (node != null)
            {
                try
                {
                    var conn = _connectionsCombobox.SelectedItem;
                    var meas = _workbookSet.DataEngine.GetTableColumn(conn, node.TableName, node.ColumnName);
                    var measures = _workbookSet.DataEngine.GetMeasures(conn);
                    var daxMeas = measures.FirstOrDefault(m => m["MEASURE_NAME"] == meas["XL3_COLUMN_QUERY_NAME_UD"]);
                    if (daxMeas != null && !daxMeas["EXPRESSION"].IsNullOrEmpty())
                    {
                        SetClipboardText(daxMeas["EXPRESSION"]);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex);
                }
            }
        }

        /// <summary>
        /// Null or empty text is skipped, since Clipboard.SetText throws on both.
        /// </summary>
        private void SetClipboardText(string str)
        {
            if (!str.IsNullOrEmpty())
            {
                Clipboard.SetText(str);
            }
        }
    }
}
