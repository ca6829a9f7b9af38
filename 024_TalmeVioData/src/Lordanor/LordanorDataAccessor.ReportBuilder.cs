/*
 * Builds drillback result tables and turns a stored Lordanor model view into report dimension
 * selections. ExecuteDrillback forces filter sets the API cannot take into plain member lists,
 * sends the generated model query to the drillthrough endpoint, and expands any JSON detail column
 * into ordinary columns (one extra row per array element). It then replays the table into a
 * RowsetReaderHandler. BuildReport reads the view JSON from a cube property, moves dimensions onto
 * the view's axes, and walks each dimension's QuerySpec tree recursively. That walk adds member
 * selections, search sets and combination modes. The conversion helpers map member property names
 * between MDX and Lordanor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;

using Newtonsoft.Json;

using Serilog;

using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Lordanor
{
    /// <summary>
    /// Implements the data access for Lordanor.
    /// </summary>
    public partial class LordanorDataAccessor
    {
        /// <summary>
        /// Runs a drillback in this order: move any chart dimension to columns, disable session
        /// calculations, force unsupported filter sets to member lists, PUT the model query to
        /// "query/drillthrough", expand JSON details, then play the table to the handler.
        /// </summary>
        private void ExecuteDrillback(Report Report, RowsetReaderHandler Handler)
        {
            // Lordanor doesn't support drilling back on a chart, so set the chart type back to the pivot.
            Report.FindDimension(d => d.DimensionType == DimensionTypes.Chart).Move(Axes.Columns);

            // Session calculations are turned off before the query generator runs, so the
            // drillthrough query is built without them.
            Report.IncludeSessionCalculations = false;

            // Unlike for MDQ/SessionCalcs, Drillback generates the full query, so let's overwrite any sets with implicit_all
            // or calculated members with implicit_all. But check if the Set is supported by Lordanor first!
            var setsToForce = from dim in Report.Axes[Axes.Filters].Dimensions
                              from setfunc in dim.FindAllSetsRecursive(x => !SupportedByLordanorApi(x))
                              select (dim, setfunc);

            // setsToForce pairs each filter dimension with every nested set that
            // SupportedByLordanorApi rejects. A dimension with two unsupported sets appears twice.
            if (setsToForce.Any())
            {
                // The query is materialized first, so the loop below works from a fixed list while
                // it clears and refills the dimensions.
                var setsToForceArray = setsToForce.ToArray();

                // Find any filters with their allowed properties, we're using these to populate the member selections when we force implicit_all.
                List<(string, List<string>)> filterHierarchiesAndMembers = this.GetFilterHierarchiesAndMembers(Report);

                HashSet<string> hierarchiesHandled = new HashSet<string>();

                foreach ((Dimension dim, _) in setsToForceArray)
                {
                    // HashSet.Add returns false for a UniqueName already seen, so a dimension
                    // listed once per unsupported set is rebuilt only once.
                    if (hierarchiesHandled.Add(dim.UniqueName))
                    {
                        // FirstOrDefault on a tuple list returns a default tuple when nothing
                        // matches, whose Item2 is null. The null check below then leaves that
                        // dimension untouched.
                        List<string> uniqueNames = filterHierarchiesAndMembers.FirstOrDefault(x => x.Item1 == dim.UniqueName).Item2;
                        if (uniqueNames != null)
                        {
                            // The dimension's existing selections are cleared and replaced by one
                            // MemberSelection per allowed member unique name.
                            dim.Clear();
                            foreach (string memberUniqueName in uniqueNames)
                            {
                                Member member = this.InitMember(Report.Connection, memberUniqueName);
                                dim.MemberSelections.Add(new MemberSelection(member));
                            }
                        }
                    }
                }
            }

            // The model query is serialized to XML and sent as the body of a PUT request
            // configured for this connection.
            var query = CreateQueryGenerator(Report).CreateModelQuery();
            string modelXml = ToXml(query);

            var requestConfig = new RequestConfiguration { method = HttpMethod.Put, data = modelXml };
            ConfigureCommandRequest(requestConfig, Report.Connection);

            // The response becomes a DataTable. Only a table that has a "jsonDetails" column is
            // rebuilt below. Any other table is played back as returned.
            DataTable dt = this.CreateDataTableFromRequest(Report.Connection, "query/drillthrough", requestConfig);

            // Has the result table got a JSON details column?
            if (dt.Columns.Contains("jsonDetails"))
            {
                // Create a new DataTable to pass to the RowsetReaderHandler to avoid issues with rows have suffered schema changes.
                var newdt = new DataTable();

                // Each source row yields at least one output row. ProcessRow copies its plain
                // columns, and the JSON fields are then merged in as extra columns.
                foreach (DataRow r in dt.Rows)
                {
                    DataRow newrow = ProcessRow(newdt, r);
                    var json = r["jsonDetails"];

                    if (!(json is DBNull) && json != null)
                    {
                        // Date strings such as "2020-09-27T19:09:04.663Z" are parsed keeping their offset,
                        // so that they can be converted to local time afterwards.
                        var jsonProps = new Newtonsoft.Json.JsonSerializerSettings
                            {
                                DateParseHandling = Newtonsoft.Json.DateParseHandling.DateTimeOffset
                            };

                        // The JSON text may hold a single object or an array of objects. Any other
                        // token kind adds no columns, and the row keeps only its plain values.
                        object opojo = Newtonsoft.Json.JsonConvert.DeserializeObject((string)json, jsonProps);
                        if (opojo is Newtonsoft.Json.Linq.JObject jToken)
                        {
                            ProcessDrillbackJObject(newdt, jToken, newrow);
                        }
                        else if (opojo is Newtonsoft.Json.Linq.JArray jArray)
                        {
                            foreach (var item in jArray)
                            {
                                var arrayObject = (Newtonsoft.Json.Linq.JObject)item;
                                ProcessDrillbackJObject(newdt, arrayObject, newrow);

                                // For an array of three objects, the first two rows are added here
                                // and a fresh copy of the source row is started each time. The
                                // third is added after the loop, giving three output rows that
                                // share the same base columns.
                                if (arrayObject != jArray.Last())
                                {
                                    newdt.Rows.Add(newrow);
                                    newrow = ProcessRow(newdt, r);
                                }
                            }
                        }
                    }

                    // This add runs for every source row, including rows whose jsonDetails was
                    // null, so no source row is dropped.
                    newdt.Rows.Add(newrow);
                }

                // The rebuilt table replaces the response table, and the jsonDetails column itself
                // is not carried over.
                dt = newdt;
            }

            this.ExecuteDataTable(dt, Handler);
        }

        /// <summary>
        /// Fires the relevant events for <paramref name="table"/> for the given <paramref name="handler"/>.
        /// </summary>
        public void ExecuteDataTable(DataTable table, RowsetReaderHandler handler)
        {
            handler.OnBegin();

            using (var reader = new DataTableReader(table))
            {
                // OnBegin and OnEnd bracket the rows, and DbDataReaderPlayer pushes every row of
                // the table through the handler between them.
                new DbDataReaderPlayer().PlayAll(reader, handler);
            }

            handler.OnEnd();
        }

        /// <summary>
        /// Merges one JSON object into newrow. It first creates any missing columns, then assigns
        /// each property value.
        /// </summary>
        private void ProcessDrillbackJObject(DataTable newdt, Newtonsoft.Json.Linq.JObject obj, DataRow newrow)
        {
            // Take all these fields and make sure at least the columns exist in newdt
            var objProps = obj.Properties().ToDictionary(f => f.Name, f => f); // JPropertyKeyedCollection can return duplicates when retrieving indices so change it to a dictionary.
            // All columns are created before any value is set, so a later property never refers to
            // a column that does not exist yet.
            foreach (var prop in objProps.Keys)
            {
                if (!newdt.Columns.Contains(prop))
                {
                    AddNewDrillbackColumn(newdt, prop);
                }
            }

            // Set all the cell values for this row
            foreach (var prop in objProps)
            {
                // Each property is assigned on its own. A value the column refuses is logged and
                // skipped, and the rest of the row is still filled.
                try
                {
                    // Only tokens the serializer parsed as dates (DateParseHandling.DateTimeOffset
                    // in the caller) take this branch. Date-like text stored in any other way
                    // stays as a plain token.
                    if (prop.Value.Value.Type == Newtonsoft.Json.Linq.JTokenType.Date)
                    {
                        // Dates keep their offset when parsing the Json, so let's make sure they're in local time.
                        var dat = prop.Value.Value.ToObject<DateTime>().ToLocalTime();

                        try
                        {
                            newrow[prop.Key] = dat;
                        }
                        catch (ArgumentException)
                        {
                            // When the column rejects a DateTime with ArgumentException, the OLE
                            // Automation date is stored instead, truncated to whole days. A value
                            // of 44197.75 becomes 44197, so the time of day is lost.
                            newrow[prop.Key] = (int)dat.ToOADate();
                        }
                    }
                    else
                    {
                        // The JToken itself is assigned, and any conversion is left to the
                        // DataColumn.
                        newrow[prop.Key] = prop.Value.Value;
                    }
                }
                catch (Exception e)
                {
                    // A failed assignment leaves that cell at its default, and the error is logged
                    // with the column name and value.
                    _logger.Error(e, "Column {columnName} did not accept {value}.", prop.Key, prop.Value.Value);
                }
            }
        }

        /// <summary>
        /// Adds a column of default type and moves it next to a related column.
        /// </summary>
        private static void AddNewDrillbackColumn(DataTable newdt, string newColumn)
        {
            DataColumn nw = newdt.Columns.Add(newColumn);
            // The related column is the first existing one whose name is a case-insensitive prefix
            // of the new name. With "Amount" present, a new "AmountLocal" matches it.
            DataColumn otherColumn = newdt.Columns.OfType<DataColumn>().
                FirstOrDefault(c => newColumn.StartsWith(c.ColumnName, StringComparison.InvariantCultureIgnoreCase) && c.ColumnName != newColumn);

            if (otherColumn != null)
            {
                // SetOrdinal takes the matched column's position and shifts that column right.
                // "AmountLocal" therefore lands just before "Amount", not after it.
                nw.SetOrdinal(otherColumn.Ordinal);
            }
        }

        /// <summary>
        /// Creates a new row in newdt holding every column of the source row except jsonDetails,
        /// and adds to newdt any of those columns it lacks. The row is returned unattached, and the
        /// caller adds it.
        /// </summary>
        private static DataRow ProcessRow(DataTable newdt, DataRow r)
        {
            DataRow nr = newdt.NewRow();
            DataColumn previousColumn = null;

            foreach (DataColumn col in r.Table.Columns)
            {
                // The name is lower-cased before comparing, so the JSON column is skipped under
                // any casing of "jsonDetails".
                if (col.ColumnName.ToLower() != "jsondetails")
                {
                    if (!newdt.Columns.Contains(col.ColumnName))
                    {
                        // previousColumn is null only for the first non-JSON source column, so
                        // only that column is placed by the prefix rule. Later missing columns
                        // keep the source DataType and go right after their predecessor.
                        if (previousColumn == null)
                        {
                            AddNewDrillbackColumn(newdt, col.ColumnName);
                        }
                        else
                        {
                            // The ordinal is read from the newdt column that matches
                            // previousColumn, so the insert position follows newdt's own order.
                            newdt.Columns.Add(col.ColumnName, col.DataType).SetOrdinal(newdt.Columns[previousColumn.ColumnName].Ordinal + 1);
                        }
                    }

                    // Values are copied by column name, so column order in newdt does not affect
                    // which value goes where.
                    nr[col.ColumnName] = r[col.ColumnName];

                    previousColumn = col;
                }
            }

            return nr;
        }

        #region Conversion

        /// <summary>
        /// Maps an MDX member property name to the Lordanor property name. Listed MDX names map to
        /// fixed names or null, and names that are not system properties pass through unchanged.
        /// </summary>
        internal string ConvertMdxPropertyNameToLordanor(string propName)
        {
            switch (propName)
            {
                case "MEMBER_CAPTION":
                    return "Caption";
                case "MEMBER_NAME":
                    return "Name";
                case "MEMBER_KEY":
                    return "Key";
                case "PARENT_UNIQUE_NAME":
                    return "ParentKey";
                case "MEMBER_UNIQUE_NAME":
                    // MEMBER_KEY and MEMBER_UNIQUE_NAME both map to "Key". The reverse conversion
                    // always yields MEMBER_KEY for it.
                    return "Key";
                case "LEVEL_UNIQUE_NAME":
                // LEVEL_UNIQUE_NAME and LEVEL_NUMBER both map to "Level", so a round trip through
                // ConvertLordanorPropertyNameToMdx does not restore either name.
                case "LEVEL_NUMBER":
                    return "Level";
                case "MEMBER_TYPE":
                case "CATALOG_NAME":
                case "CUBE_NAME":
                case "DIMENSION_UNIQUE_NAME":
                case "HIERARCHY_UNIQUE_NAME":
                case "CHILDREN_CARDINALITY":
                    // A null result means the property has no Lordanor equivalent, and callers get
                    // no name to query.
                    return null;
                // A custom property such as "Colour" is returned as is. A system property not
                // listed above throws NotImplementedException.
                default:
                    if (MemberProperty.IsSystemProperty(propName))
                    {
                        throw new NotImplementedException("The " + propName + " property is not currently supported.");
                    }

                    return propName;
            }
        }

        /// <summary>
        /// Maps a Lordanor property name back to MDX and can prefix it with a hierarchy.
        /// "ParentKey" becomes PARENT_UNIQUE_NAME, and an unknown name such as "Colour" stays
        /// "Colour".
        /// </summary>
        internal string ConvertLordanorPropertyNameToMdx(string propName, string hierarchy = null)
        {
            string result = propName;
            switch (propName)
            {
                case "Caption":
                    result = "MEMBER_CAPTION";
                    break;

                case "Name":
                    result = "MEMBER_NAME";
                    break;

                case "Key":
                    result = "MEMBER_KEY";
                    break;

                case "ParentKey":
                    result = "PARENT_UNIQUE_NAME";
                    break;
            }

            // With a hierarchy, the result is the hierarchy name, a dot, and the converted name
            // after FixUniqueNamePart.
            if (hierarchy != null)
            {
                return hierarchy + "." + AccessorBase.FixUniqueNamePart(result);
            }

            return result;
        }

        #endregion

        #region ReportBuilder interface implementation

        /// <summary>
        /// Builds a report based on the XML stored in the View parameter.
        /// </summary>
        /// <param name="oConn">Connection variable.</param>
        /// <param name="View">XML.</param>
        /// <param name="LinkToView">Has no effect in the context of this DataAccessor implementation.</param>
        /// <returns>Report definition object.</returns>
        public override Report BuildReport(Connection oConn, string View, bool LinkToView)
        {
            // The base report is the starting point. Only dimensions on its filter axis are moved
            // below.
            Report report = base.BuildReport(oConn);

            Axis slicer = report.Axes[Axes.Filters];

            // The model view is deserialized from the cube's "JSON" property, and it is applied
            // only if its viewName equals the requested View. Otherwise the base report is
            // returned unchanged.
            ModelViewInfo view = JsonConvert.DeserializeObject<ModelViewInfo>(GetCubeProp(oConn, "JSON"));

            if (view.viewName == View)
            {
                // 1) Set the dimensions to the correct axes
                foreach (KeyValuePair<string, Axes> pair in this.DimensionsToAxes(view))
                {
                    // Dimensions are matched by Caption against the view's dimension names. A name
                    // with no matching filter dimension is skipped.
                    var dim = slicer.Dimensions.Where(d => d.Caption == pair.Key).FirstOrDefault();

                    dim?.Move(pair.Value);
                }

                // 2) Apply the QuerySpecs to set the dimension filters
                this.SetMemberSelections(report, view);
            }

            return report;
        }

        /// <summary>
        /// Returns a dictionary mapping model view dimensions to Axes from the model view.
        /// </summary>
        /// <param name="view">Model view.</param>
        /// <returns>Dictionary.</returns>
        private Dictionary<string, Axes> DimensionsToAxes(ModelViewInfo view)
        {
            var ret = new Dictionary<string, Axes>();

            foreach (ModelViewDimensionInfo mvd in view.modelViewDimensions)
            {
                // Hidden dimensions and any other axis value map to Unknown and are left out. Such
                // dimensions stay where the base report placed them.
                Axes axes = mvd.axis switch
                {
                    ViewAxis.Columns => Axes.Columns,
                    ViewAxis.Rows => Axes.Rows,
                    ViewAxis.Slicer => Axes.Filters,
                    _ => Axes.Unknown,
                };

                if (axes != Axes.Unknown)
                {
                    // Dictionary.Add throws if the view lists the same dimensionName twice on
                    // mapped axes.
                    ret.Add(mvd.dimensionName, axes);
                }
            }

            return ret;
        }

        /// <summary>
        /// Creates the MemberSelections for the visible dimensions of the model view, then for the hidden Measure dimension.
        /// </summary>
        /// <param name="report">Report.</param>
        /// <param name="view">Model view.</param>
        private void SetMemberSelections(Report report, ModelViewInfo view)
        {
            // Visible dimensions are processed first. Among the hidden ones, only the dimension
            // named "Measure" gets selections, and all other hidden dimensions are ignored.
            foreach (ModelViewDimensionInfo mvd in view.modelViewDimensions.Where(x => x.axis != ViewAxis.Hidden))
            {
                this.DoSelection(report, mvd);
            }

            foreach (ModelViewDimensionInfo mvd in
                    view.modelViewDimensions.Where(x => x.axis == ViewAxis.Hidden && x.dimensionName == "Measure"))
            {
                this.DoSelection(report, mvd);
            }
        }

        /// <summary>
        /// Entry point for one view dimension: it starts the recursive walk at the root QuerySpec
        /// with no parent and no dimension.
        /// </summary>
        private void DoSelection(Report report, ModelViewDimensionInfo mvd)
        {
            QuerySpec qryspec = mvd.querySpec;
            this.DoSelection(report, mvd, qryspec);
        }

        /// <summary>
        /// Walks a QuerySpec tree and returns the dimension it wrote into. The branch taken depends
        /// on the parent's operation, which is "Union" at the root. Example: a root "Exclude" with
        /// an "Element" child recurses with parent "Exclude", and the child goes to
        /// DoAdvancedSelection.
        /// </summary>
        private Dimension DoSelection(Report report, ModelViewDimensionInfo mvd, QuerySpec qs, QuerySpec qsParent = null, Dimension dim = null)
        {
            string parentOperation = qsParent != null ? qsParent.operation : "Union";
            if (parentOperation == "Union")
            {
                if (qs.operation == "Element")
                {
                    // A memberName takes precedence. A key is used only when no name is given, and
                    // with neither, dim is left as passed in.
                    if (qs.memberName == null && qs.memberKey != null)
                    {
                        dim = this.SelectMemberByKey(report, mvd.dimensionName, qs.memberKey, qs.memberRelationship);
                    }
                    else if (qs.memberName != null)
                    {
                        dim = this.SelectMemberByName(report, mvd.dimensionName, qs.memberName, qs.memberRelationship);
                    }
                }
                else if (qs.children != null)
                {
                    dim = this.EnsureDimension(mvd.dimensionName, dim, report);
                    foreach (QuerySpec child in qs.children)
                    {
                        // A child whose operation is not one of Element, Exclude, Intersect or
                        // Union is treated as a filter on this dimension. A combination child
                        // recurses with the current spec as its parent.
                        if (!this.IsCombinationMode(child.operation))
                        {
                            dim = this.EnsureDimension(mvd.dimensionName, dim, report);
                            dim = this.ApplyFilter(child, dim, report, qs);
                        }
                        else
                        {
                            // The dimension returned by the recursion is carried forward, so later
                            // siblings add to the same dimension.
                            dim = this.DoSelection(report, mvd, child, qs, dim);
                        }
                    }
                }
            }
            else if (this.IsCombinationMode(parentOperation))
            {
                // Under an Element, Exclude or Intersect parent, the spec is applied as an
                // advanced selection combined using the parent's operation.
                dim = this.EnsureDimension(mvd.dimensionName, dim, report);
                dim = this.DoAdvancedSelection(qs, dim, report, parentOperation);
            }
            else
            {
                // Any other parent operation treats this spec as a filter. Missing filter fields
                // are inherited from the parent.
                dim = this.EnsureDimension(mvd.dimensionName, dim, report);
                dim = this.ApplyFilter(qs, dim, report, qsParent);
            }

            return dim;
        }

        /// <summary>
        /// Adds a case-insensitive Search set to the dimension, then adds member selections into
        /// that set. A spec without children and with any of property, relationship or value
        /// unresolved adds nothing.
        /// </summary>
        private Dimension ApplyFilter(QuerySpec qs, Dimension dim, Report report, QuerySpec qsParent)
        {
            // Each filter field falls back to the parent's value when the spec leaves it null, so
            // children can share one filter definition.
            string filterProp = qs.filterProperty ?? qsParent.filterProperty;
            string filterRel = qs.filterRelationship ?? qsParent.filterRelationship;
            string filterValue = qs.filterValue ?? qsParent.filterValue;

            if (qs.children != null)
            {
                var set = new MemberSet();
                this.CreateSetFunction(set, filterProp, filterRel, filterValue);
                dim.MemberSets.Add(set);

                this.SelectFilterChildren(set, qs.children, dim, report);
            }
            else if (filterProp != null && filterRel != null && filterValue != null)
            {
                var set = new MemberSet();
                this.CreateSetFunction(set, filterProp, filterRel, filterValue);
                dim.MemberSets.Add(set);

                // Without children, the spec itself is treated as the only child whose member is
                // selected inside the search set.
                this.SelectFilterChildren(set, new List<QuerySpec> { qs }.ToArray(), dim, report);
            }

            return dim;
        }

        /// <summary>
        /// Adds a member selection to the set for each child that has a memberKey, a resolvable
        /// member and a combination operation. Children without a key are skipped.
        /// </summary>
        private void SelectFilterChildren(MemberSet ms, QuerySpec[] qsChildren, Dimension dim, Report report)
        {
            foreach (QuerySpec childQs in qsChildren)
            {
                string dimName = this.FixHierarchyName(dim.Caption);
                // The relationship is expanded into selection types. "selfandchildren", for
                // example, adds both a Member and a Children selection for the same member.
                MemberSelectionType[] memSels = this.GetMemberSelectionType(childQs.memberRelationship);

                var defaultHierarchy = this.GetDimProp(report.Connection, dimName, "XL3_DEFAULT_HIERARCHY");

                if (childQs.memberKey != null)
                {
                    string memUniqueName = this.GetMemberUniqueNameFromCaptionOrKey(report.Connection, defaultHierarchy, childQs.memberKey);
                    if (this.TryInitMember(report.Connection, memUniqueName, out Member member))
                    {
                        if (this.IsCombinationMode(childQs.operation))
                        {
                            foreach (MemberSelectionType memSel in memSels)
                            {
                                // Each selection is added with the "Union" operation, which also
                                // resets the set's CombinationMode to Union.
                                this.AddMemberSelectionToMemberSet(member, ms, "Union", memSel);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive: "like" maps to Contains and "not like" to NotContains. Any other
        /// relationship yields the enum value -1.
        /// </summary>
        private SearchStringTypes LordanorRelationshipToXL3SearchStringType(string filterRelationship)
        {
            return filterRelationship.ToLowerInvariant() switch
            {
                "like" => SearchStringTypes.Contains,
                "not like" => SearchStringTypes.NotContains,
                _ => (SearchStringTypes)(-1),
            };
        }

        /// <summary>
        /// Creates a Set of type Search from the supplied property, relationship, and value.
        /// </summary>
        /// <param name="ms">Member set that receives the search.</param>
        /// <param name="property">Property to search on.</param>
        /// <param name="relationship">Lordanor filter relationship.</param>
        /// <param name="value">Text to search for.</param>
        private void CreateSetFunction(MemberSet ms, string property, string relationship, string value)
        {
            // The search is always case-insensitive and uses the resolved filter property as the
            // searched property.
            var srch = new Search
            {
                CaseSensitivity = CaseSensitivities.Insensitive,
                Text = new StringVariable(value),
                Property = property,
                SearchStringType = this.LordanorRelationshipToXL3SearchStringType(relationship),
            };

            ms.SetFunctions.Add(srch);
        }

        /// <summary>
        /// Applies a spec under an Element, Exclude or Intersect parent. If the dimension has no
        /// member selections yet, the spec becomes the dimension's own selection. Otherwise it
        /// becomes a new member set combined using the parent's operation.
        /// </summary>
        private Dimension DoAdvancedSelection(QuerySpec qs, Dimension dim, Report report, string parentOperation)
        {
            // Intersect/Exclude can only occur after other selections have been made, therefore it doesn't make sense for these to be top level selected members.
            // If a 'Intersect' or 'Exclude' occurs after a member has already been selected ('Element/Union') then we need to set CombinationMode on MemberSet
            // Typically we just want to add a filter, so handle this first
            if (dim.MemberSelections.Count == 0)
            {
                dim = this.SelectMember(qs, dim, report);
                // The first member set of the dimension takes the parent's combination mode. An
                // "Exclude" parent sets Exclude here.
                dim.MemberSets[0].CombinationMode = this.GetFunctionCombinationMode(parentOperation);
            }
            else
            {
                // The member is resolved by key in the dimension's default hierarchy, so a spec
                // here that gives only a memberName does not find a member.
                string dimName = this.FixHierarchyName(dim.Caption);
                MemberSelectionType[] memSels = this.GetMemberSelectionType(qs.memberRelationship);

                var defaultHierarchy = this.GetDimProp(report.Connection, dimName, "XL3_DEFAULT_HIERARCHY");
                string memUniqueName = this.GetMemberUniqueNameFromCaptionOrKey(report.Connection, defaultHierarchy, qs.memberKey);
                if (this.TryInitMember(report.Connection, memUniqueName, out Member member))
                {
                    // The new set is added only when the member exists and the spec's own
                    // operation is a combination mode.
                    if (this.IsCombinationMode(qs.operation))
                    {
                        var ms = new MemberSet();

                        foreach (MemberSelectionType memSel in memSels)
                        {
                            // Every selection type is added to the same set, and each call sets
                            // the set's CombinationMode to the parent's operation.
                            this.AddMemberSelectionToMemberSet(member, ms, parentOperation, memSel);
                        }

                        dim.MemberSets.Add(ms);
                    }
                }
            }

            return dim;
        }

        private void AddMemberSelectionToMemberSet(Member mem, MemberSet ms, string operation, MemberSelectionType relationship)
        {
            // The whole set's CombinationMode is overwritten on each call, so the operation of the
            // last call wins for the set.
            ms.CombinationMode = this.GetFunctionCombinationMode(operation);

            var memSel = new MemberSelection(mem, relationship);
            ms.MemberSelections.Add(memSel);
        }

        /// <summary>
        /// Selects a member on the dimension with the same name-over-key precedence as DoSelection,
        /// using the dimension's Caption. The result is whatever the by-key or by-name helper
        /// returns.
        /// </summary>
        private Dimension SelectMember(QuerySpec qs, Dimension dim, Report report)
        {
            // With neither a memberName nor a memberKey, the dimension is returned unchanged.
            if (qs.memberName == null && qs.memberKey != null)
            {
                dim = this.SelectMemberByKey(report, dim.Caption, qs.memberKey, qs.memberRelationship);
            }
            else if (qs.memberName != null)
            {
                dim = this.SelectMemberByName(report, dim.Caption, qs.memberName, qs.memberRelationship);
            }

            return dim;
        }

        /// <summary>
        /// Returns dim when its Caption already equals name. Otherwise it looks up the report
        /// dimension with that caption and returns whatever TryFindDimension leaves in its out
        /// value.
        /// </summary>
        private Dimension EnsureDimension(string name, Dimension dim, Report report)
        {
            if (dim != null && dim.Caption == name)
            {
                return dim;
            }

            report.TryFindDimension(d => d.Caption == name, out Dimension tmpDimension);

            return tmpDimension;
        }

        /// <summary>
        /// Case-insensitive: "exclude" and "intersect" map to their modes, and every other value,
        /// including "element" and "union", maps to Union.
        /// </summary>
        private SetFunctionCombinationModes GetFunctionCombinationMode(string mode)
        {
            return mode.ToLowerInvariant() switch
            {
                "exclude" => SetFunctionCombinationModes.Exclude,
                "intersect" => SetFunctionCombinationModes.Intersection,
                _ => SetFunctionCombinationModes.Union,
            };
        }

        /// <summary>
        /// True only for element, exclude, intersect and union in any casing. Filter operations
        /// return false and are routed to ApplyFilter.
        /// </summary>
        private bool IsCombinationMode(string mode)
        {
            return mode.ToLowerInvariant() switch
            {
                "element" or "exclude" or "intersect" or "union" => true,
                _ => false,
            };
        }

        /// <summary>
        /// Resolves memberKey in the dimension's default hierarchy and adds one selection per
        /// relationship type. Returns null when the member cannot be initialized or the
        /// relationship is unrecognized.
        /// </summary>
        private Dimension SelectMemberByKey(Report report, string dimensionName, string memberKey, string memberRelationship)
        {
            Dimension dim = null;
            string dimName = this.FixHierarchyName(dimensionName);
            MemberSelectionType[] memSels = this.GetMemberSelectionType(memberRelationship);

            var defaultHierarchy = this.GetDimProp(report.Connection, dimName, "XL3_DEFAULT_HIERARCHY");
            string memUniqueName = this.GetMemberUniqueNameFromCaptionOrKey(report.Connection, defaultHierarchy, memberKey);
            if (this.TryInitMember(report.Connection, memUniqueName, out Member member))
            {
                foreach (MemberSelectionType memSel in memSels)
                {
                    var memberSelection = new MemberSelection(member, memSel);

                    // The dimension is looked up once per selection type. With an empty type
                    // array, dim stays null even though the member exists.
                    if (report.TryFindDimension(d => d.Caption == dimensionName, out dim))
                    {
                        dim.MemberSelections.Add(memberSelection);
                    }
                }
            }

            return dim;
        }

        /// <summary>
        /// Selects members by caption on the dimension with caption dimName. Returns that dimension
        /// when found, even if no selection was added, and null otherwise.
        /// </summary>
        private Dimension SelectMemberByName(Report report, string dimName, string memName, string memberRelationship)
        {
            Dimension dim = null;
            MemberSelectionType[] memSels = this.GetMemberSelectionType(memberRelationship);

            if (report.TryFindDimension(d => d.Caption == dimName, out dim))
            {
                // From here dimName holds the dimension's UniqueName, which is used to load
                // hierarchy members and build member names.
                dimName = dim.UniqueName;
                HierarchyMembers hierarchyMembers = this.GetHierarchyMembers(report.Connection, dimName);

                // "*" selects every member the hierarchy returns, each with all the requested
                // relationship types.
                if (memName == "*")
                {
                    foreach (MemberInfo info in hierarchyMembers.members)
                    {
                        memName = this.FixMemberName(info.Name, dimName);
                        if (this.TryInitMember(report.Connection, memName, out Member hierarchyMember))
                        {
                            foreach (MemberSelectionType memSel in memSels)
                            {
                                var memberSelection = new MemberSelection(hierarchyMember, memSel);

                                dim.MemberSelections.Add(memberSelection);
                            }
                        }
                    }
                }
                else if (hierarchyMembers.memberLookupByCaption.TryGetValue(memName, out MemberInfo memInfo))
                {
                    // Any other name is looked up by caption. A caption with no entry adds
                    // nothing.
                    memName = this.FixMemberName(memInfo.Name, dimName);
                    if (this.TryInitMember(report.Connection, memName, out Member member))
                    {
                        foreach (MemberSelectionType memSel in memSels)
                        {
                            var memberSelection = new MemberSelection(member, memSel);

                            dim.MemberSelections.Add(memberSelection);
                        }
                    }
                }
            }

            return dim;
        }

        /// <summary>
        /// Returns the <see cref="MemberSelectionType"/> from the relationship string.
        /// </summary>
        /// <param name="relationShip">Relationship.</param>
        /// <returns>MemberSelectionType.</returns>
        private MemberSelectionType[] GetMemberSelectionType(string relationShip)
        {
            // Matching is case-insensitive. A null relationship becomes an empty string and, like
            // any unknown value, produces an empty array, so callers add no selections.
            relationShip = relationShip != null ? relationShip.ToLowerInvariant() : string.Empty;

            var retVal = new List<MemberSelectionType>();

            switch (relationShip)
            {
                case "self":
                    retVal.Add(MemberSelectionType.Member);
                    break;

                case "children":
                    retVal.Add(MemberSelectionType.Children);
                    break;

                case "selfandchildren":
                    retVal.Add(MemberSelectionType.Member);
                    retVal.Add(MemberSelectionType.Children);
                    break;

                case "descendants":
                    retVal.Add(MemberSelectionType.Descendants);
                    break;

                case "selfanddescendants":
                    retVal.Add(MemberSelectionType.Member);
                    retVal.Add(MemberSelectionType.Descendants);
                    break;

                case "leafdescendants":
                    retVal.Add(MemberSelectionType.LowestDescendants);
                    break;

                case "parent":
                    retVal.Add(MemberSelectionType.Parent);
                    break;

                case "ancestors":
                    retVal.Add(MemberSelectionType.Ancestors);
                    break;

                case "selfandancestors":
                    retVal.Add(MemberSelectionType.Member);
                    retVal.Add(MemberSelectionType.Ancestors);
                    break;

                case "siblings":
                    retVal.Add(MemberSelectionType.Siblings);
                    break;

                case "samelevel":
                    retVal.Add(MemberSelectionType.SameLevel);
                    break;

                case "firstchild":
                    retVal.Add(MemberSelectionType.FirstChild);
                    break;

                case "lastchild":
                    retVal.Add(MemberSelectionType.LastChild);
                    break;

                case "firstsibling":
                    retVal.Add(MemberSelectionType.FirstSibling);
                    break;

                case "lastsibling":
                    retVal.Add(MemberSelectionType.LastSibling);
                    break;
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Returns the default member types used when populating a <see cref="ReportDefinition.Report"/>.
        /// </summary>
        /// <param name="Conn">Connection.</param>
        /// <returns>Member types.</returns>
        public override List<string> GetDefaultMemberTypes(Connection Conn)
        {
            // The connection is not consulted, and each call returns a new list holding the same
            // three member types.
            return new List<string>
            {
                "Standard",
                "Input",
                "Reporting",
            };
        }

        #endregion
    }
}
