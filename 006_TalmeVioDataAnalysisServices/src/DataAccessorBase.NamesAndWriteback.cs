/*
 * Refreshes variable values from the server, runs drillthrough and report queries, and works out
 * which members each filter hierarchy selects by running a side report. Multidimensional reports
 * pass through a chain of handlers (rowset convertor, an optional drill-before-parent sorter, then
 * an overridable hook); relational reports go straight to a rowset reader. Static helpers turn
 * loose captions, keys, levels and attributes into bracketed MDX names, and thin wrappers forward
 * the MDX colon and DAX colon syntax to the generators. Writeback runs either inline or on the
 * thread pool behind an IAsyncResult. Dispose and the finalizer both close connections once,
 * guarded by the shared disposed flag.
 */
#region " Imports "

using System;
using System.Collections.Generic;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Schema;

using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Dax;
using TalmeVio.Data.AnalysisServices.Mdx;
using TalmeVio.Data.ReportDefinition;

//PRQA S 3269 EOF - Bodies added in core product - allow for these classes being split over multiple files for the same namespace.

#endregion

namespace TalmeVio.Data.AnalysisServices
{
    public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRawDataAccessor, IDisposable, IRelationalAccessor
    {




        /// <summary>
        /// Only variables flagged UseCurrentDatabaseValue are touched. Each one is overwritten from
        /// the first current value the server returns, so when the server returns none, Value and
        /// Value2 become null and Comparison becomes None.
        /// </summary>
        private void UpdateVariableValues(Connection Conn, IEnumerable<Variable> variables)
        {
            foreach (Variable var in variables.Where(v => v.UseCurrentDatabaseValue))
            {
                List<VariableValue> currentValues = GetVariableCurrentValues(Conn, var.Name);

                object value = null;
                object value2 = null;

                ComparisonOperators op = ComparisonOperators.None;

                if (currentValues.Count > 0)
                {
                    VariableValue first = currentValues.FirstOrDefault();

                    value = first.Value;
                    value2 = first.Value2;
                    op = first.Operator;
                }

                // Whatever type the server value has, it is stored as its ToString() text inside a
                // StringVariable, and null stays null.
                var.Value = value == null ? null : new StringVariable { Value = value.ToString() };
                var.Value2 = value2 == null ? null : new StringVariable { Value = value2.ToString() };                
                var.Comparison = new ComparisonOperatorVariable(op);
            }
        }

        /// <summary>
        /// Returns the first row whose VARIABLE_NAME equals Name using an ordinal, case-sensitive
        /// comparison, so later duplicates are never seen. A missing name raises MetadataException
        /// rather than returning null.
        /// </summary>
        public Dictionary<string, string> GetVariable(Connection Conn, string Name)
        {
            Dictionary<string, string> var = GetVariables(Conn).FirstOrDefault(v => v["VARIABLE_NAME"] == Name);

            if (var == null)
                throw new MetadataException("Could not find the variable " + Name);

            return var;
        }

        public virtual void ExecuteDrillthroughReader(Report Report, int? MaxRows, RowsetReaderHandler Handler)
        {
            using (MdxGeneratorScope mdxGen = CreateMdxGenerator())
            {
                // The generator receives Handler by ref and may swap it, so the query below feeds
                // whatever handler it leaves behind, not necessarily the caller's.
                string drillthroughMdx = mdxGen.GenerateDrillthroughMdx(Report, MaxRows, ref Handler);

                // The query runs inside the using block, so the generator scope stays alive until
                // the reader has finished.
                ExecuteQueryReader(Report.Connection, drillthroughMdx, Handler, true);
            }
        }

        public virtual void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, RowsetReaderHandler Handler)
        {
            // The instruction is first resolved to command text, and that text then goes through
            // the logging and timing overload below.
            string Mdx = GetCommandText(Conn, Instruction);

            ExecuteQueryReader(Conn, Mdx, Handler);
        }

