/*
 * Serialises an OLAP report-backed table to a worksheet by reshaping the report just before the
 * query runs and restoring it afterwards. PrepareUndoer runs PrepareReport in its constructor and
 * ResetReport on disposal or on failure, so every serialisation path works inside that scope. For
 * tables with a business table template, PrepareTemplateCalculations replaces the column axis with
 * one tuple per MDX-expression column, built from member names, slice tuples or resolved
 * calculation templates. The values it changes are saved in fields so ResetReport can put them
 * back. The class also picks the rowset handler chain by layout and supplies filter captions and
 * measure format strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public abstract class OlapTableSerialiser : TableSerialiser
    {
        /// <summary>
        /// Casts the table's query, so an InvalidCastException is thrown whenever that query is not
        /// a Report.
        /// </summary>
        protected Report Report => (Report) _tbl.Query;

        public OlapTableSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl) : base(de, book, sheet, tbl){}

        /// <summary>
        /// The report is reshaped at once in the PrepareUndoer constructor, and the caller must
        /// dispose the returned object to restore it.
        /// </summary>
        public override IDisposable PrepareQueryForSerialisation()
        {
            return new PrepareUndoer(this);
        }

        protected override void SerialiseToSheet(out bool cancelled, out bool paged)
        {
            // The using block restores the report even when the base serialisation throws.
            using (new PrepareUndoer(this))
            {
                base.SerialiseToSheet(out cancelled, out paged);
            }
        }

	    private void PrepareReport()
	    {
            // Subtotals are cleared first so the template calculations and the optional top-level
            // subtotal start from a clean row axis.
            ResetSubTotals();

            // Subtotal settings are not among the state saved for ResetReport, so the cleared and
            // new subtotals stay on the report after serialisation.
            if(_tbl.HasBusinessTableTemplate)
                PrepareTemplateCalculations();

            if(_tbl is TableOlap xl && xl.DisplaySubtotals)
            {
                // Only the first row dimension gets a subtotal, and indexing it needs at least one
                // dimension on the row axis.
                Dimension topDim = Report.Axes[Axes.Rows].Dimensions[0];
                topDim.Subtotal.AggregateFunction = AggregateTypes.Sum;
                topDim.Subtotal.CalculationLocation = Subtotal.CalculationLocations.Cube;
                topDim.Subtotal.InsertBefore = true;
            }
        }

        private void ResetSubTotals()
        {
            foreach(Dimension hier in Report.Axes[Axes.Rows].Dimensions)
            {
                hier.Subtotal.Clear();
            }
        }

    	/// <summary>
    	/// Each block runs only when its saved field is set, then nulls that field, so a repeated
    	/// call skips parts already restored, and a failure part-way through preparation undoes
    	/// only the parts that were recorded.
    	/// </summary>
    	private void ResetReport()
    	{
    		Report rep = _tbl.Report;

    	    if(_originalColumnSelections != null)
    	    {
    	        // The member set added by PrepareTemplateCalculations is dropped before the saved
    	        // dimensions are moved back onto the columns axis.
    	        rep.Axes[Axes.Columns].MemberSets.Clear();
    	        foreach (Dimension hier in _originalColumnSelections)
                    hier.Move(Axes.Columns);
    	        _originalColumnSelections = null;
    	    }

            if(_addedRowMemberProperties != null)
            {
                foreach(MemberProperty mp in _addedRowMemberProperties)
                {
                    // Each added property is removed through the collection it reports as its
                    // owner, so only the properties added during preparation are taken out.
                    mp.MemberProperties.Remove(mp);
                }
                _addedRowMemberProperties = null;
            }

	        if(_originalConvertPropsIntoCols.HasValue)
	        {
	            rep.LayoutOptions.ConvertRowMemberPropertiesToColumns = _originalConvertPropsIntoCols.Value;
	            _originalConvertPropsIntoCols = null;
	        }

            if(_originalDrillSortAxes != null)
            {
                rep.LayoutOptions.DrillBeforeParentAxes.Clear();
                rep.LayoutOptions.DrillBeforeParentAxes.AddRange(_originalDrillSortAxes);
                // The handler is unsubscribed here because PrepareTemplateCalculations subscribes
                // it only when it also saves the drill axes.
                rep.LayoutOptions.DrillDownMoved -= SortHandler_DrillDownMoved;
                _originalDrillSortAxes = null;
            }

	        if(_originalServerCalcMemberCount.HasValue)
	        {
	            // Removes everything appended after the recorded count, for example 3 members
	            // before and 7 after gives RemoveRange(3, 4), which also covers the DAX members
	            // GetMemberUniqueName may add.
	            rep.ServerCalculatedMembers.RemoveRange(_originalServerCalcMemberCount.Value, rep.ServerCalculatedMembers.Count - _originalServerCalcMemberCount.Value);
	            _originalServerCalcMemberCount = null;
	        }
    	}

        /// <summary>
        /// Ties the report changes to a disposable scope: PrepareReport runs on construction and
        /// ResetReport on disposal.
        /// </summary>
        private class PrepareUndoer : IDisposable
        {
            private OlapTableSerialiser _ser;

            internal PrepareUndoer(OlapTableSerialiser ser)
            {
                _ser = ser;
                try
                {
                    _ser.PrepareReport();
                }
                catch
                {
                    _ser.ResetReport();
                    throw;
                }
            }

            public void Dispose()
            {
                _ser.ResetReport();
            }
        }

        /// <summary>
        /// These fields hold the report state from before preparation, and null means there is
        /// nothing to restore for that part.
        /// </summary>
        private List<Dimension> _originalColumnSelections;
        private List<MemberProperty> _addedRowMemberProperties;
        private bool? _originalConvertPropsIntoCols;
        private List<Axes> _originalDrillSortAxes;
        private int? _originalServerCalcMemberCount;

        /// <summary>
        /// Holds the result for one template column: the calculated member's unique name, its
        /// finished MDX, and whether it is a single plain member. RegisterExpressions sets
        /// registerAsCalculation to true.
        /// </summary>
        private class BusinessTableTemplateColumnInfo
        {
            internal string uniqueName;
            internal string expression;
            internal bool isPlainMember;
            internal bool registerAsCalculation;
        }
        /// <summary>
        /// Indexed in step with the template's Columns list, with a null entry for each column that
        /// is not an MDX expression.
        /// </summary>
        private List<BusinessTableTemplateColumnInfo> _registeredColumns;

        /// <summary>
        /// Pairs each slice dimension with the unique name of its first selected item, and First
        /// throws when a dimension has no selections.
        /// </summary>
        private List<(string hierName, string memberUN)> GetSliceMembers(BusinessTableTemplateColumn.ExpressionPart expr)
        {
            return expr.Slice.Select(
	            dim => ( dim.UniqueName, GetMemberUniqueName(dim.UniqueName, dim.MemberSelections.First().Item) ) ).ToList();
        }

        /// <summary>
        /// A single member is returned bare, and several are wrapped as a tuple, for example
        /// [A].[x] and [B].[y] give "([A].[x], [B].[y])".
        /// </summary>
        private string GetSliceExpression(List<(string hierName, string memberUN)> sliceMems)
        {
            if(sliceMems.Count == 1)
                return sliceMems[0].memberUN;
            else
                return "(" + sliceMems.Select(x => x.memberUN).Join(", ") + ")";
        }

        private void RegisterColumns(Dimension hier)
        {
            // The list is rebuilt each time so its indexes match the template columns for this
            // preparation only.
            _registeredColumns = new List<BusinessTableTemplateColumnInfo>();
            foreach (BusinessTableTemplateColumn btc in _tbl.BusinessTableTemplate.Columns)
            {
                _registeredColumns.Add(RegisterExpressions(hier, btc));
            }
            ReplaceExpressionParts();
        }

        /// <summary>
        /// Turns each expression part into MDX: a lone slice member is used directly, several
        /// members become a tuple, and a part with a calculation is resolved through a calculation
        /// template. Each result then replaces its placeholder in the column expression.
        /// </summary>
        private BusinessTableTemplateColumnInfo RegisterExpressions(Dimension hier, BusinessTableTemplateColumn column)
        {
            if(column.Type != BusinessTableTemplateColumn.Types.MdxExpression)
                return null;

            Report rep = _tbl.Report;
            Connection con = rep.Connection;
            SessionCalculationSettings sessionCalcSettings = _book.SessionCalculations[con]?.Settings;

            string expr = column.Expression;

            List<string> partExpressionsCalcs = new List<string>();

            bool isPlainMember = false;
            foreach(BusinessTableTemplateColumn.ExpressionPart exprPart in column.ExpressionParts)
            {
                string partCalc;
                if(exprPart.Slice.Count == 1 && exprPart.Calculation == null)
                {
                    var sliceDim = exprPart.Slice[0];
                    string sliceMem = GetMemberUniqueName(sliceDim.UniqueName, sliceDim.MemberSelections.First().Item);
                    partCalc = sliceMem;
                }
                else
                {
                    var sliceMems = GetSliceMembers(exprPart);
                    if(exprPart.Calculation == null)
                    {
                        var sliceEx = GetSliceExpression(sliceMems);
                        sliceEx = RegisterValueExpression(rep, hier, sliceEx);
                        partCalc = sliceEx;
                    }
                    else
                    {
                        var calcTemp = _de.GetMdxCalculationTemplate(con, sessionCalcSettings, exprPart.Calculation.Value);
                        partCalc = Resolve(hier, calcTemp, sliceMems);
                    }
                }
                partExpressionsCalcs.Add(partCalc);
            }

            // A column whose whole expression is placeholder 0 over a single uncalculated member
            // is flagged so ReplaceExpressionParts neither rewrites it nor reuses its text.
            if(expr == "{XL3Expr0}" && column.ExpressionParts.Count == 1 && column.ExpressionParts[0].Slice.Count == 1 && column.ExpressionParts[0].Calculation == null)
                isPlainMember = true;

            expr = Regex.Replace(expr, @"\{XL3Expr[0-9]+\}", (m) => {
                // Reads the digits between the prefix and the closing brace, for example
                // "{XL3Expr2}" has length 10, so it takes 10 - 9 = 1 character from index 8,
                // giving 2.
                int exprIndex = int.Parse(m.Value.Substring("{XL3Expr".Length, m.Value.Length -"{XL3Expr}".Length));
                // A placeholder with no matching expression part becomes NULL instead of throwing.
                if(exprIndex <= -1 || exprIndex >= partExpressionsCalcs.Count)
                    return "NULL";
                return partExpressionsCalcs[exprIndex];
            });

            // The column's member name comes from its Guid placed in the measures hierarchy, so it
            // stays the same across preparations.
            string uniqueName = _de.FixMemberName(con, column.Guid.ToString(), hier.UniqueName);
            return new BusinessTableTemplateColumnInfo() { uniqueName = uniqueName, expression = expr, isPlainMember = isPlainMember, registerAsCalculation = true };
        }

        /// <summary>
        /// When the provider lacks NESTED_VALUE_TUPLES, the tuple is replaced by the name of a
        /// server calculated member, and an existing member with identical MDX is reused so
        /// identical slices share one member. Otherwise the expression is returned unchanged.
        /// </summary>
        private string RegisterValueExpression(Report rep, Dimension hier, string valueExpr)
        {
            Connection con = rep.Connection;

            if(!_de.GetProviderSupportsProp(con, "NESTED_VALUE_TUPLES"))
            {
                string scmName = rep.ServerCalculatedMembers.FirstOrDefault( scm => scm.Mdx == valueExpr)?.UniqueName;
                if(scmName == null)
                {
                    scmName = _de.FixMemberName(con, Guid.NewGuid().ToString(), hier.UniqueName);
                    rep.ServerCalculatedMembers.Add(new ServerCalculatedMember() { UniqueName = scmName, Mdx = valueExpr });
                }
                valueExpr = scmName;
            }
            return valueExpr;
        }

        /// <summary>
        /// Lets later columns refer to earlier ones by name: where a later column's expression
        /// contains an earlier column's full expression text, that text is replaced with the
        /// earlier column's unique name. For example col0 "X" and col1 "X + Y" turn col1 into
        /// "&lt;col0 name&gt; + Y". Columns are handled in order, so a later column sees text
        /// already rewritten by earlier passes.
        /// </summary>
        private void ReplaceExpressionParts()
        {
            for(int i = 0; i < _registeredColumns.Count; i++)
            {
                var thisCol = _registeredColumns[i];
                if (thisCol == null || thisCol.isPlainMember)
                    continue;

                string thisExpr = thisCol.expression;
                string thisID = thisCol.uniqueName;

                for (int j = i + 1; j < _registeredColumns.Count; j++)
                {
                    var nextCol = _registeredColumns[j];
                    if(nextCol == null || nextCol.isPlainMember)
                        continue;

                    if(nextCol.expression.Contains(thisExpr))
                    {
                        nextCol.expression = nextCol.expression.Replace(thisExpr, thisID);
                    }
                }
            }
        }

        private void PrepareTemplateCalculations()
        {
            Report rep = _tbl.Report;
            Connection con = rep.Connection;
            var columns     = rep.Axes[Axes.Columns];
            var rows        = rep.Axes[Axes.Rows    ];

            // The count is recorded before any registration so ResetReport removes every member
            // added from here on.
            _originalServerCalcMemberCount = rep.ServerCalculatedMembers.Count;

            // The last column dimension is taken as the hierarchy the new members belong to, and
            // Last throws when the columns axis is empty.
            Dimension measures = columns.Dimensions.Last();

            RegisterColumns(measures);

            _originalColumnSelections = new List<Dimension>();
            _originalColumnSelections.AddRange(rep.Axes[Axes.Columns].Dimensions);
            // The original column dimensions are moved to Unused, and ResetReport moves them back
            // from the saved list.
            rep.Axes[Axes.Columns].Dimensions.MoveAll(Axes.Unused);

            // Every new tuple uses the original column hierarchies as its dimensionality, holding
            // the outer tuple members first and the column's member last.
            string[] columnsHierarcies = _originalColumnSelections.Select(h => h.UniqueName).ToArray();
            MemberSet memberSet = new MemberSet();
            rep.Axes[Axes.Columns].MemberSets.Add(memberSet);

            for(int i = 0; i < _tbl.BusinessTableTemplate.Columns.Count; i++)
            {
                var column = _tbl.BusinessTableTemplate.Columns[i];
                if(column.Type != BusinessTableTemplateColumn.Types.MdxExpression)
                    continue;

                TupleSet tupleSet = new TupleSet();
                TalmeVio.Data.ReportDefinition.Tuple tuple = new TalmeVio.Data.ReportDefinition.Tuple();
                tupleSet.Add(tuple);
                // we have to give the new tuple a dimensionality
                tupleSet.Dimensionality = tuple.Dimensionality = columnsHierarcies;

                foreach (Dimension outerTupleMember in column.OuterTuple)
                    tuple.Selections.Add(outerTupleMember.MemberSelections[0].Item);

                var customMemInfo = _registeredColumns[i];
                SelectionItem sa;
                if(!customMemInfo.registerAsCalculation)
                {
                    sa = _de.InitMember(con, customMemInfo.uniqueName);
                }
                else
                {
                    sa = CreateCalcSelectionItem(customMemInfo.uniqueName, customMemInfo.expression);
                }
                tuple.Selections.Add(sa);
                // Each template column becomes its own Include selection in the one member set, in
                // template column order.
                MemberSelection selection = new MemberSelection(tupleSet, MemberSelectionType.Include, 0);

                memberSet.MemberSelections.Add(selection);
            }

            _originalConvertPropsIntoCols = rep.LayoutOptions.ConvertRowMemberPropertiesToColumns;
            // Row member properties are kept off the columns while the template owns the column
            // layout.
            rep.LayoutOptions.ConvertRowMemberPropertiesToColumns = false;

            // Drill-before-parent sorting is switched to the rows axis only when the template asks
            // for it and at least one row dimension has drills in the report's drill mode.
            if(_tbl.BusinessTableTemplate.DrillBeforeParent && rows.Dimensions.Any(d => d.HasDrills(rep.DrillMode)))
            {
	            _originalDrillSortAxes = rep.LayoutOptions.DrillBeforeParentAxes.ToList();
	            rep.LayoutOptions.DrillBeforeParentAxes.Clear();
                rep.LayoutOptions.DrillBeforeParentAxes.Add(Axes.Rows);
                rep.LayoutOptions.DrillDownMoved += SortHandler_DrillDownMoved;
            }

            // Ensure each row level has the PARENT_UNIQUE_NAME member property present
            _addedRowMemberProperties = new List<MemberProperty>();
            // Only properties added here are recorded, so ResetReport leaves properties that were
            // already present.
            foreach(Dimension iDim in rep.Axes[Axes.Rows].Dimensions)
            {
                if(! iDim.MemberProperties.Any( mp => mp.Name == "PARENT_UNIQUE_NAME"))
                {
                    var newMp = new MemberProperty(null, "PARENT_UNIQUE_NAME");
                    iDim.MemberProperties.Add(newMp);
                    _addedRowMemberProperties.Add(newMp);
                }
            }
        }

        /// <summary>
        /// When a drilled parent is moved after its children, the parent is recorded once as a
        /// system-created subtotal point. In compact layout its entry in MemberToWriteByTuple also
        /// moves after its e.Count children. For example position 2 and count 3 turn [a,b,P,c,d,e]
        /// into [a,b,c,d,e,P].
        /// </summary>
        private void SortHandler_DrillDownMoved(object sender, QueryDrillBeforeParentSortingHandler.DrillDownMovedEventArgs e)
        {
            var points      = _tbl.BusinessTableTemplate.CustomisationInfo.Points;
            if(! points.ContainsKey(e.Parent.UniqueName))
                points.Add(e.Parent.UniqueName, new BusinessChartPart.PointInfo() { IsTotal = true, IsSubtotal = true, SubtotalCount = e.Count, IsSystemCreated = true });

            if (_tbl.Layout == MultidimensionalLayouts.Compact)
            {
                Axes currentAxis = Axis.GetAxisEnum(e.AxisIndex);
                if (_tbl.CompactLayoutInfo.TryGetValue(currentAxis, out var compactInfo))
                {
                    var members = compactInfo.MemberToWriteByTuple;
                    int temp = members[e.ParentOriginalPosition];
                    members.RemoveAt(e.ParentOriginalPosition);
                    members.Insert(e.ParentOriginalPosition + e.Count, temp);
                }
            }
        }

        /// <summary>
        /// Builds arguments for a calculation template by removing the time member from the slice
        /// and using the remaining slice as the value expression. The previous-period case with two
        /// distinct time hierarchies is handled in two steps.
        /// </summary>
        private string Resolve(Dimension hier, MdxCalculationTemplate calc, List<(string hierName, string memberUN)> sliceMems)
        {
            Report rep = _tbl.Report;
            Connection con = rep.Connection;
            SessionCalculationSettings sessionCalcSettings = _book.SessionCalculations[con]?.Settings;

            MdxCalculationTemplateArguments calcTempArgs = new MdxCalculationTemplateArguments();

            // If we have a prior period calculation and two time hierarchies, assume that we are extracting 
            //  prior month, but alwyas set the time properties to be for the current month
            if(calc.Type == MdxCalculationTemplate.Types.PreviousPeriod && _tbl.BusinessTableTemplate.TimeMonthHierarchy != _tbl.BusinessTableTemplate.TimeYearHierarchy)
            {
                // The member from TimeYearHierarchy feeds the month-to-date step, and the member
                // from TimeMonthHierarchy feeds the final time-context change.
                string month = RemoveHierarchyFromSlice(_tbl.BusinessTableTemplate.TimeYearHierarchy, ref sliceMems);
                string year = RemoveHierarchyFromSlice(_tbl.BusinessTableTemplate.TimeMonthHierarchy, ref sliceMems);

                string sliceEx = GetSliceExpression(sliceMems);
                sliceEx = RegisterValueExpression(rep, hier, sliceEx);

                var monthCalc = _de.GetMdxCalculationTemplate(con, sessionCalcSettings, MdxCalculationTemplate.Types.MonthToDate);
                MdxCalculationTemplateArguments monthCalcArgs = new MdxCalculationTemplateArguments() {
                    ValueExpression = sliceEx,
                    TimeHierarchy = _tbl.BusinessTableTemplate.TimeYearHierarchy,
                    TimeLevel = _tbl.BusinessTableTemplate.TimeYearHierarchyYearLevel,
                    TimeMember = month
                };

                // The month-to-date result is itself registered as a value expression before it
                // becomes the input to ChangeTimeContextFull, and ChangeTimeContextFull replaces
                // the previous-period template in the final resolve.
                string calcResolve = _de.ResolveMdxCalculationTemplate(rep, monthCalc, monthCalcArgs);

                calcResolve = RegisterValueExpression(rep, hier, calcResolve);

                calc = _de.GetMdxCalculationTemplate(con, sessionCalcSettings, MdxCalculationTemplate.Types.ChangeTimeContextFull);
                calcTempArgs.ValueExpression = calcResolve;
                calcTempArgs.TimeHierarchy = _tbl.BusinessTableTemplate.TimeMonthHierarchy;
                calcTempArgs.TimeLevel = _tbl.BusinessTableTemplate.TimeMonthHierarchyYearLevel;
                calcTempArgs.TimeMember = year;
            }
            else
            {
                // ChangeTimeContextFull uses the month hierarchy and every other template uses the
                // year hierarchy.
                if(calc.Type == MdxCalculationTemplate.Types.ChangeTimeContextFull)
                {
                    calcTempArgs.TimeHierarchy = _tbl.BusinessTableTemplate.TimeMonthHierarchy;
                    calcTempArgs.TimeLevel     = _tbl.BusinessTableTemplate.TimeMonthHierarchyYearLevel;
                }
                else
                {
                    calcTempArgs.TimeHierarchy = _tbl.BusinessTableTemplate.TimeYearHierarchy;
                    calcTempArgs.TimeLevel     = _tbl.BusinessTableTemplate.TimeYearHierarchyYearLevel;
                }

                // The time member is null when the slice holds nothing from that hierarchy, and
                // the slice is then used unchanged.
                string tm = RemoveHierarchyFromSlice(calcTempArgs.TimeHierarchy, ref sliceMems);
                calcTempArgs.TimeMember    = tm;

                string sliceEx = GetSliceExpression(sliceMems);
                sliceEx = RegisterValueExpression(rep, hier, sliceEx);
                calcTempArgs.ValueExpression = sliceEx;
            }

            return _de.ResolveMdxCalculationTemplate(rep, calc, calcTempArgs);
        }

        /// <summary>
        /// Copies the list before removing the entry, so the list the caller passed in keeps its
        /// items and only the ref variable points to the shorter copy.
        /// </summary>
        private string RemoveHierarchyFromSlice(string hierarchy, ref List<(string hierName, string memberUN)> sliceMems)
        {
            int index = sliceMems.FindIndex(x => x.hierName == hierarchy);
            if(index == -1)
                return null;

            string mbr = sliceMems[index].memberUN;
            sliceMems = sliceMems.ToList();
            sliceMems.RemoveAt(index);
            return mbr;
        }

        private string GetMemberUniqueName(string hier, SelectionItem item)
        {
            return GetMemberUniqueName(_de, _tbl, hier, item);
        }

        /// <summary>
        /// Items other than custom selections give their own unique name. For custom selections,
        /// empty text gives the hierarchy's default member, and MDX colon syntax gives the parsed
        /// member. DAX colon syntax gives a DAX server calculated member, reused when caption and
        /// expression match and added otherwise. Any other text is looked up as a caption or key.
        /// </summary>
        internal static string GetMemberUniqueName(DataEngine de, Table tbl, string hier, SelectionItem item)
        {
            if(item is CustomSelectionItem child)
            {
                Connection con = tbl.Report.Connection;
                string txt = child.GetMembers().FirstOrDefault();
                if(StringExtensions.IsNullOrEmpty(txt))
                    return de.GetHierProp(con, hier, "DEFAULT_MEMBER");
                if(de.IsMdxColonMember(con, txt, out string colonMemberUN, out _))
                    return colonMemberUN;
                if(de.IsDaxColonMeasure(con, txt, out string daxCap, out string daxExpr))
                {
                    var scm = tbl.Report.ServerCalculatedMembers.FirstOrDefault(
                        c => c.QueryType == QueryTypes.Dax && c.Caption == daxCap && c.Mdx == daxExpr);
                    if (scm == null)
                    {
                        scm = new ServerCalculatedMember
                        {
                            QueryType = QueryTypes.Dax,
                            Caption = daxCap,
                            Mdx = daxExpr,
                            UniqueName = de.FixMemberName(con, daxCap, hier)
                        };
                        tbl.Report.ServerCalculatedMembers.Add(scm);
                    }
                    return scm.UniqueName;
                }
                return de.GetMemberUniqueNameFromCaptionOrKey(con, hier, txt);
            }
            return item.UniqueName;
        }

        /// <summary>
        /// The calculated member is used only as a selection item and is not added to the report's
        /// ServerCalculatedMembers.
        /// </summary>
        private SelectionItem CreateCalcSelectionItem(string un, string mdx)
        {
            return new ServerCalculatedMember { UniqueName = un, Mdx = mdx };
        }

        protected override ColumnAdjustingRowsetReaderHandler CreateColumnAdjuster(RowsetReaderHandler ret)
        {
            // Template tables get an adjuster that knows the template's columns, and other tables
            // keep the base adjuster.
            if(_tbl.HasBusinessTableTemplate)
                return new TableTemplateAdjustingRowsetReaderHandler(ret, _tbl);
            else
                return base.CreateColumnAdjuster(ret);
        }

        protected override RowsetReaderHandler CreateHandler(Pager pager, out RowsetReaderPivotAtColumnHandler pivotHandler, 
            out PagingReaderHandler pagingHandler, 
            out DrillHandler drillHandler, 
            out ColumnAdjustingRowsetReaderHandler fieldAdjustHandler,
            out TableSerialiserHandler serialiser
            )
        {
            RowsetReaderHandler rowsetHandler = base.CreateHandler(pager, out pivotHandler,
                out pagingHandler,
                out drillHandler,
                out fieldAdjustHandler,
                out serialiser);
            RowsetReaderHandler serialiserHandler;

            // && binds tighter than ||, so this is a compact TableOlap or any relational layout,
            // and in both cases the base chain is used unchanged.
            if(_tbl is TableOlap pvt && pvt.DisplayMode == TableOlap.DisplayModes.Compact || Report.LayoutType == Report.LayoutTypes.Relational)
            {
                serialiserHandler = rowsetHandler;
            }
            else if(Report.LayoutType == Report.LayoutTypes.MultiDimensional)
            {
                // Multidimensional layouts wrap the base chain in OlapTableSerialiserHandler,
                // loaded with measure, hierarchy and level metadata for the connection.
                var orgTreeHandler = new OlapTableSerialiserHandler(_tbl, rowsetHandler);
                orgTreeHandler.MeasuresMetadata                = _de.GetMeasures(this.Report.Connection);
                orgTreeHandler.HierarchiesMetadata      = _de.GetHierarchies(this.Report.Connection);
                orgTreeHandler.LevelsMetadata           = _de.GetLevels     (this.Report.Connection);
                // Member property metadata is collected only for the row axis hierarchies,
                // concatenated in axis order.
                orgTreeHandler.MemberPropertiesMetadata = new List<System.Collections.Generic.Dictionary<string, string>>();
                foreach(Dimension rowAxisHierarchy in Report.Axes[Axes.Rows].Dimensions)
                    orgTreeHandler.MemberPropertiesMetadata.AddRange( _de.GetMemberPropertiesByHierarchy(
                        this.Report.Connection, rowAxisHierarchy.UniqueName));

                serialiserHandler = orgTreeHandler;
            }
            else
                throw new NotImplementedException();

            return serialiserHandler;
        }

        /// <summary>
        /// Gives one caption and member text pair for each filter dimension, in axis order.
        /// </summary>
        protected override List<Tuple<string, string>> GetWhereClauseText()
        {
            List<Tuple<string, string>> where = new List<Tuple<string, string>>();

            foreach(Dimension dim in Report.Axes[Axes.Filters].Dimensions)
            {
                string name = dim.Caption;
                string mem = dim.GetMemberString(_de, Report);
                where.Add(System.Tuple.Create(name, mem));
            }
            return where;
        }

        protected override string GetColumnFormatString(RowsetColumn column)
        {
            string res;
            // Only non-calculated columns whose field name starts with the measures hierarchy name
            // get a format, and only when the provider supports DEFAULT_FORMAT_STRING.
            if(!(column is TalmeVio.Model.Table.CalculatedRowsetColumn) && _de.GetProviderSupportsProp(this.Report.Connection, "DEFAULT_FORMAT_STRING") && column.FieldName.StartsWith(this.Report.MeasuresHierarchyUniqueName))
            {
                try
                {
                    string measureName = column.FieldName;
                    string formatString = _de.GetMeasureProp(this.Report.Connection, measureName, "DEFAULT_FORMAT_STRING");
                    // The OLAP format string is converted into an Excel number format using the
                    // workbook's culture.
                    res = NumberFormatConvertor.ConvertOlapFormatStringToExcel(formatString, _book.CurrentCulture);
                }
                catch(TalmeVio.Data.Access.MetadataException)
                {
                    res = null;
                }
            }
            else
                return null;
            return res;
        }

        /// <summary>
        /// True when the dimension's unique name equals the table's pivot field name.
        /// </summary>
        private bool IsPivotField(Dimension dim) => dim.UniqueName == _tbl.PivotInfo.FieldName;
    }
}
