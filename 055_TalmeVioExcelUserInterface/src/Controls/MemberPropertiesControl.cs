/*
 * A Windows Forms control that puts a sortable two-label header and filter checkboxes around a
 * member-properties flow container. SetOlapContext passes the workbook set, connection and
 * hierarchy to the level combo box and the grid, and Clear drops them and disables the control.
 * Each filter handler copies its checkbox or combo state onto the grid and then repopulates it.
 * Header clicks ask the grid to sort, and the grid's sort-changed event underlines the active
 * header. The grid's resize event realigns the headers, and its edit event is raised again from
 * this control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Data;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public partial class MemberPropertiesControl : UserControl
    {
        private WorkbookSet _workbookSet;
        private Data.Connection _connection;
        private Data.ReportDefinition.Dimension _hierarchy;
        /// <summary>
        /// True only inside SetOlapContext, so that checkbox events raised by its own changes, such
        /// as unchecking the level filter, do not repopulate the grid before it has the new
        /// context.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Built on first request by CheckCachedHeaderFonts together with the normal font; the pair
        /// is reused for every later sort change.
        /// </summary>
        private Font _highlightedHeaderFontCache;
        private Font _normalHeaderFontCache;

        public MemberPropertiesControl()
        {
            InitializeComponent();
            // panel1 is AutoSize and panel2 is not, so panel2 takes the height of the checkbox row
            // to keep both bottom strips the same height.
            panel2.Height = panel1.Height;

            _filterPropertiesByLevelCombobox.CloseOnFirstClick = true;
        }

        public bool Initialised { get; set; }

        public event EventHandler PropertiesEdited;
        private void OnPropertiesEdited()
        {
            if (PropertiesEdited != null)
            {
                PropertiesEdited(this, EventArgs.Empty);
            }
        }

        public void SetOlapContext(WorkbookSet workbookSet, Connection connection, Dimension hierarchy)
        {
            // Compares references, so passing the same three objects again keeps the current
            // filters and grid contents as they are.
            if (_workbookSet == workbookSet && _connection == connection && _hierarchy == hierarchy)
            {
                // no need to change
                return;
            }

            _connection = connection;
            _workbookSet = workbookSet;
            _hierarchy = hierarchy;

            // A null in any of the three clears the whole control rather than keeping a partial
            // context.
            if (_workbookSet == null || _connection == null || _hierarchy == null)
            {
                Clear();
            }
            else
            {
                _updating = true;

                // Parent-child hierarchies get no level filter: both controls are disabled and
                // unchecked, and the combo box is not given a context.
                if (_hierarchy.IsParentChild)
                {
                    _filterPropertiesByLevelCheckbox.Enabled = _filterPropertiesByLevelCombobox.Enabled = false;
                    _filterPropertiesByLevelCheckbox.Checked = false;
                }
                else
                {
                    _filterPropertiesByLevelCombobox.Enabled = _filterPropertiesByLevelCheckbox.Enabled = true;
                    _filterPropertiesByLevelCombobox.SetOlapContext(_workbookSet.DataEngine, _connection, _hierarchy.UniqueName, _workbookSet.UserSettings);
                }

                // Overrides the enable on the line above, so the combo box stays disabled unless
                // the level checkbox is already checked.
                CheckPropertiesComboEnabled();
                _propertiesGrid.SetOlapContext(_workbookSet, _connection, _hierarchy);
                // Runs after the grid has its context, because the header widths come from the
                // grid's caption column.
                ResizeHeaders();

                _updating = false;

                Initialised = true;
                this.Enabled = true;
            }
        }
        /// <summary>
        /// Resets only the context and the grid; checkbox states and the combo box selection are
        /// kept for the next context.
        /// </summary>
        public void Clear()
        {
            _workbookSet = null;
            _connection = null;
            _hierarchy = null;
            _propertiesGrid.Clear();
            Initialised = false;
            this.Enabled = false;
        }

        #region Format_properties

        public bool GroupPropertiesByName
        {
            get { return _propertiesGrid.GroupPropertiesByName; }
            // Each set repopulates the grid, even when the value has not changed.
            set
            {
                _propertiesGrid.GroupPropertiesByName = value;
                _propertiesGrid.RepopulatePropertiesControl();
            }
        }
        #endregion

        #region Show_selected_properties

        private void _showSelectedPropertiesOnlyCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            if (_updating || _hierarchy == null)
            {
                return;
            }

            _propertiesGrid.ShowSelectedPropertiesOnly = _showSelectedPropertiesOnlyCheckbox.Checked;
            _propertiesGrid.RepopulatePropertiesControl();
        }

        #endregion

        #region Show_system_properties

        /// <summary>
        /// Uses Click, which fires for user clicks after Checked has toggled, so the value read
        /// here is already the new state.
        /// </summary>
        private void _showSystemPropertiesCheckbox_Click(object sender, EventArgs e)
        {
            if (_updating || _hierarchy == null)
            {
                return;
            }

            _propertiesGrid.ShowSystemProperties = _showSystemPropertiesCheckbox.Checked;
            _propertiesGrid.RepopulatePropertiesControl();
        }

        #endregion

        #region Filter_Properties_by_level

        private void CheckFilterPropertiesByLevelProperties(object sender, EventArgs e)
        {
            CheckFilterPropertiesByLevelProperties();
        }

        private void CheckFilterPropertiesByLevelProperties()
        {
            if (_updating || _hierarchy == null)
            {
                return;
            }

            // When the checkbox is checked, the grid gets the combo box's UniqueName; otherwise it
            // gets null.
            _propertiesGrid.ShowPropertiesForLevel = _filterPropertiesByLevelCheckbox.Checked ? _filterPropertiesByLevelCombobox.UniqueName : null ;
            _propertiesGrid.RepopulatePropertiesControl();
        }

        private void OnFilterPropertiesByLevelCheckboxChanged(object sender, EventArgs e)
        {
            if (_updating || _hierarchy == null)
            {
                return;
            }

            // The checkbox is disabled for parent-child hierarchies, so a change here has nothing
            // to apply.
            if (_hierarchy.IsParentChild)
            {
                return;
            }

            CheckPropertiesComboEnabled();
            CheckFilterPropertiesByLevelProperties();
        }

        /// <summary>
        /// Reads _hierarchy.IsParentChild without a null check; both callers only reach it with a
        /// hierarchy set.
        /// </summary>
        private void CheckPropertiesComboEnabled()
        {
            if (_hierarchy.IsParentChild)
            {
                return;
            }

			_filterPropertiesByLevelCombobox.Enabled = _filterPropertiesByLevelCheckbox.Checked;
        }

        #endregion

        #region Field_headers
        /// <summary>
        /// Toggles the caption sort: CaptionAscending becomes CaptionDescending, and any other
        /// state, including a level sort, becomes CaptionAscending.
        /// </summary>
        private void _captionLabel_Click(object sender, EventArgs e)
        {
            switch (_propertiesGrid.MemberPropertySortType)
            {
                case MemberPropertySortType.CaptionAscending:
                    _propertiesGrid.SortMemberProperties(MemberPropertySortType.CaptionDescending);
                    break;

                default:
                    _propertiesGrid.SortMemberProperties(MemberPropertySortType.CaptionAscending);
                    break;
            }
        }

        /// <summary>
        /// The first click on the level header sorts descending; only LevelDescending switches to
        /// LevelAscending.
        /// </summary>
        private void _levelLabel_Click(object sender, EventArgs e)
        {
            switch (_propertiesGrid.MemberPropertySortType)
            {
                case MemberPropertySortType.LevelDescending:
                    _propertiesGrid.SortMemberProperties(MemberPropertySortType.LevelAscending);
                    break;

                default:
                    _propertiesGrid.SortMemberProperties(MemberPropertySortType.LevelDescending);
                    break;
            }
        }

        private Font GetHighlightedHeaderFont()
        {
            CheckCachedHeaderFonts();

            return _highlightedHeaderFontCache;
        }
        private Font GetNormalHeaderFont()
        {
            CheckCachedHeaderFonts();

            return _normalHeaderFontCache;
        }

        /// <summary>
        /// Uses the highlighted font as the cache flag and fills both fonts together from the
        /// caption label's font at that moment.
        /// </summary>
        private void CheckCachedHeaderFonts()
        {
            if (_highlightedHeaderFontCache == null)
            {
                _normalHeaderFontCache = _captionLabel.Font;
                _highlightedHeaderFontCache = new Font(_captionLabel.Font, FontStyle.Underline);
            }
        }

        /// <summary>
        /// Underlines the header of the column being sorted and shows the other one in the normal
        /// font; any unlisted sort type shows both headers normal.
        /// </summary>
        private void _propertiesGrid_PropertySortDirectionChanged(object sender, EventArgs e)
        {
            switch (_propertiesGrid.MemberPropertySortType)
            {
                case MemberPropertySortType.CaptionAscending:
                case MemberPropertySortType.CaptionDescending:
                    _captionLabel.Font = GetHighlightedHeaderFont();
                    _levelLabel.Font = GetNormalHeaderFont();
                    break;

                case MemberPropertySortType.LevelAscending:
                case MemberPropertySortType.LevelDescending:
                    _captionLabel.Font = GetNormalHeaderFont();
                    _levelLabel.Font = GetHighlightedHeaderFont();
                    break;

                default:
                    _captionLabel.Font = _levelLabel.Font = GetNormalHeaderFont();
                    break;
            }
        }

        #endregion

        #region Sizing

        private void ResizeHeaders(object sender, EventArgs e)
        {
            ResizeHeaders();
        }
        private void ResizeHeaders()
        {
            // Skips resizing while the grid reports no positive caption width. For example, with
            // width 200 and the caption at left 65, the level label moves to 65 + 200 + 6 = 271.
            if (_propertiesGrid.CaptionColumnWidth > 0)
            {
                _captionLabel.Width = _propertiesGrid.CaptionColumnWidth;
                _levelLabel.Left = _captionLabel.Left + _captionLabel.Width + 6;
            }
        }
        #endregion

        #region Edit_properties

        /// <summary>
        /// Raises this control's own PropertiesEdited event with this control as the sender,
        /// instead of the grid.
        /// </summary>
        private void _propertiesGrid_PropertiesEdited(object sender, EventArgs e)
        {
            OnPropertiesEdited();
        }

        #endregion
    }
}