        protected void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
        {
            // Logs the full query text at Information level, and the debug timer measures the
            // whole execution when it is disposed.
            _logger.Information("Running query {Query}", Mdx);
            using (var _ = _logger.DebugTimer("Running query"))
            {
                ExecuteQueryReader(Conn, Mdx, Handler, false);
            }
        }

        /// <summary>
        /// Work out a list of hierarchies and their selections, based on the filter axis or all the dims on the filter if not.
        /// </summary>
        /// <param name="Rep"></param>
        /// <returns></returns>
        public virtual List<(string hierarchy, List<string> members)> GetFilterHierarchiesAndMembers(Report Rep)
        {
            // The result is cached on the report, and the method returns that same list instance,
            // so callers that mutate it change the cache. An empty result is not cached, so it is
            // worked out again on the next call.
            if (Rep.FilterHierarchiesAndMembers.Count > 0)
            {
                return Rep.FilterHierarchiesAndMembers;
            }

            if (Rep.Axes[Axes.Filters].Dimensions.Count == 0)
            {
                // With no filter dimensions, a fresh list is returned that is not stored on the
                // report.
                return new List<(string, List<string>)>();
            }

            Dimension[] filtDims = Rep.Axes[Axes.Filters].Dimensions.ToArray();
            try
            {
                //Run the query with the filter hierarchies on the columns axis
                Boolean hasDefaultMemberType = Rep.DefaultMemberType?.Value.IsNullOrEmpty() == false;
                List<Boolean> EmptyMembersCollection = new List<Boolean>();

                // A separate report from the same connection carries the probe query, so Rep's own
                // axes are disturbed only by the temporary removal undone in the finally block.
                Report filterRep2 = BuildReport(Rep.Connection);
                if (hasDefaultMemberType)
                    filterRep2.DefaultMemberType = new StringVariable(Rep.DefaultMemberType.Value);

                Axis slicer = filterRep2.Axes[Axes.Filters];
                // Slicer dimensions that are also filter dimensions are dropped, and the remaining
                // slicer dimensions are moved to Unused, so the probe query has an empty slicer.
                slicer.Dimensions.RemoveAll((d) => filtDims.Any(filtDim => filtDim.UniqueName == d.UniqueName));

                while (slicer.Dimensions.Count > 0)
                    slicer.Dimensions[0].Move(Axes.Unused);

                // Rep's filter axis is emptied while its dimension objects sit on the probe's
                // column axis. The finally block puts them back in their original order, even on
                // an exception or an early return.
                Rep.Axes[Axes.Filters].Dimensions.Clear();
                filterRep2.Axes[Axes.Columns].Dimensions.AddRange(filtDims);


                //Excute the query and retrieve the members for the filter dims
                Readers.MemberReader memReader = new Readers.MemberReader();
                // Drill state on the probe columns is cleared for the query, and the returned
                // scope is disposed when the block ends.
                using (filterRep2.Axes[Axes.Columns].Dimensions.ClearDrillsAndUndo())
                {
                    ExecuteQueryReader(filterRep2, memReader);
                    for (int i = 0; i < filterRep2.Axes[Axes.Columns].Dimensions.Count; i++)
                    {
                        Dimension d = filterRep2.Axes[Axes.Columns].Dimensions[i];
                        // Emptiness flags are recorded in column order. The loop further down
                        // reads them by the same index it uses for filtDims and for the result
                        // list.
                        EmptyMembersCollection.Add(d.IsEmpty);
                    }
                }
                filterRep2.Axes[Axes.Columns].Dimensions.Clear();
                ///////no default, so we mirror the actual selections, and will include the empty selection in the result
                if (memReader.AxisDimensions.ContainsKey(Axes.Columns))
                {
                        // Zip pairs each filter dimension with the member list the reader returned
                        // for the columns axis and stops at the shorter sequence, so filter
                        // dimensions with no returned list get no entry. If the reader produced no
                        // columns axis at all, nothing is added.
                        Rep.FilterHierarchiesAndMembers.AddRange(filtDims.Zip(memReader.AxisDimensions[Axes.Columns],
                       (f, m) => (hierarchy: f.UniqueName, members: m)));
                }


                // If default type requested, replace empty selections with their default value and add other between selections          
                if (hasDefaultMemberType)
                {
                    ///We check against the result of this last query to determine empty selections

                    for (int i = 0; i < Rep.FilterHierarchiesAndMembers.Count; i++)
                    {
                        // Only selections that came back empty are replaced, and only when the
                        // hierarchy has a non-empty default member. The replacement is a list with
                        // that single member.
                        if (EmptyMembersCollection[i] && GetHierarchyInfo(filtDims[i].UniqueName, out var defaultMember))
                        {
                            Rep.FilterHierarchiesAndMembers[i] = (Rep.FilterHierarchiesAndMembers[i].unique_name, new List<string> { defaultMember });
                        }
                    }
                    
                    // Gathers the unique names of dimensions on every query axis that is not using
                    // dimension selections. Unused dimensions outside this set are then given
                    // their default member, for example a default member of [Product].[Colour]
                    // becomes an extra entry holding just that member.
                    HashSet<string> filtDims2 = Axis.QueryAxes.Select(axisType => Rep.Axes[axisType])
                        .Where(axis => !axis.UsingDimensionSelections)
                        .SelectMany(axis => axis.Dimensions, (axis, dim) => dim.UniqueName).ToHashSet();
                    foreach (Dimension slicedDim in Rep.Axes[Axes.Unused].Dimensions)
                    {
                        if (!filtDims2.Contains(slicedDim.UniqueName) && GetHierarchyInfo(slicedDim.UniqueName, out var defaultMember))
                        {
                            Rep.FilterHierarchiesAndMembers.Add((slicedDim.UniqueName, new List<string> { defaultMember }));
                        }
                    }
                }
                // The return happens inside try, so the finally block still restores Rep's filter
                // axis before the caller sees the list.
                return Rep.FilterHierarchiesAndMembers;

                // The hierarchy's default member for the report's default member type; false when it has none.
                bool GetHierarchyInfo(string hierarchy, out string defaultMember)
                {
                    // This is called only when hasDefaultMemberType is true, so
                    // Rep.DefaultMemberType is non-null here.
                    defaultMember = GetDefaultMember(Rep.Connection, hierarchy, Rep.DefaultMemberType.Value);
                    return !string.IsNullOrEmpty(defaultMember);
                }
            }
            finally
            {
                Rep.Axes[Axes.Filters].Dimensions.AddRange(filtDims);
            }
        }

