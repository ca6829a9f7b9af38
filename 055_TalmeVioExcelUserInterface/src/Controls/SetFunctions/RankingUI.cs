/*
 * Edits a Ranking set function in a user control. InitControl copies the ranking's direction,
 * count, zero and null filters, rank type and slice into the controls, and AcceptChanges writes
 * them back into the same Ranking object. InitControl must run first, because AcceptChanges relies
 * on the ranking, workbook set, connection and measures hierarchy it stores. The measure to rank
 * by is one of four radio buttons. Because these sit in different containers, WinForms does not
 * group them, so the CheckedChanged handlers keep them mutually exclusive by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View.DataView;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.SetFunctions
{
	/// <summary>
	/// Summary description for RankingUI.
	/// </summary>
	public partial class RankingUI : UserControl
	{
		private Data.ReportDefinition.Report m_oBaseReport;
		private Ranking m_oRanking;
		private WorkbookSet m_oWorkbookSet;
		private Data.Connection m_oConnection;
		/// <summary>
		/// Unique name of the cube's measures hierarchy, read once in InitControl. It is used to
		/// build the measures dimension and to filter that hierarchy out of the slice.
		/// </summary>
		private string m_MeasuresHierarchy;
		private string m_savedRankingXml;
		/// <summary>
		/// Stays null unless SetCustomMeasures runs, which needs a report context with exactly one
		/// calculated-measure hierarchy.
		/// </summary>
		private string _customMeasureHierarchy;

		// The height of the filter options area (at the bottom of the control).
		private const int FilterOptsHeight = 30;

		/// <summary>
		/// Construct the default Ranking formula UI
		/// </summary>
		public RankingUI()
		{
			InitializeComponent();
			// Going through the setter also resizes groupBox3 to leave room for the filter
			// checkboxes.
			AllowFilterOptions = true;
		}

		/// <summary>
		/// Default to true.
		/// </summary>
		[DefaultValue(true)]
		public bool AllowFilterOptions
		{
			get { return chkExcludeZero.Visible; }
			set
			{
				chkExcludeZero.Visible = _excludeNullsCheckbox.Visible = value;
				// Example: with Height 316 and groupBox3.Top 84, the box gets 316 - 84 - 30 = 202
				// when the options show, and 232 when they are hidden.
				groupBox3.Height = Height - groupBox3.Top - (value ? FilterOptsHeight : 0);
			}
		}

		/// <summary>
		/// Initialise the control
		/// </summary>
		/// <param name="oRanking">The ranking object underlying the report expression</param>
		/// <param name="oWorkbookSet"></param>
		/// <param name="oConnection">The connection for the target query</param>
		/// <param name="oBaseReport">The base dimensionality of the function, </param>
		/// <param name="oBaseDim"></param>
		public void InitControl(Ranking oRanking, WorkbookSet oWorkbookSet, Data.Connection oConnection, Data.ReportDefinition.Report oBaseReport, Data.ReportDefinition.Dimension oBaseDim, ReportContext repContext = null)
		{
		    ddlbMeasure.CloseOnFirstClick = true;

			m_oBaseReport = oBaseReport;
			m_oRanking = oRanking;
			m_oWorkbookSet = oWorkbookSet;
			m_oConnection = oConnection;
			m_MeasuresHierarchy = m_oWorkbookSet.DataEngine.GetCubeProp(m_oConnection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			m_savedRankingXml = oRanking.Xml;
		    // Captured before the slice is edited. An empty saved slice later makes the custom
		    // measure the default choice in SetCustomMeasures.
		    var originalSliceCount = oRanking.Slice.Count;

		    rngIsTop.InitExcelRangePicker(oWorkbookSet);
			// A BoolRangeVariable means the direction is read from a worksheet range. Otherwise
			// the fixed boolean selects Top or Bottom.
			if (oRanking.IsTop is BoolRangeVariable)
			{
				rdoIsTopRange.Checked = true;
				rngIsTop.SetSelection(((BoolRangeVariable)oRanking.IsTop).Range);
				rngIsTop.Enabled = true;
			}
			else
			{
				if (oRanking.IsTop.Value)
				{
					rdoTop.Checked = true;
				}
				else
				{
					rdoBottom.Checked = true;
				}
				rngIsTop.Enabled = false;
			}

			numCount.InitExcelRangePicker(oWorkbookSet, oRanking.Count);

			// This runs after the direction radios, because checking Bottom fires a handler that
			// ticks exclude-nulls. Setting the checkboxes here lets the saved values win.
			chkExcludeZero.Checked = oRanking.ExcludeZeroes;
			_excludeNullsCheckbox.Checked = oRanking.ExcludeNulls;

			sliceSlice.InitSlice(oWorkbookSet, oConnection);
			ddlbMeasure.SetOlapContext(oWorkbookSet.DataEngine, oConnection, m_MeasuresHierarchy, oWorkbookSet.UserSettings, null);

			// Set the slice values
			DimensionCollection dimensions = new DimensionCollection("dimensions");
			dimensions.AddRange(oRanking.Slice);

            // Add the report dimensions that are not in the existing function expression
            Data.ReportDefinition.DimensionCollection reportDims = oBaseDim != null && oBaseReport != null ? oBaseReport.Axes[oBaseDim.Dimensions.Axis.ID == Axes.Rows ? Axes.Columns : Axes.Rows].Dimensions : null;
            if (reportDims != null)
			{
                foreach (Data.ReportDefinition.Dimension oDim in reportDims)
				{
					if (dimensions.Exists(rankdim => rankdim.UniqueName == oDim.UniqueName) == false)
					{
						Data.ReportDefinition.Dimension oNewDim = m_oWorkbookSet.DataEngine.InitDimension(m_oConnection, oDim.UniqueName);
						oNewDim.MemberSelections.Add(new MemberSelection(new DefaultMember(), MemberSelectionType.Member, 0));
						dimensions.Add(oNewDim);
					}
				}
			}

			Data.ReportDefinition.Dimension measuresDim = dimensions.FirstOrDefault(dim => dim.DimensionType == DimensionTypes.Measures);

			bool bReplaced = false;
			// Set up measure controls
			if (measuresDim == null || measuresDim.MemberSelections.Exists(sel => sel.Item is CurrentMember))
			{
				rdoCurrentMeasure.Checked = true;
				bReplaced = true;
			}
			else if (measuresDim != null)
			{
				if (measuresDim.MemberSelections.Count > 0 && measuresDim.MemberSelections.First().Item is RangeSelectionItem == false)
				{
					SelectionItem item = measuresDim.MemberSelections.First().Item;
					ddlbMeasure.SetSelectionItem(item);
					if (item is DefaultMember)
					{
						ddlbMeasure.Text = item.ToString();
					}
					if (dimensions.Count == 1)
					{
						bReplaced = true;
						rdoThisMeasure.Checked = true;
					}
					else
					{
						rdoMeasureInSlice.Checked = true;
					}
				}
				else
				{
					rdoMeasureInSlice.Checked = true;
				}
			}
			// When a radio already represents the measure, the measures dimension is dropped from
			// the slice editor. AcceptChanges rebuilds it from the radio instead.
			if (measuresDim != null && bReplaced)
			{
				dimensions.Remove(measuresDim);
			}
			sliceSlice.Slice = dimensions;

            ddlbType.Items.Clear();
            // Lists every RankByTypes value and selects the one matching the ranking. If none
            // matches, SelectedIndex stays at -1.
            foreach (Ranking.RankByTypes type in System.Enum.GetValues(typeof(Ranking.RankByTypes)))
            {
                ddlbType.Items.Add(DropDownWrapperItemHelper.Create(type));
                if (type == oRanking.RankBy)
                {
                    ddlbType.SelectedIndex = ddlbType.Items.Count - 1;
                }
            }

			// Syncs the combos' enabled state with whichever radio was checked above.
			UpdateLayout();

            // GetCalculatedMembers
		    if (repContext != null)
		    {
		        var allMeasuresHierarchies = repContext.GetCalculatedMembers(m_oWorkbookSet.DataEngine, m_oWorkbookSet.GetWorkbook());
		        // A null result or several hierarchies leaves rankCustomPanel hidden, as set in
		        // the designer.
		        if (allMeasuresHierarchies?.Count == 1) // Out of scope for multiple measures hierarchies
		        {
                    var measureHierarchy = allMeasuresHierarchies.First();
                    SetCustomMeasures(measureHierarchy.Key, measureHierarchy.Value, originalSliceCount);
                }
            }
		}

		private void SetCustomMeasures(string hierarchy, List<KeyValuePair<string, string>> customMeasures, int originalSliceCount)
		{
		    _customMeasureHierarchy = hierarchy;
		    bool selectionNotFound;
		    SetFunctionCommon.SetupCustomMeasures(cboCustomMeasure, customMeasures, m_oRanking.Slice, out selectionNotFound);
		    var customMeasuresAvailable = cboCustomMeasure.Items.Count > 0;
		    // Checking this radio unchecks the others through its handler. Setting it false just
		    // returns early in UncheckOtherRadios.
		    rdoCustomMeasure.Checked = (customMeasuresAvailable && (selectionNotFound || originalSliceCount == 0));
		    rankCustomPanel.Visible = customMeasuresAvailable;
        }

        /// <summary>False hides the measure choice when the caller fixes the measure.</summary>
        public bool ShowMeasure
        {
            // Only the combo is hidden; rdoThisMeasure stays visible.
            get { return ddlbMeasure.Visible; }
            set { ddlbMeasure.Visible = value; }
        }

        /// <summary>
        /// Update Ranking formula when OK is pushed
        /// </summary>
        public void AcceptChanges()
        {
            m_oRanking.Count = numCount.Value;

            if (rdoIsTopRange.Checked)
            {
                // The range's value decides the direction at run time, with "top" and "bottom"
                // passed as the two labels.
                m_oRanking.IsTop = new BoolRangeVariable(rngIsTop.SelectionRange, "top", "bottom");
            }
            else
            {
                m_oRanking.IsTop = new BoolVariable(rdoTop.Checked);
            }

            m_oRanking.ExcludeZeroes = chkExcludeZero.Checked;
            m_oRanking.RankBy = DropDownWrapperItemHelper.GetSelectedValue<Ranking.RankByTypes>(ddlbType);
            m_oRanking.ExcludeNulls = _excludeNullsCheckbox.Checked;

            // Set measure
            Data.ReportDefinition.Dimension measuresDim = m_oWorkbookSet.DataEngine.InitDimension(m_oConnection, m_MeasuresHierarchy);
            // The slice is rebuilt from scratch: first an optional measures dimension for the
            // current or single measure, then the dimensions chosen below.
            m_oRanking.Slice.Clear();

            IEnumerable<Data.ReportDefinition.Dimension> chosenSlice;

            if (rdoCurrentMeasure.Checked)
            {
                // All measures - know this is the first item so no need to allow assigning new dims
                measuresDim.MemberSelections.Add(new MemberSelection(new Data.ReportDefinition.CurrentMember(), MemberSelectionType.Member, 0));
                m_oRanking.Slice.Add(measuresDim);
            }
            else if (rdoThisMeasure.Checked)
            {
                // Single measure
                MemberSelection oSelItem = ddlbMeasure.GetMemberSelection();
                // With nothing picked in the combo, no measures dimension is added.
                if (oSelItem != null)
                {
                    measuresDim.MemberSelections.Add(oSelItem);
                    m_oRanking.Slice.Add(measuresDim);
                }
            }
            // Both current-measure and this-measure fall through to the final else. That else
            // strips the measures hierarchy so it is not added twice. Example: current measure
            // with editor slice [Time, Measures] gives [Measures(current), Time].
            if (rdoMeasureInSlice.Checked)
            {
                // Using existing measure
                chosenSlice = sliceSlice.Slice;
            }
            else if (rdoCustomMeasure.Checked)
            {
                // The shared helper builds the slice from the custom measure combo's selection and
                // the stored hierarchy.
                chosenSlice = SetFunctionCommon.GetCustomSlice(m_oWorkbookSet.DataEngine, m_oConnection, _customMeasureHierarchy, cboCustomMeasure);
            }
            else
            {
                // All measures - only include the other dims on the rows/columns.
                chosenSlice = sliceSlice.Slice.Where(dim => dim.UniqueName != m_MeasuresHierarchy);
            }

            m_oRanking.Slice.AddRange(chosenSlice);
        }
        
	    /// <summary>
	    /// Each combo is editable only while its own radio is checked.
	    /// </summary>
	    private void UpdateLayout()
	    {
	        ddlbMeasure.Enabled = rdoThisMeasure.Checked;
	        cboCustomMeasure.Enabled = rdoCustomMeasure.Checked;
	    }

		private void rdoThisMeasure_CheckedChanged(object sender, EventArgs e)
		{
			UncheckOtherRadios(rdoThisMeasure);
			UpdateLayout();
		}

		private void rdoMeasureInSlice_CheckedChanged(object sender, EventArgs e)
		{
			UncheckOtherRadios(rdoMeasureInSlice);
			UpdateLayout();
		}

		private void rdoCurrentMeasure_CheckedChanged(object sender, EventArgs e)
		{
			UncheckOtherRadios(rdoCurrentMeasure);
			UpdateLayout();
		}

        private void rdoCustomMeasure_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadios(rdoCustomMeasure);
            UpdateLayout();
        }

        /// <summary>
        /// Each handler fires on both check and uncheck. The uncheck events raised here re-enter
        /// this method and return at the guard, so no recursion chain forms.
        /// </summary>
        private void UncheckOtherRadios(object sender)
	    {
	        var selectedRadio = (RadioButton) sender;
	        if (selectedRadio.Checked == false)
	        {
	            // Not able to uncheck a radio
                return;
	        }
            var radios = new[] {rdoCurrentMeasure, rdoMeasureInSlice, rdoThisMeasure, rdoCustomMeasure};
            foreach (var radio in radios)
            {
                if (radio != selectedRadio)
                {
                    radio.Checked = false;
                }
            }
        }

		#region Event handlers
        /// <summary>
        /// Choosing Bottom ticks exclude-nulls. Leaving Bottom does not untick it again.
        /// </summary>
        private void rdoBottom_CheckedChanged(object sender, EventArgs e)
		{
			if (rdoBottom.Checked)
			{
				_excludeNullsCheckbox.Checked = true;
			}
            rdoTopBottom_CheckedChanged(sender, e);
		}
        private void rdoTop_CheckedChanged(object sender, EventArgs e)
        {
            rdoTopBottom_CheckedChanged(sender, e);
        }

        private void rdoIsTopRange_CheckedChanged(object sender, EventArgs e)
        {
            rdoTopBottom_CheckedChanged(sender, e);
        }

	    /// <summary>
	    /// All three direction radios route here, so the range picker is enabled only while the
	    /// range option is checked.
	    /// </summary>
	    private void rdoTopBottom_CheckedChanged(object sender, EventArgs e)
	    {
	        rngIsTop.Enabled = rdoIsTopRange.Checked;
	    }
		#endregion

	}
}
