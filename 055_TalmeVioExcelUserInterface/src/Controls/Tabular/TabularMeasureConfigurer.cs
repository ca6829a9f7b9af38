/*
 * A WinForms control that edits a measure column's filter and number format. SetColumn loads the
 * column's current TableFilter into the operator combo and the two range pickers. User edits then
 * go through the event handlers into ConfigureColumn, which rebuilds the column's Function and
 * FormatString, and the handlers raise Changed afterwards. The shared _inSetup flag stops those
 * handlers from writing back while values are being set from code. Init has to run first, because
 * the pickers, the data type lookup and the format dialog all use the workbook set.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	public class TabularMeasureConfigurer : UserControl
	{
		private WorkbookSet _wbs;
		private Connection _conn;
		private MeasureColumn? _mc;
		/// <summary>
		/// True while Clear or SetColumn write to the controls, so the change events those writes
		/// raise do not rewrite the column or raise Changed.
		/// </summary>
		private bool _inSetup;

		private TextBox txtNumFmt;
		private Button butNumFmt;
		private ComparisonOperatorsComboBox comparisonOperatorsComboBox1;
		private TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeDoublePicker excelRangeDoublePicker1;
		private TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeDoublePicker excelRangeDoublePicker2;
		private Label _numberFormatLabel;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public TabularMeasureConfigurer()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// This has to run before SetColumn or the format button is used, since GetFilterItem and
		/// butNumFmt_Click read _wbs.
		/// </summary>
		public void Init(WorkbookSet wbs)
		{
			_wbs = wbs;
			excelRangeDoublePicker1.InitExcelRangePicker(_wbs);
			excelRangeDoublePicker2.InitExcelRangePicker(_wbs);
		}

		/// <summary>
		/// Detaches the column and empties the filter controls. The column's Function and the
		/// format text box are left as they are.
		/// </summary>
		public void Clear()
		{
			try {
				_inSetup = true;
				_mc = null;
                comparisonOperatorsComboBox1.SelectedOperator = ComparisonOperators.None;
				excelRangeDoublePicker1.Value = null;
				excelRangeDoublePicker2.Value = null;
			} finally {
				_inSetup = false;
			}
		}

		/// <summary>
		/// A DoubleFilterItem is returned as it is. Otherwise a new item copies the operator of a
		/// comparison filter and, when the filter's variable is a range variable with a valid
		/// range, wraps that range in a DoubleRangeVariable. Null input gives an empty item with no
		/// value.
		/// </summary>
		private DoubleFilterItem? ConvertToDoubleFilterItem(IFilterItem? filter)
		{
			if(filter is DoubleFilterItem df)
			{
				return df;
			}

			IComparisonFilterItem? comp = filter as IComparisonFilterItem;
			IRangeVariable? rangeVar = (filter as IFilterValueItem)?.Variable as IRangeVariable;
			DoubleFilterItem rtn = new();
			if (comp != null)
			{
				rtn.Operator = comp.Operator;
			}
			if (rangeVar != null && rangeVar.RangeIsOK)
			{
				rtn.Value = new DoubleRangeVariable(rangeVar.Range);
			}
			return rtn;
		}

        /// <summary>
        /// Picks the filter item type from the data type of the underlying table column, found by
        /// _mc's table and column names on _conn, so _mc must be set. Boolean, DateTime and String
        /// items get the picker's range re-wrapped in a typed variable only when the value is an
        /// IRangeVariable. Any other type keeps the variable as it is.
        /// </summary>
        private IFilterItem GetFilterItem(IVariable<double> variable)
		{
			switch(TalmeVio.Data.Properties.Column.GetDataType(_wbs.DataEngine.GetTableColumn(_conn, _mc!.TableName, _mc.ColumnName)))
			{
				case DataTypes.Boolean:
					{
						BoolFilterItem bt = new BoolFilterItem();
						if (variable is IRangeVariable)
						{
							bt.Value = new BoolRangeVariable(((IRangeVariable)variable).Range);
						}
						return bt;
					}
				case DataTypes.DateTime:
					{
						DateTimeFilterItem dt = new DateTimeFilterItem();
						if (variable is IRangeVariable)
						{
							dt.Value = new DateTimeRangeVariable(((IRangeVariable)variable).Range);
						}
						return dt;
					}
				case DataTypes.String:
					{
						StringFilterItem st = new StringFilterItem();
                        st.SearchType = SearchStringTypes.Unknown;
						if (variable is IRangeVariable)
						{
							st.Value = new StringRangeVariable(((IRangeVariable)variable).Range);
						}
						return st;
					}
				default:
					{
						DoubleFilterItem dt = new DoubleFilterItem();
						dt.Value = variable;
						return dt;
					}
			}
		}

		public void SetColumn(Connection conn, MeasureColumn? mc)
		{
			// Returns early when both the connection and the column equal the current ones, so
			// re-selecting the same column leaves the controls untouched.
			if(conn == _conn && mc == _mc)
			{
				return;
			}
			if(mc == null)
			{
				_conn = conn;
				Clear();
				txtNumFmt.Text = string.Empty;
				EnableRangeControls();
				return;
			}
			try {
				_inSetup = true;

				_conn = conn;
				_mc = mc;
				// Metric columns take no filter, so the combo is locked at None.
				comparisonOperatorsComboBox1.Enabled = !(_mc is MetricColumn);
				if (_mc is MetricColumn)
				{
                    comparisonOperatorsComboBox1.SelectedOperator = ComparisonOperators.None;
				}
				else
				{
					if(_mc!.Function != null && _mc.Function is TableFilter)
					{
						TableFilter tf = (TableFilter)_mc.Function;
						// A combination filter is shown as a between: item 0 is the lower bound
						// and item 1 the upper. A GreaterThan lower bound means exclusive, and any
						// other operator shows Between. At least two items are needed here.
						if(tf.Filter is CombinationFilterItem)
						{
							CombinationFilterItem ac = (CombinationFilterItem)tf.Filter;
							DoubleFilterItem? item1 = ConvertToDoubleFilterItem(ac.Items[0]);
							DoubleFilterItem? item2 = ConvertToDoubleFilterItem(ac.Items[1]);
							if (item1.Operator == ComparisonOperators.GreaterThan)
							{
								comparisonOperatorsComboBox1.SelectedOperator = ComparisonOperators.BetweenExclusive;
							}
							else
							{
								comparisonOperatorsComboBox1.SelectedOperator = ComparisonOperators.Between;
							}
							excelRangeDoublePicker1.Value = item1.Value;
							excelRangeDoublePicker2.Value = item2.Value;
						}
						else
						{
							DoubleFilterItem? df = ConvertToDoubleFilterItem(tf.Filter);
							comparisonOperatorsComboBox1.SelectedOperator = df.Operator;
							excelRangeDoublePicker1.Value = df.Value;
							excelRangeDoublePicker2.Value = null;
						}
					} 
					else
					{
                        comparisonOperatorsComboBox1.SelectedOperator = ComparisonOperators.None;
					}
				}

				txtNumFmt.Text = _mc.FormatString;
				// Called directly because the combo's SelectedIndexChanged handler returns early
				// while _inSetup is true.
				EnableRangeControls();
			} finally {
				_inSetup = false;
			}
		}

		/// <summary>
		/// Rebuilds _mc.Function from the controls each time. For example, Between with pickers 10
		/// and 20 gives an AND of "&gt;= 10" then "&lt;= 20", and BetweenExclusive gives "&gt; 10"
		/// and "&lt; 20". The casts assume each item from GetFilterItem is an
		/// IComparisonFilterItem.
		/// </summary>
		private void ConfigureColumn()
		{
			if(_mc == null || _inSetup)
			{
				return;
			}

			switch(comparisonOperatorsComboBox1.SelectedOperator)
			{
                case ComparisonOperators.None:
					_mc.Function = null;
					break;
				case ComparisonOperators.BetweenExclusive:
				case ComparisonOperators.Between:
					{
						CombinationFilterItem cf = new AndFilterItem();

						IFilterItem item1 = GetFilterItem(excelRangeDoublePicker1.Value);
						((IComparisonFilterItem)item1).Operator = comparisonOperatorsComboBox1.SelectedOperator == ComparisonOperators.BetweenExclusive ? ComparisonOperators.GreaterThan : ComparisonOperators.GreaterThanOrEqualTo;
						cf.Items.Add(item1);

						IFilterItem item2 = GetFilterItem(excelRangeDoublePicker2.Value);
						((IComparisonFilterItem)item2).Operator = comparisonOperatorsComboBox1.SelectedOperator == ComparisonOperators.BetweenExclusive ? ComparisonOperators.LessThan : ComparisonOperators.LessThanOrEqualTo;
						cf.Items.Add(item2);

						TableFilter tf = new TableFilter();
						tf.Filter = cf;
						_mc.Function = tf;
						break;
					}
				default:
					{
						IFilterItem item1 = GetFilterItem(excelRangeDoublePicker1.Value);
						((IComparisonFilterItem)item1).Operator = comparisonOperatorsComboBox1.SelectedOperator;
						TableFilter tf = new TableFilter();
						tf.Filter = item1;
						_mc.Function = tf;
						break;
					}
			}


			// An empty format text is stored as null.
			_mc.FormatString = string.IsNullOrEmpty(txtNumFmt.Text) ? null : txtNumFmt.Text;
			
		}

		private void comparisonOperatorsComboBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			if(_inSetup)
			{
				return;
			}
			// Runs before ConfigureColumn so the enabled pickers match the newly chosen operator.
			EnableRangeControls();
			
			ConfigureColumn();

			OnChanged();
		}

		private void EnableRangeControls()
		{
			switch(comparisonOperatorsComboBox1.SelectedOperator)
			{
                case ComparisonOperators.None:
					excelRangeDoublePicker1.Enabled = false;
					excelRangeDoublePicker2.Enabled = false;
					break;
				case ComparisonOperators.BetweenExclusive:
				case ComparisonOperators.Between:
					excelRangeDoublePicker1.Enabled = true;
					excelRangeDoublePicker2.Enabled = true;
					break;
				default:
					excelRangeDoublePicker1.Enabled = true;
					excelRangeDoublePicker2.Enabled = false;
					break;
			}
		}

		private void excelRangeDoublePicker_ValueChanged(object sender, EventArgs e)
		{
			if(_inSetup)
			{
				return;
			}
			ConfigureColumn();
			OnChanged();
		}

		private void butNumFmt_Click(object sender, EventArgs e)
		{
			if(_inSetup)
			{
				return;
			}

			string numFmt;

			// The column is changed only when the dialog returns true.
			if(FormatNumberForm.ShowFormatForm(_wbs, _wbs.GetWorkbook(), txtNumFmt.Text, out numFmt))
			{
				txtNumFmt.Text = numFmt;

				ConfigureColumn();
				OnChanged();
			}
		}

		/// <summary>
		/// Raised only after a user edit has been written to the column, never during Clear or
		/// SetColumn.
		/// </summary>
		public event EventHandler? Changed;
		private void OnChanged()
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are released only on an explicit Dispose; the finalizer path goes
			// straight to the base class.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.txtNumFmt = new TextBox();
			this.butNumFmt = new Button();
			this._numberFormatLabel = new Label();
			this.excelRangeDoublePicker2 = new Controls.Excel.ExcelRangeDoublePicker();
			this.excelRangeDoublePicker1 = new Controls.Excel.ExcelRangeDoublePicker();
			this.comparisonOperatorsComboBox1 = new ComparisonOperatorsComboBox();
			this.SuspendLayout();
			// 
			// txtNumFmt
			// 
			this.txtNumFmt.Location = new System.Drawing.Point(134, 80);
			this.txtNumFmt.Name = "txtNumFmt";
			this.txtNumFmt.ReadOnly = true;
			this.txtNumFmt.Size = new System.Drawing.Size(121, 20);
			this.txtNumFmt.TabIndex = 4;
			// 
			// butNumFmt
			// 
			this.butNumFmt.Location = new System.Drawing.Point(261, 78);
			this.butNumFmt.Name = "butNumFmt";
			this.butNumFmt.Size = new System.Drawing.Size(28, 23);
			this.butNumFmt.TabIndex = 5;
			this.butNumFmt.Text = "...";
			this.butNumFmt.UseVisualStyleBackColor = true;
			this.butNumFmt.Click += new EventHandler(this.butNumFmt_Click);
			// 
			// _numberFormatLabel
			// 
			this._numberFormatLabel.AutoSize = true;
			this._numberFormatLabel.Location = new System.Drawing.Point(3, 83);
			this._numberFormatLabel.Name = "_numberFormatLabel";
			this._numberFormatLabel.Size = new System.Drawing.Size(79, 13);
			this._numberFormatLabel.TabIndex = 3;
			this._numberFormatLabel.Text = "Number Format";
			// 
			// excelRangeDoublePicker2
			// 
			this.excelRangeDoublePicker2.AllowResizeableControlSelection = false;
			this.excelRangeDoublePicker2.Anchor = ((AnchorStyles.Top | AnchorStyles.Left)
			| AnchorStyles.Right);
			this.excelRangeDoublePicker2.Enabled = false;
			this.excelRangeDoublePicker2.Location = new System.Drawing.Point(134, 32);
			this.excelRangeDoublePicker2.Name = "excelRangeDoublePicker2";
			this.excelRangeDoublePicker2.ShowTextbox = true;
			this.excelRangeDoublePicker2.Size = new System.Drawing.Size(192, 23);
			this.excelRangeDoublePicker2.TabIndex = 2;
			this.excelRangeDoublePicker2.ValueChanged += new EventHandler(this.excelRangeDoublePicker_ValueChanged);
			// 
			// excelRangeDoublePicker1
			// 
			this.excelRangeDoublePicker1.AllowResizeableControlSelection = false;
			this.excelRangeDoublePicker1.Anchor = ((AnchorStyles.Top | AnchorStyles.Left)
			| AnchorStyles.Right);
			this.excelRangeDoublePicker1.Enabled = false;
			this.excelRangeDoublePicker1.Location = new System.Drawing.Point(134, 3);
			this.excelRangeDoublePicker1.Name = "excelRangeDoublePicker1";
			this.excelRangeDoublePicker1.ShowTextbox = true;
			this.excelRangeDoublePicker1.Size = new System.Drawing.Size(192, 23);
			this.excelRangeDoublePicker1.TabIndex = 1;
			this.excelRangeDoublePicker1.ValueChanged += new EventHandler(this.excelRangeDoublePicker_ValueChanged);
			// 
			// comparisonOperatorsComboBox1
			// 
			this.comparisonOperatorsComboBox1.AllowBetweens = true;
			this.comparisonOperatorsComboBox1.AllowNone = true;
			this.comparisonOperatorsComboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comparisonOperatorsComboBox1.FormattingEnabled = true;
			this.comparisonOperatorsComboBox1.Location = new System.Drawing.Point(3, 3);
			this.comparisonOperatorsComboBox1.Name = "comparisonOperatorsComboBox1";
			this.comparisonOperatorsComboBox1.SelectedOperator = TalmeVio.ComparisonOperators.None;
			this.comparisonOperatorsComboBox1.Size = new System.Drawing.Size(125, 21);
			this.comparisonOperatorsComboBox1.TabIndex = 0;
			this.comparisonOperatorsComboBox1.SelectedIndexChanged += new EventHandler(this.comparisonOperatorsComboBox1_SelectedIndexChanged);
			// 
			// TabularMeasureConfigurer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this._numberFormatLabel);
			this.Controls.Add(this.excelRangeDoublePicker2);
			this.Controls.Add(this.excelRangeDoublePicker1);
			this.Controls.Add(this.comparisonOperatorsComboBox1);
			this.Controls.Add(this.butNumFmt);
			this.Controls.Add(this.txtNumFmt);
			this.Name = "TabularMeasureConfigurer";
			this.Size = new System.Drawing.Size(333, 104);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