        public RowsetSchema GetColumns(Report Report)
        {
            // The full report query is executed only to read its column schema. No lighter query
            // is used.
            RowsetSchemaReader reader = new RowsetSchemaReader();

            ExecuteQueryReader(Report, reader);

            return RowsetSchema.FromRowsetColumns(reader.Rowset.Columns);
        }

        public virtual void ExecuteQueryReader(Report Report, RowsetReaderHandler Handler)
        {            
            // Dispatches on layout. Any layout other than MultiDimensional or Relational throws
            // NotImplementedException.
            switch (Report.LayoutType)
            {
                case Report.LayoutTypes.MultiDimensional:
                    // The convertor turns the multidimensional result into rowsets for Handler. It
                    // is the innermost link of the handler chain, and its Axes are passed to the
                    // after-hook once the query completes.
                    var convertor = new QueryToRowsetReaderConvertor(CurrentCulture, Handler, this, Report.Connection, null)
                    {
                        ConvertRowMemberPropertiesToColumns = Report.LayoutOptions.ConvertRowMemberPropertiesToColumns,
                        RowMemberConvertors = Report.LayoutOptions.RowMemberConvertors
                    };

                    QueryReaderHandler QueryHandler = convertor;
                    QueryDrillBeforeParentSortingHandler sorter = null;
                    EventHandler<QueryDrillBeforeParentSortingHandler.DrillDownMovedEventArgs> sorterEvent = null;
                    // A sorter is inserted only when at least one axis asks for
                    // drill-before-parent ordering. Its DrillDownMoved events are forwarded to the
                    // report's layout options.
                    if (Report.LayoutOptions.DrillBeforeParentAxes.Count > 0)
                    {
                        // Shim a sorting handler
                        sorter = new QueryDrillBeforeParentSortingHandler(QueryHandler, Report);
                        sorter.AxesToSort.AddRange(Report.LayoutOptions.DrillBeforeParentAxes);

                        sorterEvent = (object s, QueryDrillBeforeParentSortingHandler.DrillDownMovedEventArgs e) =>
                            Report.LayoutOptions.OnDrillDownMoved(e);
                        sorter.DrillDownMoved += sorterEvent;

                        QueryHandler = sorter;
                    }

                    // The hook receives the outermost handler (the sorter if present) and may wrap
                    // or replace it. A null return keeps the current chain.
                    QueryHandler = OnBeforeMultidimensionalQueryConvertedToRelational(QueryHandler) ?? QueryHandler;
                    // This calls the overload taking a QueryReaderHandler, not this method, so
                    // there is no recursion.
                    ExecuteQueryReader(Report, QueryHandler);

                    OnAfterMultidimensionalQueryConvertedToRelational(convertor.Axes);

                    if (sorter != null && sorterEvent != null)
                    {
                        // The handler is removed after the query so the sorter holds no reference
                        // to the report's layout options.
                        sorter.DrillDownMoved -= sorterEvent;
                    }

                    break;
                case Report.LayoutTypes.Relational:
                    string Mdx;

                    using (var mdxGen = CreateMdxGenerator())
                    {
                        // Relational layouts skip the convertor chain. The generator scope is
                        // disposed before the query runs, because only the MDX text is needed.
                        Mdx = mdxGen.GenerateMdx(Report);
                    }

                    ExecuteQueryRowsetReader(Report.Connection, Mdx, Handler);
                    break;
                default:
                    throw new NotImplementedException(string.Format("'{0}' is not a recognised {1}.", Report.LayoutType, nameof(Report.LayoutType)));
            }
        }

