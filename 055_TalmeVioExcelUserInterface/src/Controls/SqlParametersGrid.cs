using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A DataGridView showing a list of SQL query parameters with editing support.
    /// </summary>
    public class SqlParametersGrid : ExcelAwareDataGridView
    {
        #region Constant Declarations

        /// <summary>
        /// Min value for a textbox column.
        /// </summary>
        private const int MIN_TEXTBOXCOLUMN_WIDTH = 20;

        #endregion

        #region Variable Declarations

        /// <summary>
        /// Parent workbook that this grid is part of.
        /// </summary>
        private Workbook _workbook;

        /// <summary>
        /// The worksheet that this report is part of (may be null).
        /// </summary>
        private Worksheet _relativeWorksheet;

        /// <summary>
        /// Column containing the parameter name.
        /// </summary>
        private DataGridViewTextBoxColumn _nameColumn;

        /// <summary>
        /// Column containing the actual values. Supports numerics, dates, text, and Excel ranges.
        /// </summary>
        private DataGridViewExcelRangeSlicerPickerColumn _valueColumn;

        /// <summary>
        /// Column determining whether the given parameter is multi-valued or not.
        /// </summary>
        private DataGridViewComboBoxColumn _isMultiValueColumn;

        #endregion

        #region Public Methods

        /// <summary>
        /// The number of parameters in the grid
        /// </summary>
        public int ParameterCount
        {
            get
            {
                // Counts every row, including the hidden rows kept for repeated parameter names,
                // so it can be more than the number of visible parameters.
                return Rows.Count;
            }
        }

        /// <summary>
        /// The default connection which stores all the parameters - not necessarily the same as the
        /// current connection for the query.
        /// </summary>
        public RelationalConnection DefaultConnection { get; private set; }

        /// <summary>
        /// Sets the default connection for the grid, and take the list of parameters from said
        /// connection.
        /// </summary>
        /// <param name="conn"></param>
        public void SetDefaultConnection(RelationalConnection conn)
        {
            // If this runs before Initialise, the value column gets DefaultConnection when
            // InitialiseDataGridView creates it. The multi-value choices below are only filled if
            // that column already exists.
            DefaultConnection = conn;

            if (_valueColumn != null)
            {
                _valueColumn.SetDefaultConnection(DefaultConnection);
            }

            // The combo cells hold enum names as strings (see AddParameterRow_Core and
            // SaveParameters), so the choices are offered as strings too. MultiValueParameter is
            // only offered when the connection's provider reports TABLE_PARAMETERS support.
            if (_isMultiValueColumn != null)
            {
                List<Parameter.MultiValueTypes> types = new List<Parameter.MultiValueTypes>();
                types.Add(Parameter.MultiValueTypes.None);
                types.Add(Parameter.MultiValueTypes.Table);

                if (WorkbookSet.DataEngine.GetProviderSupportsProp(conn, "TABLE_PARAMETERS"))
                {
                    types.Add(Parameter.MultiValueTypes.InClause);
                }

                _isMultiValueColumn.DataSource = types.Select(s => s.ToString()).ToArray();
            }
        }

        /// <summary>
        /// Save the parameters shown in the grid into the passed SqlQuery,
        /// replacing any parameters it already holds.
        /// </summary>
        /// <param name="query"></param>
        public void SaveParameters(SqlQuery query)
        {
            // Existing parameters are dropped first, so the query ends up holding exactly what the
            // grid holds.
            query.Parameters.Clear();

            List<Tuple<string, IVariable, Parameter.MultiValueTypes>> parameters =
                new List<Tuple<string, IVariable, Parameter.MultiValueTypes>>();

            // Hidden duplicate rows are included. Each row yields one parameter, in row order, so
            // every occurrence of a repeated name in the SQL gets its own entry.
            foreach (DataGridViewRow row in Rows)
            {
                string? strName = row.Cells[0].Value as string;
                if (!string.IsNullOrEmpty(strName))
                {
                    // Names are matched ignoring case under the current culture. A repeated name
                    // reuses the first row's name, value and multi-value type. For example, rows
                    // @Id and @ID both save a parameter named @Id with the first row's value.
                    Tuple<string, IVariable, Parameter.MultiValueTypes>? firstOrDefault = parameters.Find(val => string.Equals(val.Item1, strName, StringComparison.CurrentCultureIgnoreCase));

                    if (firstOrDefault == null)
                    {
                        // A cell value that is not an IVariable becomes null here.
                        firstOrDefault = new Tuple<string, IVariable, Parameter.MultiValueTypes>(strName,
                            //Need to be able to cope with the value being a range or a string (or anything else!)
                            row.Cells[1].Value as IVariable,
                            Enum.ParseEnum<Parameter.MultiValueTypes>((string)row.Cells[2].Value));
                        // Positional '?' rows are never remembered, so each one keeps its own
                        // value and type instead of sharing the first '?' row's.
                        if (strName != "?")
                        {
                            parameters.Add(firstOrDefault);
                        }
                    }

                    // Rows for which CreateParameter returns null add nothing to the query.
                    Parameter? parameter = TalmeVio.Model.Table.CreateParameter(firstOrDefault.Item1, firstOrDefault.Item2, firstOrDefault.Item3);
                    if (parameter != null)
                    {
                        query.Parameters.Add(parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Initialise the control passed with the parameters based on the SqlQuery.
        /// If the parameters object in the query has any entries, they are used
        /// otherwise the query text is parsed for parameters.
        /// </summary>
        /// <param name="query"></param>
        public void LoadParameters(TalmeVio.Data.Relational.SqlQuery query)
        {
            // Loading replaces all rows. The counter numbers '?' markers as ?0, ?1 and so on, so
            // positional parameters never count as duplicates of each other.
            Rows.Clear();

            HashSet<string> seenParameterNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            int unnamedParameterCounter = 0;
            foreach (Parameter parameter in GetParameters(query))
            {
                AddParameterRow(ref unnamedParameterCounter, seenParameterNames, parameter.Name, parameter.Variable, parameter.MultiValue);
            }
        }

        /// <summary>
        /// Given the list of parameters from a SQLBuilder query, update the list of parameters in the grid.
        /// </summary>
        /// <param name="newParameters">List provided from the query builder library</param>
        /// <param name="sql">Passed in to allow parsing of parameter names that have been pasted in</param>
        public void UpdateParameters(ActiveDatabaseSoftware.ActiveQueryBuilder.ParameterList newParameters, string sql)
        {
            int unnamedParameterCounter = 0;

            Dictionary<string, Tuple<IVariable, Parameter.MultiValueTypes>> existingParameters =
                new Dictionary<string, Tuple<IVariable, Parameter.MultiValueTypes>>();

            // Capture the current values before the grid is cleared, keyed by name, so entered
            // values survive when the query builder reports its parameters again. '?' rows are
            // keyed by position (?0, ?1, ...), so a positional value carries over only to the '?'
            // at the same position.
            foreach (DataGridViewRow row in Rows)
            {
                string? parameterName = row.Cells[0].Value as string;
                IVariable? value = row.Cells[1].Value as IVariable;

                //Need to be able to cope with the value being a range or a string (or anything else!)
                Parameter.MultiValueTypes multiValue =
                    Enum.ParseEnum<Parameter.MultiValueTypes>((string)row.Cells[2].Value);

                if (parameterName == "?")
                {
                    parameterName = parameterName + unnamedParameterCounter++;
                }

                // Rows with no name or no IVariable value are not carried over. The first row with
                // a given name is kept and later ones are ignored, and keys here match exactly,
                // including case.
                if (!string.IsNullOrEmpty(parameterName) && value != null && !existingParameters.ContainsKey(parameterName))
                {
                    existingParameters[parameterName] = new Tuple<IVariable, Parameter.MultiValueTypes>(value, multiValue);
                }
            }

            // Restart numbering so the new '?' markers get the same keys as the rows captured
            // above.
            unnamedParameterCounter = 0;

            // Clearing has to follow the capture loop, which reads the old rows.
            Rows.Clear();

            HashSet<string> seenParameterNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            foreach (string parameterName in GetParameters(newParameters, sql))
            {
                AddParameterRow(ref unnamedParameterCounter, existingParameters, seenParameterNames, parameterName);
            }
        }

        /// <summary>
        /// Set up the SqlParametersGrid.
        /// </summary>
        /// <param name="workbookSet"></param>
        /// <param name="workbook"></param>
        /// <param name="relativeWorksheet"></param>
        public void Initialise(WorkbookSet workbookSet, Workbook workbook, Worksheet relativeWorksheet)
        {
            // The base setup runs first. The workbook and worksheet must be stored before
            // InitialiseDataGridView, which passes them to the value column's constructor.
            Initialise(workbookSet);
            _workbook = workbook;
            _relativeWorksheet = relativeWorksheet;

            InitialiseDataGridView();
        }
        #endregion

        #region DataGridView Initialisation

        /// <summary>
        /// Initialise the DataGridView.
        /// </summary>
        private void InitialiseDataGridView()
        {
            // Names come from the query, so the user can only edit values and multi-value types.
            _nameColumn = new DataGridViewTextBoxColumn
            {
                HeaderText = TextResources.GetString("sqlparmName"),
                Name = "nameColumn",
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };

            _valueColumn = new DataGridViewExcelRangeSlicerPickerColumn(_workbook, _relativeWorksheet)
            {
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                HeaderText = TextResources.GetString("sqlparmValue"),
                MinimumWidth = MIN_TEXTBOXCOLUMN_WIDTH,
                Name = "valueCellColumn",
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            _valueColumn.SetDefaultConnection(DefaultConnection);

            _isMultiValueColumn = new DataGridViewComboBoxColumn
            {
                HeaderText = TextResources.GetString("sqlparmMultiValue"),
                Name = "multiValueColumn",
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Width = 100
            };

            // Rows come only from the query's parameters; the user can neither add nor remove
            // them.
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                BackColor = System.Drawing.SystemColors.Control,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))),
                ForeColor = System.Drawing.SystemColors.WindowText,
                SelectionBackColor = System.Drawing.SystemColors.Highlight,
                SelectionForeColor = System.Drawing.SystemColors.HighlightText,
                WrapMode = DataGridViewTriState.True
            };

            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

            // Column order matters: SaveParameters and UpdateParameters read name, value and
            // multi-value type by cell index 0, 1 and 2.
            Columns.AddRange(new DataGridViewColumn[] {
                _nameColumn,
                _valueColumn,
                _isMultiValueColumn });

            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                BackColor = System.Drawing.SystemColors.Window,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))),
                ForeColor = System.Drawing.SystemColors.ControlText,
                SelectionBackColor = System.Drawing.SystemColors.Highlight,
                SelectionForeColor = System.Drawing.SystemColors.HighlightText,
                WrapMode = DataGridViewTriState.False
            };
            // Editing starts as soon as a cell is entered.
            EditMode = DataGridViewEditMode.EditOnEnter;
            MultiSelect = false;
            RowHeadersDefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
            {
                Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft,
                BackColor = System.Drawing.SystemColors.Control,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))),
                ForeColor = System.Drawing.SystemColors.WindowText,
                SelectionBackColor = System.Drawing.SystemColors.Highlight,
                SelectionForeColor = System.Drawing.SystemColors.HighlightText,
                WrapMode = System.Windows.Forms.DataGridViewTriState.True
            };
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.CellSelect;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Retrieve the enumeration of parameters from the passed SqlQuery.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IEnumerable<Parameter> GetParameters(SqlQuery query)
        {
            // Parameters stored on the query take precedence. Only when it has none is the SQL
            // text scanned, and each name found gets an empty string value.
            if (query.Parameters.Count > 0)
            {
                return query.Parameters;
            }
            else
            {
                return GetParsedParameters(query.CommandText)
                                 .Select(s => new Parameter(new StringVariable("") { Name = s }));
            }
        }

        /// <summary>
        /// Retrieve the enumeration of parameters from the passed parameter collection.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        private IEnumerable<string> GetParameters(ActiveDatabaseSoftware.ActiveQueryBuilder.ParameterList parameters, string sql)
        {
            // This is lazy, so names are produced while UpdateParameters adds rows, after it has
            // cleared the grid.
            if (parameters.Count > 0)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    yield return parameters[i].FullName;
                }
            }
            else
            {
                foreach (string p in GetParsedParameters(sql))
                {
                    yield return p;
                }
            }
        }

        /// <summary>
        /// Retrieve the list of parameters from the given SQL statement.
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        private IEnumerable<string> GetParsedParameters(string sql)
        {
            // The whole match is returned, so names keep their '@' prefix. A name starts with a
            // letter, followed by letters, digits or underscores. For example, "WHERE a = @Id_1 OR
            // b = @Id_1" yields "@Id_1" twice. Positional '?' markers are not matched, so this
            // path yields no unnamed parameters.
            foreach (Match match in Regex.Matches(sql, "@([a-zA-Z][a-zA-Z0-9_]*)"))
            {
                yield return match.Value;
            }
        }

        /// <summary>
        /// Add a parameter row based on the list of existing parameters inputs and the passed parameter name.
        /// </summary>
        /// <param name="unnamedParameterCounter"></param>
        /// <param name="existingParameters"></param>
        /// <param name="seenParameterNames"></param>
        /// <param name="parameterName"></param>
        private void AddParameterRow(ref int unnamedParameterCounter, Dictionary<string, Tuple<IVariable, Parameter.MultiValueTypes>> existingParameters, HashSet<string> seenParameterNames, string parameterName)
        {
            string disambiguatedName = parameterName;

            if (disambiguatedName == "?")
            {
                disambiguatedName = disambiguatedName + unnamedParameterCounter++;
            }

            // Names not captured earlier start with an empty string value and no multi-value.
            if (!existingParameters.TryGetValue(disambiguatedName, out Tuple<IVariable, Parameter.MultiValueTypes>? template))
            {
                template = new Tuple<IVariable, Parameter.MultiValueTypes>(new StringVariable(""), Parameter.MultiValueTypes.None);
            }

            AddParameterRow_Core(seenParameterNames, parameterName, disambiguatedName, template.Item1, template.Item2);
        }

        private void AddParameterRow(ref int unnamedParameterCounter, HashSet<string> seenParameterNames, string parameterName, IVariable value, Parameter.MultiValueTypes multiValue)
        {
            string disambiguatedName = parameterName;

            if (disambiguatedName == "?")
            {
                disambiguatedName = disambiguatedName + unnamedParameterCounter++;
            }

            AddParameterRow_Core(seenParameterNames, parameterName, disambiguatedName, value, multiValue);
        }

        private void AddParameterRow_Core(HashSet<string> seenParameterNames, string rawName, string disambiguatedName, IVariable value, Parameter.MultiValueTypes multiValue)
        {
            // The row shows the raw name, so a positional one stays '?'; the numbered name is only
            // used to detect repeats. A repeated name gets a hidden row, so the user edits each
            // name once while SaveParameters still emits one parameter per occurrence.
            int index = Rows.Add(new object[] { rawName, value, multiValue.ToString() });

            if (seenParameterNames.Contains(disambiguatedName))
            {
                Rows[index].Visible = false;
            }
            else
            {
                seenParameterNames.Add(disambiguatedName);
            }

            // Positional parameters are forced to None and locked.
            if (rawName == "?")
            {
                DisableMultiValueCellInRow(Rows[index]);
            }
        }

        /// <summary>
        /// Disable the multivalue cell for a positional parameter (unnamed) because it doesn't work
        /// with positional parameters and the parameter table is useless in this scenario.
        /// </summary>
        private void DisableMultiValueCellInRow(DataGridViewRow dgvRow)
        {
            // The cell is found by column name rather than by position.
            DataGridViewComboBoxCell comboBoxCell = (DataGridViewComboBoxCell)dgvRow.Cells[_isMultiValueColumn.Name];
            comboBoxCell.Value = Parameter.MultiValueTypes.None.ToString();
            comboBoxCell.ReadOnly = true;
            comboBoxCell.FlatStyle = FlatStyle.Flat;
        }
        #endregion
    }
}
