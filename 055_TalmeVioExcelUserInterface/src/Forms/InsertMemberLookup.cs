/*
 * A dialog that writes member lookups from a data connection into worksheet cells, either as new
 * cells or by rewriting an existing formula. InitInsertMemberLookup must run first: it stores the
 * workbook set and workbook, loads the connections, and builds a report for the selected
 * connection. The hierarchy picker and the dimension control both work from that shared report.
 * EditExisting reads the target cell's formula arguments back into member selections on that
 * report and hides the insert-only controls. ApplyChanges runs the report with the chosen
 * hierarchy on rows, then either fills consecutive cells one member at a time or writes a single
 * formula listing the members.
 */
using System;
using System.Collections.Generic;

using XL3 = TalmeVio.Excel.Model;

using System.ComponentModel;
using System.Windows.Forms;
using System.Linq;

using TalmeVio.Resources;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.View.Formulae;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public class InsertMemberLookup : BaseForm 
	{
		#region member variables

		private XL3.WorkbookSet m_oWorkbookSet;
		private XL3.Workbook m_oWorkbook;
        /// <summary>
        /// Rebuilt by UpdateDimensionDDLB each time the selected connection changes, so any member
        /// selections made against the previous connection are lost; it stays null until a
        /// connection is selected.
        /// </summary>
        private TalmeVio.Data.ReportDefinition.Report m_oReport = null;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button butOK;
		private System.Windows.Forms.Button butCancel;
		private System.Windows.Forms.CheckBox chkInsertText;
		private System.Windows.Forms.RadioButton rdoTopBottom;
		private System.Windows.Forms.RadioButton rdoLeftRight;
		private System.Windows.Forms.Label label2;
		private TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker oDestRange;
		private System.Windows.Forms.Label label3;
		private HierarchyTreeViewComboBoxWithMeasureGroup ddlbDimension;
		private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
		private System.Windows.Forms.Panel panelDirection;
		private TalmeVio.Excel.UserInterface.Controls.DimensionControl oDimUI;
		private ConnectionsComboBox ddlbConnection;
		private System.Windows.Forms.Panel panelInsertNew1;

		private System.ComponentModel.IContainer components = null;

		#endregion

		protected override string HelpUrl
		{
			get
			{
				return @"https://help.example/insert-value-ce05fd10-d734-44f4-9728-0b6be2863389";
			}
		}

		#region Constructor
		/// <summary>
		/// The dimension control is sized to the flow panel here because ClientSizeChanged only
		/// keeps it sized after later resizes.
		/// </summary>
		public InsertMemberLookup()
		{
			InitializeComponent();
            ddlbDimension.CloseOnFirstClick = true;
            UpdateDimUISize();
			UpdateForm( this );
		}

		#endregion

        /// <summary>
        /// When set, ApplyChanges writes one formula holding every member into the destination
        /// instead of filling one cell per member.
        /// </summary>
        private bool m_blnEditExising = false;
        #region EditExisting
        /// <summary>
        /// Expects the target formula's arguments in order: connection index, hierarchy name, then
        /// one or more member locations.
        /// </summary>
        public void EditExisting(XL3.Range oTarget, string strFunction)
        {
            //call init first
            m_blnEditExising = true;
            // Only for this function name is the hierarchy name normalised and a quoted first
            // location split into a comma-separated member list.
            bool blnEditFlexMember = strFunction == "XL3MemberLookup" ? true : false;


            oDestRange.SetSelection(oTarget);

            SpreadsheetCommon oSSC = m_oWorkbook.QueryEngine.SpreadsheetCommon;
            string strMember = "";
            //Connection
            {
                // The argument may be a cell reference or an expression, so it is evaluated before
                // parsing; int.Parse throws if the result is not an integer, and the number is
                // used as an index into the workbook's connections.
                strMember = oSSC.ParseFormulaArgument(oTarget.Formula, strFunction, 0);
                strMember = m_oWorkbookSet.GetWorksheet().EvaluateValue(strMember).ToString();
                int intConnection = int.Parse(strMember);
                ddlbConnection.SelectedItem = m_oWorkbookSet.GetWorkbook().Connections[intConnection];
                // Rebuilds m_oReport for that connection, which FindDimension below depends on.
                UpdateDimensionDDLB();
            }
            
            


            strMember = oSSC.ParseFormulaArgument(oTarget.Formula, strFunction, 1);
            strMember = m_oWorkbookSet.GetWorksheet().EvaluateValue(strMember).ToString();

            if(blnEditFlexMember)
            {
                strMember = m_oWorkbookSet.DataEngine.FixHierarchyName( ddlbConnection.SelectedItem, strMember );
            }

            Dimension oDim = m_oReport.FindDimension( strMember );

            this.Text = TextResources.GetString( "EditMemberLookup" );

            oDimUI.SingleMembersOnly = true;
            oDimUI.ShowAdvancedTab = false;
            chkInsertText.Visible = false;
            rdoLeftRight.Visible = false;
            rdoTopBottom.Visible = false;
            panelDirection.Visible = false;
            panelInsertNew1.Visible = false;
            // The flow panel is anchored top and bottom, so shrinking the form would also shrink
            // it; its height is saved here and restored after the form loses the hidden panel's
            // height and the panel moves up into its place.
            int intMyHeight = flowLayoutPanel1.Height;
            flowLayoutPanel1.Top = panelInsertNew1.Top;
            Height -= panelInsertNew1.Height;
            flowLayoutPanel1.Height = intMyHeight;
            UpdateDimUISize();
            int intLocationIndex = 2;
            // Location arguments start at index 2; the post-increment leaves the index at 3 for
            // the next argument.
            string strLoc = oSSC.ParseFormulaArgument( oTarget.Formula, strFunction, intLocationIndex++ );

            int intIndex = 0;
            string[] strValueAsLocations = new string[ 0 ];
            bool blnQuotedString = false;
            if( blnEditFlexMember && strLoc.StartsWith( "\"" ) )
            {
                strValueAsLocations = strLoc.Split( new char[] {','} );
                // Later pieces lose their leading quote in the split, so one is prepended again
                // where they are read, sending them through the quoted-member branch.
                strLoc = strValueAsLocations[ intIndex++ ];
                blnQuotedString = true;
            }

            List< string > listInvalidMembers = new List< string >();
            // Runs until the next location is null or empty; each pass adds at most one root
            // selection to the dimension.
            while( !string.IsNullOrEmpty( strLoc ) )
            {
                strLoc = strLoc.Trim();
                if( strLoc.StartsWith( "\"" ) )
                {
                    // A quoted location is a member name: it is evaluated to its string, and a
                    // MetadataException from InitMember records the name for the warning instead
                    // of stopping the load.
                    strLoc = oTarget.Worksheet.EvaluateValue(strLoc) as string;
                    Member oMemberLookup;
                    try
                    {
                        oMemberLookup = m_oWorkbookSet.DataEngine.InitMember( m_oReport.Connection, strLoc );
                    }
                    catch( MetadataException )
                    {
                        listInvalidMembers.Add( strLoc );
                        oMemberLookup = null;
                    }

                    if( oMemberLookup != null )
                        oDim.MemberSelections.Add( new MemberSelection( oMemberLookup, MemberSelectionType.Root, 0 ) );
                }
                else
                {
                    // An unquoted location is a cell reference; it is stored as a range selection,
                    // and a reference that evaluates to no range is skipped silently.
                    XL3.Range oRange = (XL3.Range)oTarget.Worksheet.EvaluateRange(strLoc);

                    if( oRange != null)
                        oDim.MemberSelections.Add( new MemberSelection( new TalmeVio.Model.RangeSelectionItem(oRange), MemberSelectionType.Root, 0 ) );
                }

                // XL3FlexMember takes one location, so the loop ends after the first pass.
                if( strFunction == "XL3FlexMember" )
                {
                    strLoc = "";
                }
                else if( blnQuotedString )
                {
                    // GetUpperBound(0) is the last index, so three pieces end the loop once
                    // intIndex reaches 3.
                    if( intIndex > strValueAsLocations.GetUpperBound( 0 ) )
                        strLoc = null;
                    else
                        strLoc = "\"" + strValueAsLocations[ intIndex++ ];
                }
                else
                {
                    strLoc = oSSC.ParseFormulaArgument( oTarget.Formula, strFunction, intLocationIndex++ );
                }
            }

            if( listInvalidMembers.Count > 0 )
            {
                string strAllIinvalidMembers = string.Join( "\r\n", listInvalidMembers.ToArray() );
                MessageBox.Show( string.Format( TextResources.GetString( "invalidMembersLoadedFormat" ), strAllIinvalidMembers ), MessageBoxButtons.OK, MessageBoxIcon.Warning );
            }

            // Setting the hierarchy name before UpdateDimensionUI makes the dimension control load
            // that report dimension, which now holds the selections just added.
            ddlbDimension.UniqueName = oDim.UniqueName;
            this.UpdateDimensionUI();

        }
		#endregion

		#region InitInsertMemberLookup
		public void InitInsertMemberLookup(XL3.WorkbookSet oWorkbookSet, XL3.Workbook oWorkbook)
		{
			m_oWorkbookSet = oWorkbookSet;
			m_oWorkbook = oWorkbook;
            m_blnEditExising = false;

			oDestRange.InitExcelRangePicker(oWorkbookSet);

            ddlbConnection.DataEngine = m_oWorkbookSet.DataEngine;
			ddlbConnection.Connections = oWorkbookSet.GetWorkbook().Connections;

            this.UpdateDimensionDDLB();

		}
		#endregion

        /// <summary>
        /// Without a selected connection nothing is rebuilt, and the previous report and dimension
        /// control stay as they were.
        /// </summary>
        private void UpdateDimensionDDLB()
        {
            if (ddlbConnection.SelectedItem != null)
            {
                this.ddlbDimension.SetOlapContext(this.m_oWorkbookSet.DataEngine, ddlbConnection.SelectedItem, this.m_oWorkbookSet.UserSettings);

                this.m_oReport = this.m_oWorkbookSet.DataEngine.BuildReport(ddlbConnection.SelectedItem, false);

                UpdateDimensionUI();
            }
        }

        private void UpdateDimensionUI()
        {
            // Both a connection and a hierarchy are needed; otherwise the dimension control is
            // cleared rather than left showing the old dimension.
            if (ddlbConnection.SelectedItem != null && !string.IsNullOrEmpty(ddlbDimension.UniqueName)) 
                 this.oDimUI.InitDimension(this.m_oWorkbookSet, this.m_oWorkbook, ddlbConnection.SelectedItem, m_oReport.FindDimension(ddlbDimension.UniqueName), m_oReport);
            else
                this.oDimUI.Clear();
        }

        private void ddlbConnection_SelectedItemChanged(object sender, CustomItemComboBox<Data.Connection>.ItemEventArgs e)
        {
            UpdateDimensionDDLB();
        }

		#region ApplyChanges
        public void ApplyChanges()
        {
            ApplyChanges(null);
        }

		/// <summary>
		/// strFunction only names the function written in edit mode; null or empty falls back to
		/// XL3Member.
		/// </summary>
		public void ApplyChanges(string strFunction)
		{
            // Does nothing unless a report, a hierarchy and a connection are all present.
            if (m_oReport != null && !string.IsNullOrEmpty(ddlbDimension.UniqueName) && ddlbConnection.SelectedItem != null)
            {
                Dimension oDim = m_oReport.FindDimension(ddlbDimension.UniqueName);
                // Putting the dimension on the row axis lets the member reader return its resolved
                // members under Axes.Rows.
                oDim.Move(Axes.Rows);

                MemberReader oMemberReader = new MemberReader();
                m_oWorkbookSet.DataEngine.ExecuteQueryReader(m_oReport, oMemberReader);

                // Taken once here; in insert mode it then moves one cell per member, while in edit
                // mode it stays on the first destination cell.
                Microsoft.Office.Interop.Excel.Range oRange = m_oWorkbookSet.Application.get_Range(oDestRange.SelectionAddress);
                using (new XL3.ExcelHideUpdate(m_oWorkbookSet.Application))
                {
                    List<List<string>> listAxisResults;
                    // True when the query produced row-axis results, which are used unless the
                    // special case below replaces them.
                    bool blnAlreadyFixed = oMemberReader.AxisDimensions.TryGetValue(Axes.Rows, out listAxisResults);

                    //special case - if all member selections are xlselectionitems (i.e. ranges)
                    //then just convert into a static selection (since they typed it in manually)
                    bool blnAllXlMember = false;
                    if (oDim.MemberSelections.Count > 0 && !chkInsertText.Checked && !oDim.MemberSelections.Exists(memsel => !(memsel.Item is TalmeVio.Model.RangeSelectionItem) || memsel.SelectionType != MemberSelectionType.Root))
                    {
                        blnAlreadyFixed = true;
                        blnAllXlMember = true;

                        List<string> listMembers = new List<string>();
                        foreach (MemberSelection memsel in oDim.MemberSelections)
                        {
                            if (memsel.Item is TalmeVio.Model.RangeSelectionItem)
                            {
                                TalmeVio.Model.RangeSelectionItem si = (TalmeVio.Model.RangeSelectionItem)memsel.Item;
                                // Addresses are relative (no dollar signs) and include the sheet
                                // only when the source range lies on a different worksheet from
                                // the destination, so the formula refers to those cells directly.
                                listMembers.Add(si.Range.GetAddress(false, false, si.Range.Worksheet != oDestRange.SelectionRange.Worksheet));

                            }
                        }
                        listAxisResults = new List<List<string>>();
                        listAxisResults.Add(listMembers);
                    }

                    if (blnAlreadyFixed && listAxisResults.Count > 0)
                    {
                        Dictionary<string, string> calculatedAliases = MemberLookupSerialiser.GetCalculations(m_oWorkbookSet.DataEngine, m_oReport.Connection, oDim);
                        string strFormula = "";
                        // Range addresses are written unquoted so the formula reads the cells;
                        // member names are quoted as string literals.
                        string strQuote = (blnAllXlMember) ? "" : "\"";

                        int intMaxNum = 0;
                        // Only the first row-axis list is used.
                        foreach (string strMemberUId in listAxisResults[0])
                        {
                            string strCalcFormula;
                            // Members with a calculated alias are written as that calculation; all
                            // others use their own identifier.
                            if (!calculatedAliases.TryGetValue(strMemberUId, out strCalcFormula))
                            {
                                strCalcFormula = strMemberUId;
                            }
                            if (m_blnEditExising)
                            {
                                // Only the first 28 members go into the formula; with 30 members,
                                // the last two are counted but left out.
                                if (intMaxNum < 28)
                                {
                                    if (!string.IsNullOrEmpty(strFormula))
                                        strFormula += ", ";
                                    string strMember = strQuote + strCalcFormula + strQuote;
                                    strMember = SpreadsheetCommon.MakeStringForFormulaFromQuotedString(strMember);
                                    strFormula += strMember;
                                }
                                intMaxNum++;
                            }
                            else
                            {
                                if (chkInsertText.Checked)
                                {
                                    string strMemberDescription;
                                    try
                                    {
                                        // Falls back to the identifier when the caption lookup
                                        // fails, so a member with bad metadata still fills its
                                        // cell.
                                        strMemberDescription = m_oWorkbookSet.DataEngine.GetMemberProp(ddlbConnection.SelectedItem, strCalcFormula, "MEMBER_CAPTION");
                                    }
                                    catch (MetadataException)
                                    {
                                        strMemberDescription = strCalcFormula;
                                    }

                                    // The leading apostrophe makes the sheet store the caption as
                                    // text, even if it looks like a number or formula.
                                    m_oWorkbookSet.SetValue(oRange, "'" + strMemberDescription);
                                }
                                else
                                {
                                    string strMember = strQuote + strCalcFormula + strQuote;
                                    strMember = SpreadsheetCommon.MakeStringForFormulaFromQuotedString(strMember);
                                    // For connection Id 3, hierarchy [Time] and member M this
                                    // writes =XL3Member(3,"[Time]","M").
                                    m_oWorkbookSet.SetFormula(oRange, "=XL3Member(" + ddlbConnection.SelectedItem.Id.ToString() +
                                        ",\"" + oDim.UniqueName + "\"," + strMember +
                                        ")");
                                }
                                if (rdoTopBottom.Checked)
                                {
                                    // Stops at the sheet's last row or column rather than stepping
                                    // past the edge, so any remaining members are not written.
                                    if (oRange.Row == m_oWorkbookSet.GetMaxRow())
                                        break;
                                    oRange = oRange.get_Offset(1, 0);
                                }
                                else
                                {
                                    if (oRange.Column == m_oWorkbookSet.GetMaxColumn())
                                        break;
                                    oRange = oRange.get_Offset(0, 1);
                                }
                            }
                        }

                        // In edit mode the single formula is written after the loop, once every
                        // member has been added to the argument list.
                        if (m_blnEditExising)
                            m_oWorkbookSet.SetFormula(oRange, "=" + (string.IsNullOrEmpty(strFunction) ? "XL3Member" : strFunction) +
                                "(" + ddlbConnection.SelectedItem.Id.ToString() +
                                ",\"" + oDim.UniqueName + "\"," + strFormula + ")");


                    }
                }
            }
		}
		#endregion

		private void butOK_Click(object sender, EventArgs e)
		{

		}
       

        private void ddlbDimension_SelectionChanged_1(object sender, EventArgs e)
        {
            UpdateDimensionUI();
            
        } 

        /// <summary>
        /// Fills the flow panel's inner width and the height below the control's top; with zero
        /// padding, a 344-high panel and a top of 60 give 284.
        /// </summary>
        private void UpdateDimUISize()
        {
            oDimUI.Width = flowLayoutPanel1.Width - flowLayoutPanel1.Padding.Left - flowLayoutPanel1.Padding.Right;
            oDimUI.Height = flowLayoutPanel1.Height - oDimUI.Top - flowLayoutPanel1.Padding.Top - flowLayoutPanel1.Padding.Bottom;
        }

        private void flowLayoutPanel1_ClientSizeChanged(object sender, EventArgs e)
        {
            UpdateDimUISize();

        }

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out the insert-only panel (location, connection and hierarchy pickers) above a
		/// top-down flow panel holding the text option, the direction choice and the dimension
		/// control, and wires the selection and resize events.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.butOK = new System.Windows.Forms.Button();
			this.butCancel = new System.Windows.Forms.Button();
			this.chkInsertText = new System.Windows.Forms.CheckBox();
			this.rdoTopBottom = new System.Windows.Forms.RadioButton();
			this.rdoLeftRight = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.oDestRange = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
			this.label3 = new System.Windows.Forms.Label();
			this.ddlbDimension = new HierarchyTreeViewComboBoxWithMeasureGroup();
			this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
			this.panelDirection = new System.Windows.Forms.Panel();
			this.oDimUI = new TalmeVio.Excel.UserInterface.Controls.DimensionControl();
			this.ddlbConnection = new ConnectionsComboBox();
			this.panelInsertNew1 = new System.Windows.Forms.Panel();
			this.flowLayoutPanel1.SuspendLayout();
			this.panelDirection.SuspendLayout();
			this.panelInsertNew1.SuspendLayout();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 507);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(9, 100);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(77, 13);
			this.label1.TabIndex = 4;
			this.label1.Text = "insertHierarchy";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// butOK
			// 
			this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.butOK.Location = new System.Drawing.Point(294, 502);
			this.butOK.Name = "butOK";
			this.butOK.Size = new System.Drawing.Size(75, 23);
			this.butOK.TabIndex = 2;
			this.butOK.Text = "OK";
			this.butOK.UseVisualStyleBackColor = true;
			this.butOK.Click += new System.EventHandler(this.butOK_Click);
			// 
			// butCancel
			// 
			this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.butCancel.Location = new System.Drawing.Point(375, 502);
			this.butCancel.Name = "butCancel";
			this.butCancel.Size = new System.Drawing.Size(75, 23);
			this.butCancel.TabIndex = 3;
			this.butCancel.Text = "Cancel";
			this.butCancel.UseVisualStyleBackColor = true;
			// 
			// chkInsertText
			// 
			this.chkInsertText.AutoSize = true;
			this.chkInsertText.Location = new System.Drawing.Point(3, 3);
			this.chkInsertText.Name = "chkInsertText";
			this.chkInsertText.Size = new System.Drawing.Size(72, 17);
			this.chkInsertText.TabIndex = 0;
			this.chkInsertText.Text = "insertText";
			this.chkInsertText.UseVisualStyleBackColor = true;
			// 
			// rdoTopBottom
			// 
			this.rdoTopBottom.AutoSize = true;
			this.rdoTopBottom.Checked = true;
			this.rdoTopBottom.Location = new System.Drawing.Point(0, 2);
			this.rdoTopBottom.Name = "rdoTopBottom";
			this.rdoTopBottom.Size = new System.Drawing.Size(102, 17);
			this.rdoTopBottom.TabIndex = 0;
			this.rdoTopBottom.TabStop = true;
			this.rdoTopBottom.Text = "insertTopBottom";
			this.rdoTopBottom.UseVisualStyleBackColor = true;
			// 
			// rdoLeftRight
			// 
			this.rdoLeftRight.AutoSize = true;
			this.rdoLeftRight.Location = new System.Drawing.Point(189, 0);
			this.rdoLeftRight.Name = "rdoLeftRight";
			this.rdoLeftRight.Size = new System.Drawing.Size(93, 17);
			this.rdoLeftRight.TabIndex = 1;
			this.rdoLeftRight.Text = "insertLeftRight";
			this.rdoLeftRight.UseVisualStyleBackColor = true;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(9, 50);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(86, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "insertConnection";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// oDestRange
			// 
			this.oDestRange.AllowResizeableControlSelection = false;
			this.oDestRange.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.oDestRange.Enabled = false;
			this.oDestRange.Location = new System.Drawing.Point(9, 26);
			this.oDestRange.Name = "oDestRange";
			this.oDestRange.ShowTextbox = true;
			this.oDestRange.Size = new System.Drawing.Size(438, 21);
			this.oDestRange.TabIndex = 1;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(9, 5);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(73, 13);
			this.label3.TabIndex = 0;
			this.label3.Text = "insertLocation";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// ddlbDimension
			// 
			this.ddlbDimension.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.ddlbDimension.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
			this.ddlbDimension.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
			this.ddlbDimension.DropDownHeight = 159;
			this.ddlbDimension.FormattingEnabled = true;
			this.ddlbDimension.IntegralHeight = false;
			this.ddlbDimension.Location = new System.Drawing.Point(9, 121);
			this.ddlbDimension.Name = "ddlbDimension";
			this.ddlbDimension.Size = new System.Drawing.Size(438, 21);
			this.ddlbDimension.TabIndex = 5;
			this.ddlbDimension.SelectionChanged += new System.EventHandler(this.ddlbDimension_SelectionChanged_1);
			// 
			// flowLayoutPanel1
			// 
			this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.flowLayoutPanel1.Controls.Add(this.chkInsertText);
			this.flowLayoutPanel1.Controls.Add(this.panelDirection);
			this.flowLayoutPanel1.Controls.Add(this.oDimUI);
			this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 152);
			this.flowLayoutPanel1.Name = "flowLayoutPanel1";
			this.flowLayoutPanel1.Size = new System.Drawing.Size(453, 344);
			this.flowLayoutPanel1.TabIndex = 1;
			this.flowLayoutPanel1.WrapContents = false;
			this.flowLayoutPanel1.ClientSizeChanged += new System.EventHandler(this.flowLayoutPanel1_ClientSizeChanged);
			// 
			// panelDirection
			// 
			this.panelDirection.Controls.Add(this.rdoTopBottom);
			this.panelDirection.Controls.Add(this.rdoLeftRight);
			this.panelDirection.Location = new System.Drawing.Point(3, 26);
			this.panelDirection.Name = "panelDirection";
			this.panelDirection.Size = new System.Drawing.Size(450, 28);
			this.panelDirection.TabIndex = 14;
			// 
			// oDimUI
			// 
			this.oDimUI.AllowMicroCharts = false;
			this.oDimUI.HideSlicerSelection = true;
			this.oDimUI.HideTabs = false;
			this.oDimUI.Location = new System.Drawing.Point(3, 60);
			this.oDimUI.Name = "oDimUI";
			this.oDimUI.ShowAdvancedTab = false;
			this.oDimUI.ShowDisplayTab = false;
			this.oDimUI.ShowKpis = false;
			this.oDimUI.SingleMembersOnly = false;
			this.oDimUI.Size = new System.Drawing.Size(450, 284);
			this.oDimUI.TabIndex = 1;
			// 
			// ddlbConnection
			// 
			this.ddlbConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.ddlbConnection.Location = new System.Drawing.Point(9, 71);
			this.ddlbConnection.Name = "ddlbConnection";
			this.ddlbConnection.Size = new System.Drawing.Size(438, 21);
			this.ddlbConnection.TabIndex = 3;
			this.ddlbConnection.SelectedItemChanged += new System.EventHandler<CustomItemComboBox<TalmeVio.Data.Connection>.ItemEventArgs>(this.ddlbConnection_SelectedItemChanged);
			// 
			// panelInsertNew1
			// 
			this.panelInsertNew1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.panelInsertNew1.Controls.Add(this.label3);
			this.panelInsertNew1.Controls.Add(this.oDestRange);
			this.panelInsertNew1.Controls.Add(this.ddlbConnection);
			this.panelInsertNew1.Controls.Add(this.label2);
			this.panelInsertNew1.Controls.Add(this.label1);
			this.panelInsertNew1.Controls.Add(this.ddlbDimension);
			this.panelInsertNew1.Location = new System.Drawing.Point(3, 4);
			this.panelInsertNew1.Name = "panelInsertNew1";
			this.panelInsertNew1.Size = new System.Drawing.Size(453, 145);
			this.panelInsertNew1.TabIndex = 0;
			// 
			// InsertMemberLookup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(462, 534);
			this.Controls.Add(this.flowLayoutPanel1);
			this.Controls.Add(this.butCancel);
			this.Controls.Add(this.butOK);
			this.Controls.Add(this.panelInsertNew1);
			this.Name = "InsertMemberLookup";
			this.Text = "InsertMemberLookup";
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.panelInsertNew1, 0);
			this.Controls.SetChildIndex(this.butOK, 0);
			this.Controls.SetChildIndex(this.butCancel, 0);
			this.Controls.SetChildIndex(this.flowLayoutPanel1, 0);
			this.flowLayoutPanel1.ResumeLayout(false);
			this.flowLayoutPanel1.PerformLayout();
			this.panelDirection.ResumeLayout(false);
			this.panelDirection.PerformLayout();
			this.panelInsertNew1.ResumeLayout(false);
			this.panelInsertNew1.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
    }
}