        /// <summary>
        /// s must be non-null and non-empty because s[0] is read first. A name already starting
        /// with '[' is returned unchanged; otherwise every dot becomes a bracket boundary, so
        /// Product.Colour becomes [Product].[Colour].
        /// </summary>
        public static string FixHierarchyNameInternal(string s)
        {
            if (s[0] != '[')
            {
                string part = s.Replace(".", "].[");
                return "[" + part + "]";
            }

            return s;
        }

        /// <summary>
        /// An empty member resolves to the hierarchy's default member. Bracketed names that already
        /// end in one of the listed forms pass through untouched. Anything else is escaped and
        /// appended, so mem "Red]X" with dim "[Product].[Colour]" gives
        /// "[Product].[Colour].[Red]]X]".
        /// </summary>
        public static string FixMemberNameInternal(string mem, string dim)
        {
            if (string.IsNullOrEmpty(mem))
            {
                return dim + ".DefaultMember";
            }

            if (mem[0] == '[' && (mem[mem.Length - 1] == ']' // [mem]
                || mem.EndsWith("].&", StringComparison.OrdinalIgnoreCase) // [attr].&[key]
                || mem.EndsWith(".defaultmember", StringComparison.OrdinalIgnoreCase) // [attr].defaultmember
                || mem.EndsWith(".unknownmember", StringComparison.OrdinalIgnoreCase) // [attr].unknownmember
                || mem.EndsWith(".datamember", StringComparison.OrdinalIgnoreCase) // [attr].datamember
                ))
            {
                // No processing needed
                return mem;
            }

            return dim + ".[" + (mem.Replace("]", "]]")) + "]";
        }

