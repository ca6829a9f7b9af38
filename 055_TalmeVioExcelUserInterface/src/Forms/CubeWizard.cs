/*
 * Walks the user through building an OLAP cube from a worksheet range across four wizard pages:
 * pick the range and name, arrange dimensions in a tree, choose measures, and write calculated
 * measures. Each page's CloseFromNext handler validates that page's controls and turns them into
 * input for the next page. The range becomes a WorksheetTable with typed Fields, the dimension
 * tree becomes Dimension objects, the measures grid becomes Measure objects, and the calculations
 * grid becomes CalculatedMeasure objects. With EditingDB set, the controls start from an existing
 * Database and the last step rebuilds that cube in place; otherwise a new cube file and workbook
 * connection are created. Init must be called before the form is shown, because Shown loads the
 * default range from the workbook set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.CubeBuilder;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Extensions;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Resources;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public partial class CubeWizard : BaseForm
	{
		/// <summary>
		/// Workbook set and workbook passed to Init. The range picker, the data engine, the current
		/// selection and the connection list all come from these, so Init must run first.
		/// </summary>
		private WorkbookSet _wbs;
		private Workbook _wb;

		/// <summary>
		/// Null when creating a new cube. When set, the pages start from this database's cube and
		/// the last step rebuilds it instead of creating a new one.
		/// </summary>
		private Database EditingDB;

		/// <summary>
		/// Assigned the built database only at the end of BuildCube, just before the form closes
		/// with OK; stays null until then.
		/// </summary>
		public Database DatabaseResult { get; private set; }
		/// <summary>
		/// Optional callback that receives the filled Cube in PopulateCube before it is built, so a
		/// caller can adjust the definition.
		/// </summary>
		public Action<Cube> UpdateCubeDef { get; set; }

		// state
		private WorksheetTable Table;
		/// <summary>
		/// Dimensions and Measures are filled when the measures page is left and feed the
		/// calculations page; Calculations is filled on the last page. All three are copied into
		/// the Cube.
		/// </summary>
		private List<Dimension> Dimensions;
		private List<Measure> Measures;
		private List<CalculatedMeasure> Calculations;

		// cached state
		private object[,] rngValues;
		/// <summary>
		/// Lookup for the Total combo column. The aggregate column holds the AggregateTypes name
		/// stored in each measure row, and caption holds what the user sees.
		/// </summary>
		private DataTable dtAggregates;

		// columns which need additional actions outside the grid handling
		private const int DimensionFieldsAddButtonColumn = 1;
		/// <summary>
		/// These indexes match the column order set in InitializeComponent. The Add button is
		/// column 1 in both field grids, Delete is column 4 of the measures grid and column 2 of
		/// the calculations grid. Reordering columns in the designer means updating these.
		/// </summary>
		private const int MeasureFieldsAddButtonColumn = 1;
		private const int MeasureDeleteButtonColumn = 4;
		private const int CalculationDeleteButtonColumn = 2;

		private TalmeVio.Excel.UserInterface.Wizard.Wizard wizMain;
		private TalmeVio.Excel.UserInterface.Wizard.WizardPage wizSelectRange;
		private System.Windows.Forms.GroupBox groupBox1;
		private TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker dataRange;
		private System.Windows.Forms.CheckBox chkHasHeaders;
		private TalmeVio.Excel.UserInterface.BufferedDataGridView dgvFields;
		private TalmeVio.Excel.UserInterface.Wizard.WizardPage wizDimensions;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.DataGridView dgvDimensionFields;
		private TalmeVio.Excel.UserInterface.Wizard.WizardPage wizMeasures;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.DataGridView dgvMeasuresFields;
		private System.Windows.Forms.DataGridView dgvMeasures;
		private TalmeVio.Excel.UserInterface.Wizard.Header header1;
		private System.Windows.Forms.TreeView treeDimensions;
		private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolMeasuresField;
		private System.Windows.Forms.DataGridViewButtonColumn dgvcolMeasuresFieldAdd;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox cubeName;
		private System.Windows.Forms.Label label1;
		private TalmeVio.Excel.UserInterface.Wizard.WizardPage wizCalculations;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button btnNewCalc;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label2;
		private TalmeVio.Excel.UserInterface.Controls.MDXTextBox CalcMdx;
		private System.Windows.Forms.DataGridView dgvCalculations;
		private System.Windows.Forms.TextBox CalcName;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Button btnNewCalcFromTemplate;
		private System.Windows.Forms.TreeView MeasuresForCalcsTree;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox CalcFmt;
		private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolCalcCaption;
		private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolCalcMdx;
		private System.Windows.Forms.DataGridViewButtonColumn dgvcolCalcDelete;
		private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolMeasureField;
		private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolMeasureCaption;
		private System.Windows.Forms.DataGridViewComboBoxColumn dgvcolMeasureAggregate;
		private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolMeasureFormatString;
		private System.Windows.Forms.DataGridViewButtonColumn dgvcolMeasureDelete;
		private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolDimensionFields;
		private System.Windows.Forms.DataGridViewButtonColumn dgvcolDimensionFieldsAdd;
		private System.Windows.Forms.ContextMenuStrip mnuDimensionTree;
		private System.Windows.Forms.ToolStripMenuItem mnuDimTreeRename;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem mnuDimTreeDelete;
		private System.Windows.Forms.Button btnClearDimensions;
		private System.Windows.Forms.Button btnClearMeasures;
		private System.Windows.Forms.CheckBox chkShowAdvanceDimensionOptions;

		private System.Windows.Forms.ComboBox cboServerVersion;
		private System.Windows.Forms.Label lblServerVersion;

		/// <summary>
		/// Order matters here. Controls must exist before image lists, combo items and column
		/// sources are set. The combo items must be present before ServerVersion is assigned,
		/// because its setter selects a matching item.
		/// </summary>
		public CubeWizard()
		{
			DatabaseResult = null;

			InitializeComponent();
			UpdateForm(this);
			BaseForm_ClientSizeChanged(this, EventArgs.Empty);

			MeasuresForCalcsTree.ImageList = OlapTreeView.ImageList;
			treeDimensions.ImageList = OlapTreeView.ImageList;
			CalcMdx.Font = Fonts.FixedWidthFont;

			butBaseHelp.BringToFront();

			// Each item pairs display text with a version. ServerVersion's setter finds items by
			// Version, so these three versions are the only values it accepts.
			this.cboServerVersion.Items.Add(new ServerVersionItem(TextResources.GetString("AS 2000"), new Version(8, 0)));
			this.cboServerVersion.Items.Add(new ServerVersionItem(TextResources.GetString("AS 2005"), new Version(9, 0)));
			this.cboServerVersion.Items.Add(new ServerVersionItem(TextResources.GetString("AS 2008"), new Version(10, 0)));

			// Set the default version
			this.cboServerVersion.SelectedIndex = 0;

			// Defaults for a new cube; SetupExistingDb overrides both from the database being
			// edited.
			this.ConnectionType = TalmeVio.Data.ConnectionType.AnalysisServices;
			this.ServerVersion = DefaultServerVersion;
			// Columns are declared in the designer with DataPropertyName, so auto-generation is
			// off to keep the bound DataTables from adding extra columns.
			dgvDimensionFields.AutoGenerateColumns = false;
			dgvMeasuresFields.AutoGenerateColumns = false;
			dgvMeasures.AutoGenerateColumns = false;
			dgvCalculations.AutoGenerateColumns = false;

			// Row order is the drop-down order. A measure row whose aggregate holds "Sum" displays
			// as Sum, and the None entry is shown to the user as Aggregate.
			dtAggregates = new DataTable(); 
			dtAggregates.Columns.Add(new DataColumn("aggregate", typeof(string)));
			dtAggregates.Columns.Add(new DataColumn("caption", typeof(string)));
			dtAggregates.Rows.Add(new object[] { AggregateTypes.Sum.ToString(), "Sum" });
			dtAggregates.Rows.Add(new object[] { AggregateTypes.Min.ToString(), "Minimum" });
			dtAggregates.Rows.Add(new object[] { AggregateTypes.Max.ToString(), "Maximum" });
			dtAggregates.Rows.Add(new object[] { AggregateTypes.Count.ToString(), "Count" });
			dtAggregates.Rows.Add(new object[] { AggregateTypes.None.ToString(), "Aggregate" });
			dgvcolMeasureAggregate.DataSource = dtAggregates;
			dgvcolMeasureAggregate.DisplayMember = "caption";
			dgvcolMeasureAggregate.ValueMember = "aggregate";
		}
		protected override int? HelpButtonBottom { get { return 13; } }

		/// <summary>
		/// Runs the wizard without user input. It loads the default range, then calls Next until
		/// the last page is current, and once more so the last page's CloseFromNext fires and
		/// builds the cube. Every Next passes through the page handlers, so the cube gets the same
		/// defaults a user accepting each page would get.
		/// </summary>
		public void AutoWizard()
		{
			wizMain.PageIndex = 0;
			SetupDefaultRange();
			while (wizMain.PageIndex != wizMain.Pages.Count - 1)
			{
				wizMain.Next();
			}
			wizMain.Next();
		}
		/// <summary>
		/// Stores the workbook context, ties the range picker to the workbook set and proposes the
		/// active sheet's name as the cube name.
		/// </summary>
		public void Init(WorkbookSet wbs, Workbook wb)
		{
			_wbs = wbs;
			_wb = wb;

			dataRange.InitExcelRangePicker(wbs);
			cubeName.Text = wb.ActiveWorksheet.Name;
		}
		/// <summary>
		/// Edit mode. It runs the plain Init first, then replaces the name, connection type and
		/// server version with those of the existing cube.
		/// </summary>
		public void Init(WorkbookSet wbs, Workbook wb, Database db)
		{
			Init(wbs, wb);
			EditingDB = db;
			SetupExistingDb();
		}

		private void SetupExistingDb()
		{
			// The cube name comes from the existing connection's cube variable. ServerVersion's
			// setter throws if the database's version is not one of the three combo entries.
			cubeName.Text = EditingDB.Cube.Connection.Cube.Value;
			this.ConnectionType = EditingDB.Cube.Connection.Type;
			this.ServerVersion = EditingDB.ServerVersion;
		}

		/// <summary>
		/// Range loading waits until the form is shown, by which time Init has supplied the
		/// workbook set.
		/// </summary>
		private void CubeWizard_Shown(object sender, EventArgs e)
		{
			SetupDefaultRange();
		}
		/// <summary>
		/// Uses the same key for the normal and selected images, so the icon does not change when
		/// the node is selected.
		/// </summary>
		private static void SetNodeImage(TreeNode node, OlapObjectImageType type)
		{
			node.ImageKey = node.SelectedImageKey = OlapTreeView.GetImageKeyForImageType(type);
		}

		/// <summary>
		/// Editing starts from the range stored in the existing table source; a new cube starts
		/// from the current selection. A null range leaves the preview empty.
		/// </summary>
		private void SetupDefaultRange()
		{
			Range rng;
			if (EditingDB != null)
			{
				rng = (Range)((WorksheetTable)EditingDB.DataSource).TableRange;
			}
			else
			{
				rng = _wbs.SelectedRange;
			}
			if (rng != null)
			{
				dataRange.SetSelection(rng);
				// Called directly, with a null sender, to load the values and the preview for the
				// range just set.
				dataRange_RangeSelected(null, EventArgs.Empty);
			}
		}
		/// <summary>
		/// Values are read only for a single-area range of at least two cells. Any other selection
		/// clears rngValues, which empties the preview and keeps the first page from advancing.
		/// </summary>
		private void dataRange_RangeSelected(object sender, EventArgs e)
		{
			TalmeVio.Model.Range rng = dataRange.SelectionRange;
			if (rng == null || rng.Count < 2 || rng.GetAreas().Length > 1)
			{
				rngValues = null;
			}
			else
			{
				// The two-dimensional array's bounds are later read with GetLowerBound and
				// GetUpperBound rather than assumed to start at zero.
				rngValues = (object[,])rng.Value;
			}
			PopulateFieldsGrid();
		}
		/// <summary>
		/// Builds a preview table with one object column per range column. Grid row 0 holds
		/// generated names the user can edit, and later rows hold source rows. When the sheet has
		/// headers, its header row is therefore grid row 1.
		/// </summary>
		private void PopulateFieldsGrid()
		{
			dgvFields.DataSource = null;
			if (rngValues == null)
			{
				return;
			}

			int row0 = rngValues.GetLowerBound(0);
			int row1 = rngValues.GetUpperBound(0);
			int col0 = rngValues.GetLowerBound(1);
			int col1 = rngValues.GetUpperBound(1);

			DataTable dt = new DataTable();
			for (int i = col0; i <= col1; i++)
			{
				DataColumn dc = new DataColumn("col_" + i.ToString(), typeof(object));
				dt.Columns.Add(dc);
			}
			var fieldNames = new object[dt.Columns.Count];
			var isDate = new bool[dt.Columns.Count];
			for (int i = 0; i < dt.Columns.Count; i++)
			{
				// Names come from the first row's cell address with every digit removed, so a top
				// cell whose address reads B5 gives "Column B". Date detection looks at the number
				// format of the selection's second row.
				fieldNames[i] = "Column " + Regex.Replace(dataRange.SelectionRange[0, i].GetAddress(false, false, false), "[0-9]", "");
				Field.DataTypes? dtype;
				isDate[i] = IsDateFormat(dataRange.SelectionRange[1, i], out dtype);
			}
			dt.Rows.Add(fieldNames);

			// Only array rows with an index below 20 are previewed. If the array starts at 1, that
			// is 19 source rows plus the name row.
			for (int i = row0; i <= row1; i++)
			{
				if (i >= 20)
				{
					break;
				}
				object[] objrow = new object[dt.Columns.Count];
				for (int j = col0; j <= col1; j++)
				{
					objrow[j - col0] = rngValues[i, j];
					// Date-formatted cells hold OLE Automation serial numbers; DateTime.FromOADate
					// turns them into dates for display in the preview.
					if (isDate[j - col0] && objrow[j - col0] is double)
					{
						objrow[j - col0] = DateTime.FromOADate((double)objrow[j - col0]);
					}
				}
				dt.Rows.Add(objrow);
			}

			dgvFields.DataSource = dt;
			// Only the generated-name row is editable. Source rows are read-only and greyed so
			// they are not taken for names.
			for (int r = 0; r < dgvFields.Rows.Count; r++)
			{
				if (r == 0)
				{
					dgvFields.Rows[r].ReadOnly = false;
				}
				else
				{
					dgvFields.Rows[r].ReadOnly = true;
					dgvFields.Rows[r].DefaultCellStyle.BackColor = SystemColors.ButtonFace;
				}
			}

			ShowFieldHeaders();

		}

		private void chkHasHeaders_CheckedChanged(object sender, EventArgs e)
		{
			ShowFieldHeaders();
		}
		/// <summary>
		/// Grid row 0 holds the generated names and row 1 the sheet's first row. With headers
		/// checked, row 0 is hidden so the sheet headers act as names. The current cell moves off
		/// row 0 first, because DataGridView will not hide the row holding the current cell.
		/// Nothing happens with fewer than two rows.
		/// </summary>
		private void ShowFieldHeaders()
		{
			if (dgvFields.Rows.Count > 1)
			{
				if (chkHasHeaders.Checked)
				{
					dgvFields.CurrentCell = dgvFields.Rows[1].Cells[0];
					dgvFields.Rows[0].Visible = false;
				}
				else
				{
					dgvFields.Rows[0].Visible = true;
					dgvFields.CurrentCell = dgvFields.Rows[0].Cells[0];
				}
			}
		}

		private void wizSelectRange_CloseFromNext(object sender, TalmeVio.Excel.UserInterface.Wizard.PageEventArgs e)
		{
			// Points e.Page back at this page, so the wizard stays here, when there is no preview,
			// no usable range or no cube name. The same happens when the field names or the
			// dimension tree cannot be built.
			if (dgvFields.DataSource == null || rngValues == null || string.IsNullOrEmpty(cubeName.Text))
			{
				e.Page = wizSelectRange;
			}
			else if (!PopulateDimensionGrids())
			{
				e.Page = wizSelectRange;
			}
		}

		// DIMENSIONS
		#region DIMENSIONS
		private bool PopulateDimensionGridsCalled = false;
		/// <summary>
		/// Toggling Advanced shows the server-version picker, for new cubes only, and adds or
		/// removes a Member Properties node under every level of every dimension. It then refreshes
		/// the field list. In advanced mode that list offers every field, including those already
		/// used as levels, so they can be dropped in as properties.
		/// </summary>
		private void chkShowAdvanceDimensionOptions_CheckedChanged(object sender, EventArgs e)
		{
			bool needAdvanced = this.chkShowAdvanceDimensionOptions.Checked;

			if(this.EditingDB == null)
			{
				this.lblServerVersion.Visible = this.chkShowAdvanceDimensionOptions.Checked;
				this.cboServerVersion.Visible = this.chkShowAdvanceDimensionOptions.Checked;

				// If not showing then force to highest version
				if(!this.cboServerVersion.Visible)
				{
					// Hiding the picker resets the version to DefaultServerVersion, so a choice
					// the user can no longer see does not stay in effect.
					this.ServerVersion = DefaultServerVersion;
				}
			}

			// Time dimensions' date-part levels are LevelNodes too, so they also gain or lose the
			// node.
			foreach (DimensionNode dimNode in treeDimensions.Nodes)
			{
				// these will be level nodes
				foreach (LevelNode tn in GetLevelsNode(dimNode).Nodes)
				{
					// find the property node
					MemberPropertiesNode pn = null;
					foreach (TreeNode n in tn.Nodes)
					{
						if (n is MemberPropertiesNode)
						{
							pn = n as MemberPropertiesNode;
							break;
						}
					}
					if (pn == null && needAdvanced)
					{
						pn = new MemberPropertiesNode();
						tn.Nodes.Add(pn);
						treeDimensions.SetCheckBox(pn, false);
					}
					else if (pn != null && !needAdvanced)
					{
						pn.Remove();
					}
				}
			}
			PopualteDimensionFieldsGrid();
		}
		/// <summary>
		/// Field names and types are rebuilt every time the first page is left. The dimension tree
		/// is built only on the first call, so the user's edits to it survive Back and Next.
		/// Returns false only when field names are blank or duplicated.
		/// </summary>
		private bool PopulateDimensionGrids()
		{
			if (!PopulateFields())
			{
				return false;
			}

			if (PopulateDimensionGridsCalled)
			{
				return true;
			}

			treeDimensions.Nodes.Clear();

			// populate the display based on the fields and the date detection
			if (EditingDB == null)
			{
				// New cube: every Date, Text or YearMonth field becomes its own dimension; Int64
				// and Double fields are left for measures.
				foreach (Field f in Table.Fields)
				{
					switch (f.DataType)
					{
						case Field.DataTypes.Date:
						case Field.DataTypes.Text:
						case Field.DataTypes.YearMonth:
							break;
						default:
							continue;
					}

					AddDimension(f);
				}
			}
			else
			{
				// Edit mode: one tree dimension per hierarchy. If any level had member properties,
				// the Advanced box is checked, which fires its handler and adds property nodes
				// under levels that lack them.
				bool AddedMemberProps = false;
				foreach (Dimension d in EditingDB.Cube.Dimensions)
				{
					foreach (Hierarchy h in d.Hierarchies)
					{
						bool tmp;
						AddDimension(d, h, out tmp);
						AddedMemberProps |= tmp;
					}
				}
				chkShowAdvanceDimensionOptions.Checked = AddedMemberProps;
			}

			if (treeDimensions.Nodes.Count > 0)
			{
				treeDimensions.SetCheckBox(treeDimensions.Nodes[0], false);
			}

			PopualteDimensionFieldsGrid();
			PopulateDimensionGridsCalled = true;
			return true;
		}
		/// <summary>
		/// Lists fields for the Add buttons. Outside advanced mode, fields already used as levels
		/// or as time-dimension sources are left out, so each field is offered once. The scroll
		/// position survives the rebind and is clamped: a prior first row of 15 with only 10 rows
		/// scrolls to row 9.
		/// </summary>
		private void PopualteDimensionFieldsGrid()
		{
			DataTable dt = new DataTable();
			dt.Columns.Add(new DataColumn("field", typeof(string)));

			var fieldsNeeded = this.chkShowAdvanceDimensionOptions.Checked ? new string [0] : this.FieldsUsedAsLevels.ToArray();

			foreach (var item in Table.Fields)
			{
				if (!fieldsNeeded.Contains(item.Name))
				{
					dt.Rows.Add(new object[] { item.Name });
				}
			}
			int priorscroll = dgvDimensionFields.FirstDisplayedScrollingRowIndex;
			dgvDimensionFields.DataSource = dt;
			if (priorscroll > -1 && dgvDimensionFields.RowCount > 0)
			{
				dgvDimensionFields.FirstDisplayedScrollingRowIndex = Math.Min(priorscroll, dgvDimensionFields.RowCount - 1);
			}
		}
		/// <summary>
		/// Rebuilds one hierarchy as tree nodes. A time dimension takes its source field from the
		/// first non-empty level CaptionField (First throws if there is none), and each date part
		/// is checked when the hierarchy has a level of that type. Other dimensions get one node
		/// per non-All level, plus property nodes; the out flag reports whether any properties were
		/// added.
		/// </summary>
		private void AddDimension(Dimension dim, Hierarchy hier, out bool AddedMemberProps)
		{
			AddedMemberProps = false;

			var dimNode = new DimensionNode(hier.Caption);
			treeDimensions.Nodes.Add(dimNode);

			var lvls = new LevelsNode();
			dimNode.Nodes.Add(lvls);

			treeDimensions.SetCheckBox(dimNode, false);
			treeDimensions.SetCheckBox(lvls, false);

			dimNode.DimType = dim.DimensionType;
			if (dim.DimensionType == Dimension.DimensionTypes.Time)
			{
				string txt = hier.Levels.Where(lvl => !string.IsNullOrEmpty(lvl.CaptionField)).Select(lvl => lvl.CaptionField).First();
				lvls.Tag = txt;

				LevelNode yearN, quarterN, monthN, dayN;
				AddDateNodes(dimNode, lvls, out yearN, out quarterN, out monthN, out dayN);
				yearN.Checked = hier.Levels.Where(l => l.Type == Level.LevelTypes.Year).Any();
				quarterN.Checked = hier.Levels.Where(l => l.Type == Level.LevelTypes.Quarter).Any();
				monthN.Checked = hier.Levels.Where(l => l.Type == Level.LevelTypes.Month).Any();
				dayN.Checked = hier.Levels.Where(l => l.Type == Level.LevelTypes.Day).Any();

				var optionsN = GetOptionsNode(dimNode);
				// Nodes[0] of the Options node is the Create Missing Dates option added by
				// AddDateNodes.
				optionsN.Nodes[0].Checked = dim.CreateMissingMembers;
			}
			else
			{
				foreach (Level lvl in hier.Levels)
				{
					if (lvl.Type == Level.LevelTypes.All)
					{
						continue;
					}
					var lvlN = new LevelNode(lvl.CaptionField);
					lvls.Nodes.Add(lvlN);
					treeDimensions.SetCheckBox(lvlN, false);

					if (lvl.Properties.Count > 0)
					{
						AddedMemberProps = true;
						var propsN = new MemberPropertiesNode();
						lvlN.Nodes.Add(propsN);
						treeDimensions.SetCheckBox(propsN, false);

						foreach (MemberProperty prop in lvl.Properties)
						{
							var propN = new MemberPropertyNode(prop.Field);
							propsN.Nodes.Add(propN);
							treeDimensions.SetCheckBox(propN, false);
						}
					}
				}
			}
			SetupLevelImages(lvls);
		}
		/// <summary>
		/// Creates a new dimension from a field. Date fields get Year, Quarter, Month and Day
		/// checked; YearMonth fields get the same without Day. Other fields become a single level
		/// named after the field, with an empty properties node in advanced mode.
		/// </summary>
		private void AddDimension(Field field)
		{
			var dimNode = new DimensionNode(field.Name);
			treeDimensions.Nodes.Add(dimNode);

			var lvls = new LevelsNode();
			dimNode.Nodes.Add(lvls);

			treeDimensions.SetCheckBox(dimNode, false);
			treeDimensions.SetCheckBox(lvls, false);

			if(field.DataType == Field.DataTypes.Date || field.DataType == Field.DataTypes.YearMonth)
			{
				dimNode.DimType = Dimension.DimensionTypes.Time;
				// The Levels node's Tag keeps the source field name, because time levels are named
				// Year, Month and so on rather than after the field. FieldsUsedAsLevels and
				// PopulateDimensions read it.
				lvls.Tag = field.Name;

				LevelNode yearN, quarterN, monthN, dayN;
				AddDateNodes(dimNode, lvls, out yearN, out quarterN, out monthN, out dayN);
				yearN.Checked = quarterN.Checked = monthN.Checked = true;
				dayN.Checked = field.DataType == Field.DataTypes.Date;
			}
			else
			{
				dimNode.DimType = Dimension.DimensionTypes.None;

				var lvlN = new LevelNode(field.Name);
				lvls.Nodes.Add(lvlN);
				treeDimensions.SetCheckBox(lvlN, false);

				if (this.chkShowAdvanceDimensionOptions.Checked)
				{
					var propsN = new MemberPropertiesNode();
					lvlN.Nodes.Add(propsN);
					treeDimensions.SetCheckBox(propsN, false);
				}
			}
			SetupLevelImages(lvls);
		}
		/// <summary>
		/// Adds the fixed date parts in Year, Quarter, Month, Day order, which PopulateDimensions
		/// keeps as the hierarchy's level order. It then adds an Options node whose only child is
		/// the missing-dates flag, left unchecked.
		/// </summary>
		private void AddDateNodes(DimensionNode oDimNode, LevelsNode oLevels, out LevelNode oYearNode, out LevelNode oQuarterNode, out LevelNode oMonthNode, out LevelNode oDayNode)
		{
			oYearNode = new LevelNode("Year");
			oYearNode.LvlType = Level.LevelTypes.Year;
			oLevels.Nodes.Add(oYearNode);

			oQuarterNode = new LevelNode("Quarter");
			oQuarterNode.LvlType = Level.LevelTypes.Quarter;
			oLevels.Nodes.Add(oQuarterNode);

			oMonthNode = new LevelNode("Month");
			oMonthNode.LvlType = Level.LevelTypes.Month;
			oLevels.Nodes.Add(oMonthNode);

			oDayNode = new LevelNode("Day");
			oDayNode.LvlType = Level.LevelTypes.Day;
			oLevels.Nodes.Add(oDayNode);

			OptionsNode optsNode = new OptionsNode();
			oDimNode.Nodes.Add(optsNode);

			OptionNode missingDatesN = new OptionNode("Create Missing Dates");
			optsNode.Nodes.Add(missingDatesN);
			treeDimensions.SetCheckBox(optsNode, false);
			missingDatesN.Checked = false;
		}
		/// <summary>
		/// Each of these returns the first child of that type, or null. Callers rely on every
		/// dimension node having a Levels child.
		/// </summary>
		private LevelsNode GetLevelsNode(DimensionNode dimNode)
		{
			return dimNode.Nodes.Cast<TreeNode>().Where(n => n is LevelsNode).FirstOrDefault() as LevelsNode;
		}
		private OptionsNode GetOptionsNode(DimensionNode dimNode)
		{
			return dimNode.Nodes.Cast<TreeNode>().Where(n => n is OptionsNode).FirstOrDefault() as OptionsNode;
		}
		/// <summary>
		/// Rebuilds Table from scratch. Names are read from grid row 1 (the sheet headers) when Has
		/// Headers is checked, otherwise from the editable row 0. Each column needs a non-null,
		/// unique name; the first failure shows a message and returns false before any types are
		/// worked out.
		/// </summary>
		private bool PopulateFields()
		{
			// create the fields in the datasource
			Table = new WorksheetTable();
			Table.TableRange = dataRange.SelectionRange;
			Table.HasHeaders = chkHasHeaders.Checked;

			int row = Table.HasHeaders ? 1 : 0;

			for (int col = 0; col < dgvFields.Rows[row].Cells.Count; col++)
			{
				DataGridViewCell c = dgvFields.Rows[row].Cells[col];
				if (c.Value == null)
				{
					MessageBox.Show("blank field name");
					return false;
				}
				string name = c.Value.ToString();
				if (Table.Fields.Any(f => f.Name == name))
				{
					MessageBox.Show("duplicate field name");
					return false;
				}
				Field fld = new Field();
				fld.Name = name;
				Table.Fields.Add(fld);
			}

			PopulateFieldTypes(Table);
			return true;
		}
		/// <summary>
		/// Infers each field's type from all the range values, not just the preview. A field starts
		/// as Int64, and any string makes it Text for good. A double with a fraction moves Int64 to
		/// Double: 3.0 and 4.0 stay Int64, while 3.0 and 2.5 become Double. Numeric fields with a
		/// date number format then become Date or YearMonth.
		/// </summary>
		private void PopulateFieldTypes(WorksheetTable Table)
		{
			int r0 = rngValues.GetLowerBound(0);
			int r1 = rngValues.GetUpperBound(0);
			int c0 = rngValues.GetLowerBound(1);
			int c1 = rngValues.GetUpperBound(1);

			if (Table.HasHeaders)
			{
				// Skips the header row so header text does not turn every field into Text.
				r0++;
			}
			// set all the fields to Int64 as default
			for (int i = 0; i < Table.Fields.Count; i++)
			{
				Table.Fields[i].DataType = Field.DataTypes.Int64;
			}

			for (int r = r0; r <= r1; r++)
			{
				for (int c = c0; c <= c1; c++)
				{
					Field fld = Table.Fields[c - c0];
					var dataType = fld.DataType;
					if (dataType == Field.DataTypes.Text)
					{
						continue;
					}
					object val = rngValues[r, c];
					if (val is string)
					{
						fld.DataType = Field.DataTypes.Text;
						continue;
					}
					if (val is double && dataType == Field.DataTypes.Int64)
					{
						if ((int)(double)val != (double)val)
						{
							fld.DataType = Field.DataTypes.Double;
						}
					}
				}
			}
			var rng = Table.DataRange;
			for (int i = 0; i < Table.Fields.Count; i++)
			{
				if (Table.Fields[i].DataType == Field.DataTypes.Int64 || Table.Fields[i].DataType == Field.DataTypes.Double)
				{
					int c = rng.Column + i;
					// The field's whole data column is checked as one range, and its number format
					// decides whether it holds dates. Any exception while reading it leaves the
					// numeric type unchanged.
					var rngY = rng.Worksheet.Cells[rng.Row, c, rng.Row + rng.RowCount - 1, c];
					try
					{
						Field.DataTypes? dataType;
						if (IsDateFormat(rngY, out dataType))
						{
							Table.Fields[i].DataType = dataType.Value;
						}
					}
					catch
					{ }
				}
			}
		}
		/// <summary>
		/// Treats a number format as a date when it contains m and y, ignoring case, and neither h
		/// nor s, which excludes time formats. A lowercase d then marks a full date; otherwise it
		/// is year-month. "dd/mm/yyyy" gives Date, "mmm-yy" gives YearMonth, "m/d/yyyy h:mm" gives
		/// false. An empty format also gives false.
		/// </summary>
		private bool IsDateFormat(TalmeVio.Model.Range cell, out Field.DataTypes? dateType)
		{
			string dateStr = cell.NumberFormat;
			if (!String.IsNullOrEmpty(dateStr))
			{
				if (dateStr.Contains("m", StringComparison.CurrentCultureIgnoreCase) && dateStr.Contains("y", StringComparison.CurrentCultureIgnoreCase) &&
					!dateStr.Contains("h", StringComparison.CurrentCultureIgnoreCase) && !dateStr.Contains("s", StringComparison.CurrentCultureIgnoreCase))
				{
					if (dateStr.Contains('d'))
					{
						dateType = Field.DataTypes.Date;
					}
					else
					{
						dateType = Field.DataTypes.YearMonth;
					}
					return true;
				}
			}

			dateType = null;

			return false;
		}

		// DIMENSIONS - FIELDS
		private void btnClearDimensions_Click(object sender, EventArgs e)
		{
			// After confirmation all dimensions are removed and every field returns to the Add
			// list.
			if (MessageBox.Show(TextResources.GetString("ClearDimensions"), MessageBoxButtons.OKCancel,
				  MessageBoxIcon.Question) == DialogResult.OK)
			{
				treeDimensions.Nodes.Clear();
				PopualteDimensionFieldsGrid();
			}
		}
		/// <summary>
		/// The Add button on a field row creates a new dimension from that field and refreshes the
		/// list. Outside advanced mode the field then drops out of the list.
		/// </summary>
		private void dgvDimensionFields_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.ColumnIndex != DimensionFieldsAddButtonColumn || e.RowIndex < 0 || e.RowIndex >= this.dgvDimensionFields.Rows.Count)
			{
				return;
			}

			DataGridViewRow dgvRow = dgvDimensionFields.Rows[e.RowIndex];
			DataRowView drv = (DataRowView)dgvRow.DataBoundItem;
			string name = (string)drv["field"];
			AddDimension(this.Fields[name]);
			PopualteDimensionFieldsGrid();
		}

		private FieldCollection Fields { get { return Table.Fields; } }
		/// <summary>
		/// Names of the source fields used by dimensions. A time dimension yields its Levels Tag;
		/// any other dimension yields each level's text, which is the field name. Evaluated lazily,
		/// so each use reflects the tree as it is at that moment.
		/// </summary>
		private IEnumerable<string> FieldsUsedAsLevels
		{
			get
			{
				foreach (TreeNode dimNode in treeDimensions.Nodes)
				{
					if (((DimensionNode)dimNode).DimType == Dimension.DimensionTypes.Time)
					{
						yield return (string)GetLevelsNode((DimensionNode)dimNode).Tag;
					}
					else
					{
						foreach (TreeNode lvlNode in GetLevelsNode((DimensionNode)dimNode).Nodes)
						{
							yield return lvlNode.Text;
						}
					}
				}
			}
		}

		// DIMENSIONS - TREE MENU
		private void mnuDimensionTree_Opening(object sender, CancelEventArgs e)
		{
			// Rename and Delete are enabled by node kind. Dimensions allow both. Levels of
			// non-time dimensions and member properties allow Delete only. Time levels, the Levels
			// node and every other node allow neither.
			bool canRename, canDelete;
			TreeNode selected = treeDimensions.SelectedNode;
			if (selected == null)
			{
				canRename = canDelete = false;
			}
			else if (selected is DimensionNode)
			{
				canRename = canDelete = true;
			}
			else if (selected is LevelsNode)
			{
				canRename = canDelete = false;
			}
			else if (selected is LevelNode)
			{
				if (GetParentDimension(selected).DimType == Dimension.DimensionTypes.Time)
				{
					canRename = canDelete = false;
				}
				else
				{
					canRename = false;
					canDelete = true;
				}
			}
			else if (selected is MemberPropertyNode)
			{
				canRename = false;
				canDelete = true;
			}
			else
			{
				canRename = canDelete = false;
			}
			mnuDimTreeRename.Enabled = canRename;
			mnuDimTreeDelete.Enabled = canDelete;
		}
		private void mnuDimTreeRename_Click(object sender, EventArgs e)
		{
			if (treeDimensions.SelectedNode != null)
			{
				treeDimensions.SelectedNode.BeginEdit();
			}
		}
		private void mnuDimTreeDelete_Click(object sender, EventArgs e)
		{
			if (treeDimensions.SelectedNode == null)
			{
				return;
			}
			TreeNode node = treeDimensions.SelectedNode;
			// removing the last level removes the whole dimension
			if (node is LevelNode && node.Parent.Nodes.Count == 1)
			{
				node = GetParentDimension(node);
			}
			node.Remove();
			// Refreshing the list offers the removed fields for adding again.
			PopualteDimensionFieldsGrid();
		}
		/// <summary>
		/// Climbs to the root node. Every root in treeDimensions is a DimensionNode, so this
		/// returns the owning dimension.
		/// </summary>
		private DimensionNode GetParentDimension(TreeNode node)
		{
			TreeNode root = node;
			while (root.Parent != null)
			{
				root = root.Parent;
			}
			return root as DimensionNode;
		}
		/// <summary>
		/// Right-click selects the node under the pointer, so the menu's Opening check and its
		/// commands act on that node. Clicking empty space clears the selection, which disables
		/// both items.
		/// </summary>
		private void treeDimensions_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				TreeViewHitTestInfo hit = treeDimensions.HitTest(e.Location);
				treeDimensions.SelectedNode = hit.Node;
			}
		}

		// DIMENSIONS - DRAG & DROP
		private bool CanDrop(DragEventArgs e)
		{
			// Only tree nodes of these three kinds are accepted as drops, both on the field grid
			// and on the tree.
			return e.Data.GetDataPresent(typeof(DimensionNode)) || e.Data.GetDataPresent(typeof(LevelNode)) || e.Data.GetDataPresent(typeof(MemberPropertyNode));
		}
		private TreeNode GetDraggedNode(DragEventArgs e)
		{
			TreeNode node = null;
			if (e.Data.GetDataPresent(typeof(DimensionNode)))
			{
				node = (DimensionNode)e.Data.GetData(typeof(DimensionNode));
			}
			else if (e.Data.GetDataPresent(typeof(LevelNode)))
			{
				node = (LevelNode)e.Data.GetData(typeof(LevelNode));
			}
			else if (e.Data.GetDataPresent(typeof(MemberPropertyNode)))
			{
				node = (MemberPropertyNode)e.Data.GetData(typeof(MemberPropertyNode));
			}
			return node;
		}
		private void dgvDimensionFields_DragOver(object sender, DragEventArgs e)
		{
			if (CanDrop(e))
			{
				e.Effect = DragDropEffects.Move;
			}
		}
		/// <summary>
		/// Dropping tree nodes onto the field grid takes them out of the cube. A dragged dimension
		/// brings all its levels. Once a Levels node is empty the whole dimension is removed;
		/// otherwise its remaining level icons are renumbered.
		/// </summary>
		private void dgvDimensionFields_DragDrop(object sender, DragEventArgs e)
		{
			TreeNode dragged = GetDraggedNode(e);
			if (dragged == null)
			{
				return;
			}
			List<TreeNode> nodes = GetDraggedNodes(dragged);
			if (nodes.Count == 0)
			{
				return;
			}
			TreeNode parent = nodes[0].Parent;
			foreach (TreeNode n in nodes)
			{
				n.Remove();
			}
			if (parent is LevelsNode)
			{
				if (parent.Nodes.Count == 0)
				{
					DimensionNode dimNode = GetParentDimension(parent);
					dimNode.Remove();
				}
				else
				{
					SetupLevelImages(parent);
				}
			}
			PopualteDimensionFieldsGrid();
		}
		private void treeDimensions_DragOver(object sender, DragEventArgs e)
		{
			if (CanDrop(e))
			{
				// Selecting the node under the pointer highlights the drop target. With no node
				// there, no drop effect is set and the drop is refused.
				TreeNode target = treeDimensions.GetNodeAt(treeDimensions.PointToClient(new Point(e.X, e.Y)));
				if (target != null)
				{
					treeDimensions.SelectedNode = target;
					e.Effect = DragDropEffects.Move;
				}
			}
		}
		/// <summary>
		/// Resolves the target to a Levels node (from a dimension, Levels or level node) or a
		/// Member Properties node (from that node or a property). It then adds new nodes carrying
		/// the dragged nodes' text and removes the originals, so the same field becomes a level or
		/// a property depending on where it lands. Time dimensions are refused as targets.
		/// </summary>
		private void treeDimensions_DragDrop(object sender, DragEventArgs e)
		{
			TreeNode dragged = GetDraggedNode(e);
			if (dragged == null)
			{
				return;
			}
			TreeNode target = treeDimensions.GetNodeAt(treeDimensions.PointToClient(new Point(e.X, e.Y)));
			if (target == null)
			{
				return;
			}
			treeDimensions.SelectedNode = target;
			e.Effect = DragDropEffects.Move;

			List<TreeNode> nodes = GetDraggedNodes(dragged);
			TreeNode levelsTarget = null;
			TreeNode propertiesTarget = null;
			if (target is DimensionNode)
			{
				levelsTarget = GetLevelsNode((DimensionNode)target);
			}
			else if (target is LevelsNode)
			{
				levelsTarget = target;
			}
			else if (target is LevelNode)
			{
				levelsTarget = target.Parent;
			}
			else if (target is MemberPropertiesNode)
			{
				propertiesTarget = target;
			}
			else if (target is MemberPropertyNode)
			{
				propertiesTarget = target.Parent;
			}

			if (nodes.Count == 0 || (levelsTarget == null && propertiesTarget == null))
			{
				return;
			}
			// date dimensions have fixed levels
			DimensionNode targetDim = GetParentDimension(levelsTarget ?? propertiesTarget);
			if (targetDim.DimType == Dimension.DimensionTypes.Time)
			{
				return;
			}

			TreeNode sourceParent = nodes[0].Parent;
			if (levelsTarget != null)
			{
				foreach (TreeNode n in nodes)
				{
					// Copies carry only the text, so properties under a moved level are not
					// carried over; in advanced mode the copy gets an empty properties node.
					// Dropping a level on its own list moves it to the end.
					var lvlN = new LevelNode(n.Text);
					levelsTarget.Nodes.Add(lvlN);
					treeDimensions.SetCheckBox(lvlN, false);
					if (chkShowAdvanceDimensionOptions.Checked)
					{
						var propsN = new MemberPropertiesNode();
						lvlN.Nodes.Add(propsN);
						treeDimensions.SetCheckBox(propsN, false);
					}
				}
			}
			else if (propertiesTarget != null)
			{
				foreach (TreeNode n in nodes)
				{
					var propN = new MemberPropertyNode(n.Text);
					propertiesTarget.Nodes.Add(propN);
					treeDimensions.SetCheckBox(propN, false);
				}
			}
			// Originals are removed only after the copies are added, so a drop within the same
			// list never empties it midway.
			nodes.ForEach(n => n.Remove());

			// A source dimension left with no levels is removed; otherwise its remaining levels
			// are renumbered.
			if (sourceParent is LevelsNode)
			{
				if (sourceParent.Nodes.Count == 0)
				{
					DimensionNode dimNode = GetParentDimension(sourceParent);
					dimNode.Remove();
				}
				else
				{
					SetupLevelImages(sourceParent);
				}
			}
			if (levelsTarget != null)
			{
				SetupLevelImages(levelsTarget);
			}
		}
		/// <summary>
		/// A dimension contributes every child of its first child, the Levels node. A level or
		/// member property contributes itself.
		/// </summary>
		private static List<TreeNode> GetDraggedNodes(TreeNode oDragged)
		{
			var nodes = new List<TreeNode>();
			if (oDragged is DimensionNode)
			{
				TreeNode lvls = oDragged.Nodes[0];
				foreach (TreeNode n in lvls.Nodes)
				{
					nodes.Add(n);
				}
			}
			else if (oDragged is LevelNode)
			{
				nodes.Add(oDragged);
			}
			else if (oDragged is MemberPropertyNode)
			{
				nodes.Add(oDragged);
			}
			return nodes;
		}
		/// <summary>
		/// Icons follow position: the first level gets Level1, the twelfth Level12, and every level
		/// past the twelfth also Level12.
		/// </summary>
		private void SetupLevelImages(TreeNode LevelsNode)
		{
			for (int i = 0; i < LevelsNode.Nodes.Count; i++)
			{
				int levelNumber = i >= 12 ? 12 : i + 1;
				OlapObjectImageType imageType = Enum.ParseEnum<OlapObjectImageType>("Level" + levelNumber.ToString());
				SetNodeImage(LevelsNode.Nodes[i], imageType);
			}
		}
		/// <summary>
		/// Starts drags with the left button only. Time dimensions and their levels are fixed and
		/// never start a drag; member properties always can.
		/// </summary>
		private void treeDimensions_ItemDrag(object sender, ItemDragEventArgs e)
		{
			if (e.Button != MouseButtons.Left || !(e.Item is TreeNode))
			{
				return;
			}
			TreeNode node = e.Item as TreeNode;
			if (node is LevelNode)
			{
				if (GetParentDimension(node).DimType != Dimension.DimensionTypes.Time)
				{
					treeDimensions.DoDragDrop(e.Item, DragDropEffects.All);
				}
			}
			else if (node is DimensionNode)
			{
				if (((DimensionNode)node).DimType != Dimension.DimensionTypes.Time)
				{
					treeDimensions.DoDragDrop(e.Item, DragDropEffects.All);
				}
			}
			else if (node is MemberPropertyNode)
			{
				treeDimensions.DoDragDrop(e.Item, DragDropEffects.All);
			}
		}
		private void treeDimensions_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			// only dimensions can be renamed
			if (e.Node.Parent != null)
			{
				e.CancelEdit = true;
			}
		}
		/// <summary>
		/// Stays on the dimensions page unless every level field still exists and the measures
		/// grids are built.
		/// </summary>
		private void wizDimensions_CloseFromNext(object sender, TalmeVio.Excel.UserInterface.Wizard.PageEventArgs e)
		{
			if (!ValidateDimensionFieldsPresent())
			{
				e.Page = wizDimensions;
			}
			else if (!PopulateMeasuresGrids())
			{
				e.Page = wizDimensions;
			}
		}
		/// <summary>
		/// Fields can disappear when the range or header names change after the tree was built,
		/// since the tree is kept but Table is rebuilt; every missing name is listed together. Each
		/// time dimension also needs at least one checked date part.
		/// </summary>
		private bool ValidateDimensionFieldsPresent()
		{
			var missing = new List<string>();
			foreach (string fieldName in FieldsUsedAsLevels)
			{
				if (Table.Fields[fieldName] == null)
				{
					missing.Add(fieldName);
				}
			}
			if (missing.Count > 0)
			{
				MessageBox.Show("Missing fields:\n\n" + string.Join("\n", missing));
				return false;
			}
			foreach (DimensionNode dimNode in treeDimensions.Nodes)
			{
				if (dimNode.DimType != Dimension.DimensionTypes.Time)
				{
					continue;
				}
				bool anyChecked = false;
				foreach (TreeNode lvlNode in GetLevelsNode(dimNode).Nodes)
				{
					if (lvlNode.Checked)
					{
						anyChecked = true;
						break;
					}
				}
				if (!anyChecked)
				{
					MessageBox.Show("No date parts selected:\n\n" + dimNode.Text);
					return false;
				}
			}
			return true;
		}

		private TalmeVio.Data.ConnectionType ConnectionType { get; set; }
		/// <summary>
		/// The setter selects the combo item with an equal Version. First throws if none matches,
		/// so only 8.0, 9.0 and 10.0 are accepted.
		/// </summary>
		private Version ServerVersion
		{
			get { return new Version(8, 0); }
			set { this.cboServerVersion.SelectedItem = cboServerVersion.Items.Cast<ServerVersionItem>().First<ServerVersionItem>(svi => svi.Version == value); }
		}
		/// <summary>
		/// Matches the third combo item added in the constructor.
		/// </summary>
		private static Version DefaultServerVersion { get { return new Version(10, 0); } }
		/// <summary>
		/// ToString supplies the text the combo displays.
		/// </summary>
		private class ServerVersionItem
		{
			internal ServerVersionItem(string text, Version ver)
			{
				this.Text = text;
				this.Version = ver;
			}
			internal string Text { get; private set; }
			internal Version Version { get; private set; }
			public override string ToString()
			{
				return this.Text;
			}
		}

		/// <summary>
		/// Typed node classes let handlers tell a node's role with is-checks instead of by its
		/// text. The tree shape is dimension, then Levels, then level, then Member Properties, then
		/// property. Time dimensions also have an Options node beside Levels.
		/// </summary>
		private class DimensionNode : TreeNode
		{
			internal DimensionNode(string text): base(text)
			{
				CubeWizard.SetNodeImage(this, OlapObjectImageType.DimensionStandard);
			}
			/// <summary>
			/// Time makes the levels fixed: they cannot be dragged, deleted, renamed or used as a
			/// drop target.
			/// </summary>
			internal Dimension.DimensionTypes DimType { get; set; }
		}
		private class LevelsNode : TreeNode
		{
			internal LevelsNode() : base("Levels")
			{
				CubeWizard.SetNodeImage(this, OlapObjectImageType.Levels);
			}
		}
		private class LevelNode : TreeNode
		{
			internal LevelNode(string text) : base(text) { }
			/// <summary>
			/// Date-part type for time levels; left at its default for other levels.
			/// </summary>
			internal Level.LevelTypes LvlType { get; set; }
		}
		private class OptionsNode : TreeNode
		{
			internal OptionsNode() : base("Options") { }
		}
		private class OptionNode : TreeNode
		{
			internal OptionNode(string text) : base(text) { }
		}
		private class MemberPropertiesNode : TreeNode
		{
			internal MemberPropertiesNode() : base("Member Properties")
			{
				CubeWizard.SetNodeImage(this, OlapObjectImageType.MemberProperty);
			}
		}
		private class MemberPropertyNode : TreeNode
		{
			internal MemberPropertyNode(string text) : base(text)
			{
				CubeWizard.SetNodeImage(this, OlapObjectImageType.MemberProperty);
			}
		}
		/// <summary>
		/// Nodes for MeasuresForCalcsTree; each node's Tag holds its Measure or CalculatedMeasure.
		/// </summary>
		private class MeasureNode : TreeNode
		{
			internal MeasureNode(string text) : base(text)
			{
				CubeWizard.SetNodeImage(this, OlapObjectImageType.Measure);
			}
		}
		private class CalculatedMeasureNode : TreeNode
		{
			internal CalculatedMeasureNode(string text) : base(text)
			{
				CubeWizard.SetNodeImage(this, OlapObjectImageType.MeasureCalculated);
			}
		}
		#endregion

		// MEASURES
		#region MEASURES
		private bool PopulateMeasuresGridsCalled = false;
		/// <summary>
		/// Set true when a dimension uses a Date or YearMonth field, respectively.
		/// </summary>
		private bool HasYmd = false;
		private bool HasYm = false;
		/// <summary>
		/// The measures table is created and seeded only on the first call, so the user's edits
		/// survive Back and Next; the candidate field list is rebuilt every time. Fields used by
		/// dimensions are skipped. Int64 and Double fields become candidates, and for a new cube
		/// each also gets a Sum measure with format "0" or "0.00". In edit mode the existing
		/// measures are loaded instead.
		/// </summary>
		private bool PopulateMeasuresGrids()
		{
			DataTable dt = null;
			DataTable dtFields = new DataTable();
			dtFields.Columns.Add(new DataColumn("field", typeof(string)));
			if (!PopulateMeasuresGridsCalled)
			{
				dt = new DataTable();
				dt.Columns.Add(new DataColumn("field", typeof(string)));
				dt.Columns.Add(new DataColumn("caption", typeof(string)));
				dt.Columns.Add(new DataColumn("aggregate", typeof(string)));
				dt.Columns.Add(new DataColumn("formatstring", typeof(string)));
			}

			foreach (var item in Table.Fields)
			{
				bool isDimensionField = this.FieldsUsedAsLevels.Contains(item.Name);
				if (isDimensionField)
				{
					switch (item.DataType)
					{
						case Field.DataTypes.Date:
							HasYmd = true;
							break;
						case Field.DataTypes.YearMonth:
							HasYm = true;
							break;
					}
					continue;
				}
				switch (item.DataType)
				{
					case Field.DataTypes.Int64:
						dtFields.Rows.Add(new object[] { item.Name });
						if (this.EditingDB == null && dt != null)
						{
							AddMeasure(dt, item.Name, item.Name, AggregateTypes.Sum.ToString(), "0");
						}
						break;
					case Field.DataTypes.Double:
						dtFields.Rows.Add(new object[] { item.Name });
						if (this.EditingDB == null && dt != null)
						{
							AddMeasure(dt, item.Name, item.Name, AggregateTypes.Sum.ToString(), "0.00");
						}
						break;
				}
			}

			if (this.EditingDB != null && dt != null)
			{
				foreach (var item in this.EditingDB.Cube.Measures)
				{
					AddMeasure(dt, item.Field, item.Caption, item.AggregateType.ToString(), item.FormatString);
				}
			}

			dgvMeasuresFields.DataSource = dtFields;
			if (dt != null)
			{
				dgvMeasures.DataSource = dt;
			}
			this.PopulateMeasuresGridsCalled = true;
			return true;
		}
		/// <summary>
		/// The Add button adds another measure for the field, with Sum and the type's default
		/// format. A field can be added more than once, for example once for Sum and once for Max,
		/// but identical captions are rejected later by ValidateMeasures.
		/// </summary>
		private void dgvMeasuresFields_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.ColumnIndex == MeasureFieldsAddButtonColumn && e.RowIndex > -1)
			{
				string fieldName = (string)this.dgvMeasuresFields.Rows[e.RowIndex].Cells[0].Value;
				Field fld = Table.Fields.First(f => f.Name == fieldName);
				DataTable dt = (DataTable)dgvMeasures.DataSource;
				switch (fld.DataType)
				{
					case Field.DataTypes.Int64:
						AddMeasure(dt, fld.Name, fld.Name, AggregateTypes.Sum.ToString(), "0");
						break;
					case Field.DataTypes.Double:
						AddMeasure(dt, fld.Name, fld.Name, AggregateTypes.Sum.ToString(), "0.00");
						break;
				}
			}
		}
		private void btnClearMeasures_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(TextResources.GetString("ClearMeasures"), MessageBoxButtons.OKCancel,
				 MessageBoxIcon.Question) == DialogResult.OK)
			{
				// The bound table is emptied; ValidateMeasures then blocks Next until a measure is
				// added.
				DataTable dt = (DataTable)dgvMeasures.DataSource;
				dt.Rows.Clear();
			}
		}
		/// <summary>
		/// Rows come from Rows.Add and are in the Added state, so Delete removes them from the
		/// table outright rather than marking them deleted.
		/// </summary>
		private void dgvMeasures_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.ColumnIndex == MeasureDeleteButtonColumn && e.RowIndex > -1)
			{
				DataTable dt = (DataTable)dgvMeasures.DataSource;
				dt.Rows[e.RowIndex].Delete();
			}
		}
		/// <summary>
		/// The value order must match the table's columns: field, caption, aggregate, formatstring.
		/// </summary>
		private static void AddMeasure(DataTable dt, string field, string name, string agg, string numfmt)
		{
			dt.Rows.Add(new object[] { field, name, agg, numfmt });
		}
		#endregion

		// CALCULATIONS
		#region CALCULATIONS
		private bool PopulateCalculationsControlsCalled = false;
		/// <summary>
		/// Source of the default names Calculation 1, Calculation 2 and so on. It only increases,
		/// so a number is not reused after a delete.
		/// </summary>
		private int NewMemberSuffix = 1;
		/// <summary>
		/// Grid row whose calculation is shown in the editor boxes, or -1. FlushCurrentCalculation
		/// writes the boxes back to this row, so it must be reset whenever rows shift or the boxes
		/// are reloaded.
		/// </summary>
		private int EditingCalcRow = -1;
		/// <summary>
		/// The dimension and measure lists are built here, after validation, because the
		/// calculations page lists measures from them and the template dialog uses the time
		/// dimensions.
		/// </summary>
		private void wizMeasures_CloseFromNext(object sender, TalmeVio.Excel.UserInterface.Wizard.PageEventArgs e)
		{
			if (!ValidateMeasures())
			{
				e.Page = wizMeasures;
			}
			else
			{
				PopulateDimensions();
				PopulateMeasures();
				PopulateCalculationsControls();
			}
		}
		/// <summary>
		/// Rejects an empty table, a measure on a field used by a dimension, a field missing from
		/// Table, and a repeated caption. A blank caption counts as null, so two blank captions
		/// also count as duplicates. Stops at the first problem.
		/// </summary>
		private bool ValidateMeasures()
		{
			DataTable dt = (DataTable)dgvMeasures.DataSource;
			if (dt.Rows.Count == 0)
			{
				MessageBox.Show("nomeasures");
				return false;
			}
			var captions = new HashSet<string>();
			foreach (DataRow row in dt.Rows)
			{
				var field = (string)row["field"];

				// see if the field is used in a time level
				if (FieldsUsedAsLevels.Contains(field))
				{
					MessageBox.Show("levelusedasmeasure" + field);
					return false;
				}
				else
				{
					// does the field exist as a field
					if (Table.Fields[field] == null)
					{
						MessageBox.Show("measurefieldmissing" + field);
						return false;
					}
				}
				var caption = (row["caption"] == null || row["caption"] == DBNull.Value) ? null : (string)row["caption"];
				if (captions.Contains(caption))
				{
					MessageBox.Show(TextResources.GetString("cubebuildDuplicateMeasureCaption"));
					return false;
				}
				captions.Add(caption);
			}
			return true;
		}
		/// <summary>
		/// The calculations table and any existing calculations are loaded on the first call only.
		/// The measure tree is rebuilt on every call to match the current measures. With no
		/// calculations, the editor boxes are cleared and disabled.
		/// </summary>
		private void PopulateCalculationsControls()
		{
			if (!PopulateCalculationsControlsCalled)
			{
				var dt = new DataTable();
				dt.Columns.Add(new DataColumn("caption", typeof(string)));
				dt.Columns.Add(new DataColumn("mdx", typeof(string)));
				dt.Columns.Add(new DataColumn("formatstring", typeof(string)));
				// The calculation column holds the CalculatedMeasure object itself. The other
				// columns mirror its fields for display and are rewritten by
				// FlushCurrentCalculation.
				dt.Columns.Add(new DataColumn("calculation", typeof(CalculatedMeasure)));
				dgvCalculations.DataSource = dt;

				if (EditingDB != null)
				{
					foreach (var cm in EditingDB.Cube.CalculatedMeasures)
					{
						AddCalculation(cm);
					}
				}
			}
			PopulateMeasuresForCalcTree();
			if (dgvCalculations.Rows.Count == 0)
			{
				SelectCalculation(-1);
			}
			PopulateCalculationsControlsCalled = true;
		}
		/// <summary>
		/// Lists visible measures, then visible calculations, each tagged with its object so drags
		/// can build names and renames can find the right node.
		/// </summary>
		private void PopulateMeasuresForCalcTree()
		{
			MeasuresForCalcsTree.Nodes.Clear();
			if (Measures != null)
			{
				foreach (var measure in Measures)
				{
					if (!measure.Visible)
					{
						continue;
					}
					var mn = new MeasureNode(measure.Caption);
					mn.Tag = measure;
					MeasuresForCalcsTree.Nodes.Add(mn);
				}
			}
			var dt = (DataTable)dgvCalculations.DataSource;
			if (dt != null)
			{
				foreach (DataRow row in dt.Rows)
				{
					var calc = (CalculatedMeasure)row["calculation"];
					if (!calc.Visible)
					{
						continue;
					}
					var cn = new CalculatedMeasureNode(calc.Caption);
					cn.Tag = calc;
					MeasuresForCalcsTree.Nodes.Add(cn);
				}
			}
		}
		/// <summary>
		/// Both methods build a throwaway connection of the current type with empty server,
		/// database and cube, and let the data engine turn the caption into a hierarchy or member
		/// name.
		/// </summary>
		private string CreateHierarchyUniqueName(string Caption)
		{
			// need to assign a unique name that won't clash with any connection
			var conn = new TalmeVio.Data.Connection(ConnectionType, "", "", "");
			return _wbs.DataEngine.FixHierarchyName(conn, Caption);
		}
		/// <summary>
		/// Member names are placed under [Measures].
		/// </summary>
		private string CreateMeasureUniqueName(string Caption)
		{
			// need to assign a unique name that won't clash with any connection
			var conn = new TalmeVio.Data.Connection(ConnectionType, "", "", "");
			return _wbs.DataEngine.FixMemberName(conn, Caption, "[Measures]");
		}
		private string GetMeasureUniqueName(Field f, AggregateTypes agg)
		{
			var m = Measures.First(mm => mm.Field == f.Name && mm.AggregateType == agg);
			return "[Measures].[" + m.Caption + "]";
		}
		/// <summary>
		/// Dragging a measure or calculation out of the tree carries its unique name as Unicode
		/// text; the formula box accepts drops.
		/// </summary>
		private void MeasuresForCalcsTree_ItemDrag(object sender, ItemDragEventArgs e)
		{
			var n = e.Item as TreeNode;
			if (n == null)
			{
				return;
			}
			string caption = null;
			if (n.Tag is Measure)
			{
				caption = ((Measure)n.Tag).Caption;
			}
			else if (n.Tag is CalculatedMeasure)
			{
				caption = ((CalculatedMeasure)n.Tag).Caption;
			}
			DataObject dObj = new DataObject();
			dObj.SetText(CreateMeasureUniqueName(caption), TextDataFormat.UnicodeText);
			this.DoDragDrop(dObj, DragDropEffects.All);
		}
		/// <summary>
		/// Captions are read from the tree, so hidden measures are left out and visible
		/// calculations are included.
		/// </summary>
		private IEnumerable<string> MeasureCaptions
		{
			get { var captions = MeasuresForCalcsTree.Nodes.Cast<TreeNode>().Select(node => node.Text); return captions; }
		}
		private string GetNewCalcCaption()
		{
			return "Calculation " + NewMemberSuffix++;
		}
		private void btnNewCalc_Click(object sender, EventArgs e)
		{
			AddCalculation("");
		}
		/// <summary>
		/// The template dialog receives every listed measure and calculation, plus only the time
		/// dimensions, each with a generated unique name. On OK its formula becomes a new
		/// calculation; on cancel nothing changes.
		/// </summary>
		private void btnNewCalcFromTemplate_Click(object sender, EventArgs e)
		{
			// build a UniqueName-like representation of the existing measures and dimensions
			var mList = new List<TalmeVio.Data.ReportDefinition.Member>();
			foreach (var caption in MeasureCaptions)
			{
				var m = new TalmeVio.Data.ReportDefinition.Member();
				m.Caption = caption;
				m.UniqueName = CreateMeasureUniqueName(m.Caption);
				mList.Add(m);
			}
			var dList = new List<TalmeVio.Data.ReportDefinition.Dimension>();
			foreach (var d in Dimensions)
			{
				if (d.DimensionType == Dimension.DimensionTypes.Time)
				{
					var hDim = new TalmeVio.Data.ReportDefinition.Dimension();
					hDim.Caption = d.Caption;
					hDim.UniqueName = CreateHierarchyUniqueName(hDim.Caption);
					dList.Add(hDim);
				}
			}
			using (CalculatedMemberWizard calcForm = new CalculatedMemberWizard(_wbs)) {
			calcForm.Init(ServerVersion, mList, dList);
			if (calcForm.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
			AddCalculation(calcForm.Mdx);
			}
		}

		/// <summary>
		/// Flushes the editor's text to its row first. Moving the current cell to the new row
		/// raises RowEnter, which loads that row into the editor. New calculations get the next
		/// default caption and the format "0.00".
		/// </summary>
		private void AddCalculation(string mdx)
		{
			FlushCurrentCalculation();

			var cm = new CalculatedMeasure();
			cm.Caption = GetNewCalcCaption();
			cm.Mdx = mdx;
			cm.FormatString = "0.00";

			var dt = (DataTable)dgvCalculations.DataSource;
			dt.Rows.Add(new object[] { cm.Caption, cm.Mdx, cm.FormatString, cm });
			dgvCalculations.CurrentCell = dgvCalculations.Rows[dgvCalculations.Rows.Count - 1].Cells[0];
			PopulateMeasuresForCalcTree();
		}
		/// <summary>
		/// Works like the text overload but keeps the object's own caption, formula and format;
		/// used when loading an edited cube.
		/// </summary>
		private void AddCalculation(CalculatedMeasure calc)
		{
			FlushCurrentCalculation();

			var dt = (DataTable)dgvCalculations.DataSource;
			dt.Rows.Add(new object[] { calc.Caption, calc.Mdx, calc.FormatString, calc });
			dgvCalculations.CurrentCell = dgvCalculations.Rows[dgvCalculations.Rows.Count - 1].Cells[0];
			PopulateMeasuresForCalcTree();
		}
		/// <summary>
		/// Loads a grid row into the editor, or clears and disables the editor for an out-of-range
		/// index such as -1. EditingCalcRow is reset first because setting CalcName.Text raises
		/// TextChanged, which would otherwise write the new caption into the previously edited row.
		/// </summary>
		private void SelectCalculation(int idx)
		{
			this.EditingCalcRow = -1;
			var show = false;
			DataGridViewRow row = idx < 0 || idx >= dgvCalculations.Rows.Count ? null : dgvCalculations.Rows[idx];
			if (row != null)
			{
				var drv = (DataRowView)row.DataBoundItem;
				CalcName.Text = (string)drv["caption"];
				CalcMdx.Text = (string)drv["mdx"];
				CalcFmt.Text = (string)drv["formatstring"];
				EditingCalcRow = row.Index;
				show = true;
			}
			else
			{
				CalcName.Text = CalcMdx.Text = CalcFmt.Text = "";
				EditingCalcRow = -1;
				show = false;
			}
			CalcName.Enabled = CalcMdx.Enabled = CalcFmt.Enabled = show;
		}
		/// <summary>
		/// Writes the editor boxes into the edited row's CalculatedMeasure and its display columns.
		/// Every leading '=' is stripped from the formula, so "==A+B" is stored as "A+B". An
		/// invalid row index just resets it to -1.
		/// </summary>
		private void FlushCurrentCalculation()
		{
			if (EditingCalcRow < 0 || EditingCalcRow >= dgvCalculations.Rows.Count)
			{
				EditingCalcRow = -1;
				return;
			}
			else
			{
				DataGridViewRow row = dgvCalculations.Rows[EditingCalcRow];
				DataRowView drv = (DataRowView)row.DataBoundItem;

				CalculatedMeasure c = (CalculatedMeasure)drv["calculation"];
				c.Caption = CalcName.Text;
				c.Mdx = CalcMdx.Text.TrimStart(new char[] { '=' });
				c.FormatString = CalcFmt.Text;

				drv["caption"] = c.Caption;
				drv["mdx"] = c.Mdx;
				drv["formatstring"] = c.FormatString;
				
			}

		}

		/// <summary>
		/// Saves the old row before loading the entered one, so edits are kept when moving between
		/// calculations.
		/// </summary>
		private void dgvCalculations_RowEnter(object sender, DataGridViewCellEventArgs e)
		{
			FlushCurrentCalculation();
			SelectCalculation(e.RowIndex);
		}
		/// <summary>
		/// Delete button: pending edits are saved first. EditingCalcRow is then cleared, because
		/// deleting shifts later rows up and a later flush would write into the wrong calculation.
		/// </summary>
		private void dgvCalculations_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.ColumnIndex != CalculationDeleteButtonColumn || e.RowIndex < 0 || e.RowIndex >= dgvCalculations.Rows.Count)
			{
				return;
			}
			FlushCurrentCalculation();
			EditingCalcRow = -1;

			DataGridViewRow dgvRow = dgvCalculations.Rows[e.RowIndex];
			DataRowView drv = (DataRowView)dgvRow.DataBoundItem;
			drv.Delete();

			if (dgvCalculations.Rows.Count == 0)
			{
				SelectCalculation(-1);
			}
			PopulateMeasuresForCalcTree();
		}
		/// <summary>
		/// Renames live: the new caption goes to the object, its grid row and the matching tree
		/// node, found by reference on Tag. Invalidate and Update repaint the grid at once.
		/// </summary>
		private void CalcName_TextChanged(object sender, EventArgs e)
		{
			if (EditingCalcRow < 0 || EditingCalcRow >= dgvCalculations.Rows.Count)
			{
				return;
			}
			DataGridViewRow row = dgvCalculations.Rows[EditingCalcRow];
			DataRowView drv = (DataRowView)row.DataBoundItem;

			// update the row and the treenode for the calculation
			CalculatedMeasure c = (CalculatedMeasure)drv["calculation"];
			c.Caption = CalcName.Text;
			drv["caption"] = c.Caption;
			foreach (TreeNode n in MeasuresForCalcsTree.Nodes)
			{
				if (n.Tag == c)
				{
					n.Text = c.Caption;
					break;
				}
			}
			dgvCalculations.Invalidate();
			dgvCalculations.Update();
		}
		/// <summary>
		/// Last page: Next saves the calculations, fills the Cube definition and builds it; the
		/// build closes the form.
		/// </summary>
		private void wizCalculations_CloseFromNext(object sender, TalmeVio.Excel.UserInterface.Wizard.PageEventArgs e)
		{
			if (!PopulateCalculations())
			{
				e.Page = wizCalculations;
				return;
			}
			Cube cub = PopulateCube();
			BuildCube(cub);
		}
		#endregion

		#region Populate Structures
		/// <summary>
		/// Turns the tree into Dimension objects, skipping dimensions with no levels. Each gets one
		/// hierarchy named like the dimension, starting with an All level.
		/// </summary>
		private bool PopulateDimensions()
		{
			Dimensions = new List<Dimension>();
			foreach (DimensionNode dimNode in treeDimensions.Nodes)
			{
				// dimensions need a levels node with at least one level
				if (dimNode.Nodes.Count == 0 || GetLevelsNode(dimNode).Nodes.Count == 0)
				{
					continue;
				}
				var lvls = GetLevelsNode(dimNode);

				// create the dimension
				string name = dimNode.Text;
				var dim = new Dimension();
				dim.Caption = name;
				Dimensions.Add(dim);

				// and a hierarchy
				var hier = new Hierarchy();
				hier.Caption = name;
				dim.Hierarchies.Add(hier);

				// add a default level
				var lvl = new Level();
				lvl.Caption = "All " + name;
				lvl.Type = Level.LevelTypes.All;
				hier.Levels.Add(lvl);

				// Checked date parts become levels named after the dimension, and only the first
				// checked level gets the source field as CaptionField. Order Date with Year and
				// Month checked gives All Order Date, then Order Date Year with CaptionField Order
				// Date, then Order Date Month with a null CaptionField.
				if (dimNode.DimType == Dimension.DimensionTypes.Time)
				{
					dim.DimensionType = Dimension.DimensionTypes.Time;
					string captionField = (string)lvls.Tag;
					foreach (LevelNode lvlNode in lvls.Nodes)
					{
						if (lvlNode.Checked)
						{
							Level levelType = new Level();
							levelType.Caption = name + " " + lvlNode.Text;
							levelType.Type = lvlNode.LvlType;
							levelType.CaptionField = captionField;
							levelType.SortOrder = Level.LevelSortOrders.Name;

							hier.Levels.Add(levelType);
							captionField = null;
						}
					}
					var optsN = GetOptionsNode(dimNode);
					dim.CreateMissingMembers = optsN.Nodes[0].Checked;
				}
				else
				{
					// Other dimensions: each level node becomes a level whose caption and field
					// are the node text. Each member property node becomes a property with its
					// text as both caption and field.
					foreach (LevelNode lvlNode in lvls.Nodes)
					{
						lvl = new Level();
						lvl.Caption = lvlNode.Text;
						lvl.Type = Level.LevelTypes.None;
						lvl.CaptionField = lvlNode.Text;
						hier.Levels.Add(lvl);

						// any member properties on the node to be added as member properties
						foreach (TreeNode n in lvlNode.Nodes)
						{
							if (n is MemberPropertiesNode)
							{
								foreach (MemberPropertyNode mpn in n.Nodes)
								{
									var mp = new MemberProperty();
									mp.Caption = mpn.Text;
									mp.Field = mpn.Text;
									lvl.Properties.Add(mp);
								}
							}
						}
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Converts measure rows into Measure objects. Square brackets are removed from captions,
		/// so "[Sales]" becomes "Sales", and the aggregate name is parsed back ignoring case.
		/// </summary>
		private bool PopulateMeasures()
		{
			Measures = new List<Measure>();

			DataTable dt = (DataTable)dgvMeasures.DataSource;
			foreach (DataRow row in dt.Rows)
			{
				if (row["caption"] == null)
				{
					MessageBox.Show("invalid caption");
					return false;
				}
				var caption = row["caption"].ToString().Replace("[", "").Replace("]", "");
				var fld = Table.Fields.Find(f => f.Name == (string)row["field"]);
				var agg = (string)row["aggregate"];
				var measure = new Measure();
				measure.Caption = caption;
				measure.Field = fld.Name;
				measure.AggregateType = Enum.ParseEnum<AggregateTypes>(agg, true);
				measure.FormatString = (string)row["formatstring"];
				Measures.Add(measure);
			}
			return true;
		}
		/// <summary>
		/// Flushes pending editor text first so the last edit is included. A calculation with an
		/// empty caption stops the build.
		/// </summary>
		private bool PopulateCalculations()
		{
			FlushCurrentCalculation();
			Calculations = new List<CalculatedMeasure>();

			DataTable dt = (DataTable)dgvCalculations.DataSource;
			foreach (DataRow row in dt.Rows)
			{
				CalculatedMeasure c = (CalculatedMeasure)row["calculation"];
				if (string.IsNullOrEmpty(c.Caption))
				{
					MessageBox.Show("invalid caption");
					return false;
				}
				Calculations.Add(c);
			}
			return true;
		}
		/// <summary>
		/// New cube: a fresh Cube whose connection points to a file named by the cube's Guid plus
		/// .cub in the temp folder, with database and cube named from the Name box. Edit mode: the
		/// existing cube is renamed in place. In both cases the dimensions, measures and
		/// calculations are replaced by the lists built from the pages.
		/// </summary>
		private Cube PopulateCube()
		{
			Cube ret;
			if (EditingDB == null)
			{
				ret = new Cube();
				var tempPath = Path.GetTempPath();
				var cubeFile = ret.Guid.ToString() + ".cub";
				var cubeFullName = Path.Combine(tempPath, cubeFile);
				ret.Connection = new TalmeVio.Data.Connection(this.ConnectionType, cubeFullName, cubeName.Text, cubeName.Text);
			}
			else
			{
				ret = EditingDB.Cube;
				ret.Connection.Database = new StringVariable(cubeName.Text);
				ret.Connection.Cube = new StringVariable(cubeName.Text);
			}
			ret.Dimensions.Clear();
			ret.Measures.Clear();
			ret.CalculatedMeasures.Clear();
			ret.Dimensions.AddRange(Dimensions);
			ret.Measures.AddRange(Measures);
			ret.CalculatedMeasures.AddRange(Calculations);
			if (UpdateCubeDef != null)
			{
				UpdateCubeDef(ret);
			}
			return ret;
		}
		private void BuildCube(Cube cub)
		{
			// Drops the engine's cached data and open connections before the build.
			_wbs.DataEngine.ClearCache();
			_wbs.DataEngine.CheckAndCloseConnections();

			// garbage collect and wait to release the hold on the cube
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
			// The second collection reclaims objects whose finalizers have just run.
			System.GC.Collect();

			Database db;
			if (EditingDB == null)
			{
				db = new Database();
				db.Cube = cub;
				// A new database takes the chosen server version; an edited one keeps its own.
				db.ServerVersion = this.ServerVersion;
			}
			else
			{
				db = EditingDB;
			}
			db.DataSource = Table;
			var bld = new SpreadsheetCubeBuilder();
			TalmeVio.Data.Connection conn;
			// The build runs inside an ExcelHideUpdate scope, which is disposed when the build
			// ends, even on an exception.
			using (new TalmeVio.Excel.Model.ExcelHideUpdate(_wbs.Application, this))
			{
				conn = bld.BuildCube(_wbs.DataEngine, _wb, db);
			}

			// only add a connection if an existing one isnt found
			if (EditingDB == null)
			{
				// Compares each workbook connection with the built one while tracking the highest
				// Id. If none matches, the new connection gets the next Id: Ids 1 and 3 give 4.
				bool found = false;
				int maxId = 0;
				foreach (var con in _wb.Connections)
				{
					if (con == conn)
					{
						found = true;
						break;
					}
					maxId = Math.Max(maxId, con.Id);
				}
				if (!found)
				{
					// give it a new id
					conn.Id = maxId + 1;
					_wb.Connections.Add(conn);
				}
			}
			else
			{
				// editing - then update the copy in the workbook if found
				bld.UpdateExistingConnections(conn, _wb);
			}

			// Reached only after a successful build; the result is stored and the form closes with
			// OK.
			this.DatabaseResult = db;
			DialogResult = DialogResult.OK;
			Close();
		}
		#endregion
	}
}