        /// <summary>
        /// Same as the overload above but with no hierarchy prefix. Empty or null input comes back
        /// as it is, and "Sales" becomes "[Sales]".
        /// </summary>
        public static string FixMemberNameInternal(string mem)
        {
            if (string.IsNullOrEmpty(mem))
            {
                return mem;
            }

            // If mem is currently in the desired format, just return it
            if (mem[0] == '[' && mem[mem.Length - 1] == ']')
            {
                return mem;
            }

            return "[" + (mem.Replace("]", "]]")) + "]";
        }

        /// <summary>
        /// Any name starting with '[' is treated as already formed. A bare key is wrapped without
        /// escaping, so key 42 with dim "[Product].[Id]" gives "[Product].[Id].&amp;[42]".
        /// </summary>
        public static string FixMemberNameAsKeyInternal(string mem, string dim)
        {
            if (string.IsNullOrEmpty(mem))
            {
                return dim + ".DefaultMember";
            }

            // If mem is currently in the desired format, just return it
            if (mem[0] == '[')
            {
                return mem;
            }

            // Don't need to worry about the mem containing ], as you can't have a name that's just a key
            return dim + ".&[" + mem + "]";
        }

        /// <summary>
        /// An empty level means the hierarchy itself. A bracketed name containing "].[" is kept as
        /// fully qualified. A single bracketed part is appended to dim, and a bare name is
        /// bracketed without escaping, so "Year" under "[Time].[Calendar]" gives
        /// "[Time].[Calendar].[Year]".
        /// </summary>
        public static string FixLevelNameInternal(string lvl, string dim)
        {
            if (string.IsNullOrEmpty(lvl))
            {
                return dim;
            }

            if (lvl[0] == '[')
            {
                if (lvl.Contains("].["))
                {
                    return lvl; // Fully qualified name
                }

                return dim + "." + lvl; // Hierarchy.[Level]
            }
            
            return dim + ".[" + lvl + "]";
        }

        /// <summary>
        /// Unlike levels, any name starting with '[' is returned as it stands, even a single part
        /// such as "[Colour]". Bare names are bracketed onto dim without escaping.
        /// </summary>
        public static string FixAttributeNameInternal(string attr, string dim)
        {
            if (string.IsNullOrEmpty(attr))
            {
                return dim;
            }

            if(attr[0] == '[')
            {
                return attr;
            }

            return dim + ".[" + attr + "]";
        }
        
        /// <summary>
        /// Returns null for empty names or names with no "]." separator. Otherwise the result is
        /// cut after the second separator's bracket if there is one, or else after the first.
        /// </summary>
        public static string GuessHierarchyUniqueNameInternal(string UniqueName)
        {
            if (UniqueName.IsNullOrEmpty())
            {
                return null;
            }

            int idxFirstBracket = UniqueName.IndexOf("].");

            if (idxFirstBracket == -1)
            {
                return null;
            }

            // For example, "[Product].[Colour].[Red]" has separators at index 8 and 17, so the
            // result is "[Product].[Colour]". "[Measures].[Sales]" has only the one at 10, so it
            // gives "[Measures]".
            int idxSecondBracket = UniqueName.IndexOf("].", idxFirstBracket + 1);
                        
            if (idxSecondBracket != -1)
            {
                // they only want the first x bits of this unless there are more than 3 e.g. [MeasuresB].[Measure].[Value]
                return UniqueName.Substring(0, idxSecondBracket + 1);
            }
            else
            {
                return UniqueName.Substring(0, idxFirstBracket + 1);
            }
        }

        private IDisposable LogValidateCaption(string dim, string cap, CustomSelectionItem.MemberModes mode)
        {
            // Returning null is allowed in a using statement, so callers get no timer at all when
            // verbose caption logging is off.
            if (!ShouldLogValidateCaption)
                return null;

            _logger.Verbose("Validating caption {caption} in {dim} ({mode})", cap, dim, mode);
            return _logger.VerboseTimer("ValidateCaption");
        }
        public string ValidateCaption(Connection conn, string dim, string cap, CustomSelectionItem.MemberModes mode)
        {
            using (var _ = LogValidateCaption(dim, cap, mode))
            {
                // UniqueName, Caption and Key modes build or return a name locally, without a
                // server lookup or any hierarchy check. Every other mode falls through to the
                // server lookup below.
                switch (mode)
                {
                    case CustomSelectionItem.MemberModes.UniqueName:
                        return cap;

                    case CustomSelectionItem.MemberModes.Caption:
                        return FixMemberName(cap, dim);

                    case CustomSelectionItem.MemberModes.Key:
                        return FixMemberNameAsKeyInternal(cap, dim);
                }

                // The lookup result is accepted only when its hierarchy matches dim. Otherwise an
                // ArgumentException whose message carries the member, the requested hierarchy and
                // the actual hierarchy is thrown.
                string un = GetMemberUniqueNameFromCaptionOrKey(conn, dim, cap);
                // If un is member from the wrong hierarchy (notes-456 & wiki-3020) then raise exception
                if (!ValidateMemberHierarchy(conn, dim, un, out string hierun))
                {
                    throw new ArgumentException(string.Format(
                                                    TalmeVio.Resources.TextResources.GetString("MemberFromIncorrectHierarchy"),
                                                    un, dim, hierun));
                }

                return un;
            }
        }

        protected virtual bool ValidateMemberHierarchy(Connection conn, string dim, string un, out string hierun)
        {
            // Compares the member's HIERARCHY_UNIQUE_NAME with dim using case-sensitive string
            // equality, so bracketing or case differences count as a mismatch. hierun is returned
            // for the error message.
            hierun = GetMemberProp(conn, un, "HIERARCHY_UNIQUE_NAME");
            return hierun == dim;
        }

        public static string CreateMdxColonMember(string mdx)
        {
            // These static colon-syntax helpers only forward to MdxGenerator, so creating and
            // recognising a colon member or set always uses the same rules.
            return MdxGenerator.CreateMdxColonMember(mdx);
        }

        public static string CreateMdxColonMember(string mdx, string caption)
        {
            return MdxGenerator.CreateMdxColonMember(mdx, caption);
        }

        public static bool IsMdxColonMember(string member, out string mdx, out string caption)
        {
            return MdxGenerator.IsMdxColonMember(member, out mdx, out caption);
        }

        public static string CreateMdxColonSet(string mdx)
        {
            return MdxGenerator.CreateMdxColonSet(mdx);
        }

        public static string CreateMdxColonSet(string mdx, string caption)
        {
            return MdxGenerator.CreateMdxColonSet(mdx, caption);
        }

        public static bool IsMdxColonSet(string member, out string mdx, out string caption)
        {
            return MdxGenerator.IsMdxColonSet(member, out mdx, out caption);
        }

        protected virtual string GetDaxColonPrefix()
        {
            // Subclasses can override this marker. All four DAX helpers below read it, so text
            // created by one of them is recognised by the matching Is method on the same accessor.
            return "DAX:";
        }

        public string CreateDaxColonFilter(string tableOrColumn, string filter)
        {
            // These are instance methods, not static ones, because they depend on the overridable
            // prefix.
            return DaxGenerator.CreateDaxColonFilter(tableOrColumn, filter, GetDaxColonPrefix());
        }

        /// <summary>
        /// Creates a DAX measure if supported by the provider, and returns the reference
        /// that needs to be used in a member selection
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="dax"></param>
        /// <returns></returns>
        public string CreateDaxColonMeasure(string caption, string dax)
        {
            return DaxGenerator.CreateDaxColonMeasure(caption, dax, GetDaxColonPrefix());
        }

        public bool IsDaxColonFilter(string text, out string tableOrColumn, out string filter)
        {
            return DaxGenerator.IsDaxColonFilter(text, GetDaxColonPrefix(), out tableOrColumn, out filter);
        }

        public bool IsDaxColonMeasure(string text, out string caption, out string dax)
        {
            return DaxGenerator.IsDaxColonMeasure(text, GetDaxColonPrefix(), out caption, out dax);
        }

        /// <summary>
        /// Adds a syntax to a WITH MEMBER expression so that the provider does not pass directly to the underlying data source
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static string CreateWithColonExpression(string expression)
        {
            return MdxGenerator.CreateWithColonExpression(expression);
        }

        /// <summary>
        /// Determines if the text has the WITH MEMBER syntax for not passing a MDX expression
        /// directly to the underlying source.
        /// Also returns the expression.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static bool IsWithColonExpression(string text, out string expression)
        {
            return MdxGenerator.IsWithColonExpression(text, out expression);
        }

        public virtual List<string> GetWritebackAllocationMethods(Connection Conn, bool HasCellsetContext)
        {
            // The base class offers the same four allocation names whatever the connection or
            // HasCellsetContext. Providers with different support override this.
            return new List<string>() { "USE_EQUAL_ALLOCATION", "USE_EQUAL_INCREMENT", "USE_WEIGHTED_ALLOCATION", "USE_WEIGHTED_INCREMENT" };
        }

        public virtual string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            // MDX generation happens here, and each resulting statement is wrapped as an
            // MdxInstruction before running through the instruction-based writeback.
            var instrs = MdxGenerator.GenerateWritebackMdx(this, Conn, Instructions, options).Select(mdx => new MdxInstruction(mdx));
            this.ExecuteWriteback(Conn, instrs);

            // Success is signalled by an empty string. Failures surface as exceptions.
            return "";  // Legacy code was returning a string for methods that didnt throw an exception
        }

        public IAsyncResult ExecuteWritebackAsync(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            // Generation runs on the caller's thread, so generation errors are thrown from this
            // call. Only execution of the statements is deferred.
            string[] instrs = MdxGenerator.GenerateWritebackMdx(this, Conn, Instructions, options);

            // The result object carries the caller's current identity and the connection, so the
            // worker thread has both when it runs the statements.
            AsyncMdxResult ar = new AsyncMdxResult(null, WindowsImpersonationScope.GetCurrentIdentity(), Conn, instrs);

            // We don't actually want to cancel anything, so submit it as the core work of the async call!
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoExecuteWritebackAsync),
                                         ar
                                        );

            return ar;
        }

        public IAsyncResult ExecuteWritebackAsync(Connection Conn, IEnumerable<CustomInstruction> Instructions)
        {
            // Select is deferred, so GetCommandText runs whenever this sequence is enumerated, not
            // at this line.
            IEnumerable<string> instrs = Instructions.Select(instr => GetCommandText(Conn, instr));

            AsyncMdxResult ar = new AsyncMdxResult(null, WindowsImpersonationScope.GetCurrentIdentity(), Conn, instrs);

            // We don't actually want to cancel anything, so submit it as the core work of the async call!
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoExecuteWritebackAsync),
                                         ar
                                        );

            return ar;
        }

        public virtual void WritebackMemberProperties(Connection Conn, string Member, Dictionary<string, object> Values)
        {
            // The base class has no member property writeback. It throws unless a subclass
            // overrides it.
            throw new NotImplementedException();
        }

        ~DataAccessorBase()
        {
            // Exceptions are swallowed because an unhandled exception on the finalizer thread
            // terminates the process. Dispose(false) is used because other managed objects may
            // already be finalized.
            try
            {
                this.Dispose(false);
            }
            catch
            {
                // Ignore any errors in destruction.
            }
        }

        /// <summary>
        /// Clean up any resources used (i.e. connections) - GC.SuppressFinalize() is called in here - bear in mind this if overriding in a descendant
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                // SuppressFinalize sits in finally, so the finalizer is cancelled even when
                // cleanup throws.
                this.Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Utility function for cleaning up resource allocations.  Can be overidden by descendants for custom cleanup behaviour.  Overrides should call base.Dispose(disposing) in a try/finally block
        /// </summary>
        /// <param name="disposeManagedResources"></param>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // The disposed flag makes repeat calls do nothing. It is set in finally, so a failed
            // close is not retried by a later Dispose or by the finalizer.
            if (!disposed)
            {
                try
                {
                    // Connections are closed the same way whether disposal comes from Dispose or
                    // from the finalizer. The disposeManagedResources argument is not consulted
                    // here.
                    this.CloseConnections(false);
                }
                finally
                {
                    disposed = true;
                }
            }
        }

        public String GenerateMemberSetString(Connection Conn, String Hierarchy, MemberSelectionCollection Selections)
        {
            // Each overload creates its own generator scope for a single call and disposes it once
            // the MDX string has been built.
            using (var mdxGen = CreateMdxGenerator())
            {
                return mdxGen.GenerateMdx(Conn, Hierarchy, Selections);
            }
        }

        public String GenerateMemberSetString(Connection Conn, IEnumerable<IEnumerable<MemberInfo>> Members)
        {
            using (var mdxGen = CreateMdxGenerator())
            {
                return mdxGen.GenerateMdx(Conn, Members);
            }
        }

        public String GenerateMemberSetString(Connection Conn, Axis Axis)
        {
            using (var mdxGen = CreateMdxGenerator())
            {
                return mdxGen.GenerateMdx(Conn, Axis, true);
            }
        }

        public string GenerateMemberPropertiesForAliases(Connection Conn, List<string> hierarchies, ICollection<string> writtenMemberProperties)
        {
            // These forward to the static generator with this accessor, so the generator can call
            // back for metadata about the listed hierarchies.
            return MdxGenerator.GenerateMemberPropertiesForAliases(this, Conn, hierarchies, writtenMemberProperties);
        }

        public List<string> GetMemberPropertiesForAliases(Connection Conn, List<string> hierarchies, ICollection<string> writtenMemberProperties)
        {
            return MdxGenerator.GetMemberPropertiesForAliases(this, Conn, hierarchies, writtenMemberProperties);
        }

        public CustomInstruction CreateInstruction(string InstructionText)
        {
            // The text is wrapped as MDX without parsing or validation.
            return new MdxInstruction(InstructionText);
        }

        public bool AllowUncheckedCacheAccess
        {
            get
            {
                // Reads and writes go straight through to the user cache's own flag, so the
                // setting is shared with everything else using that cache.
                return _UserCache.AllowUncheckedAccess;
            }
            set
            {
                _UserCache.AllowUncheckedAccess = value;
            }
        }

        public void GetAxisSizes(Report Report)
        {
            // When no axis pages, the size query is skipped entirely and -1 is written as the
            // total size of every axis.
            if (!Report.Axes.Exists(ax => ax.Paging.Enabled))
            {
                // None of the larger axes are paging, so
                // skip this query as it will be pointless
                Report.Axes.ForEach(ax => ax.Paging.TotalSize = new IntVariable(-1));
                return;
            }

            string Mdx;

            using (var mdxGen = CreateMdxGenerator())
            {
                Mdx = mdxGen.GenerateMdxForAxisSizes(Report);
            }

            // The reader receives the report so it can store the sizes it reads back onto the
            // report's axes.
            ExecuteQueryReader(Report.Connection, Mdx, new AxisSizeReader(Report));
        }

        /// <summary>
        /// Database registration is not supported in the base class. Both calls throw unless a
        /// subclass overrides them.
        /// </summary>
        public virtual void RegisterDatabase(PivotDefinition.Database Db, string SessionID) { throw new NotImplementedException(); }

        public virtual void UnregisterDatabase(PivotDefinition.Database Db, string SessionID) { throw new NotImplementedException(); }

        public virtual bool TryGetDatabase(Connection Conn, out PivotDefinition.Database Db)
        {
            // The base class never knows a database, so Db is null and the result is false.
            Db = null;
            return false;
        }
    }
}
