/*
 * Reads older workbook XML elements into the current report model and converts a loaded legacy
 * workbook to current settings. Each reader checks the element's local name, returns at once on a
 * self-closing element, and otherwise loops over child nodes until it reaches the matching end
 * tag, skipping elements it does not know. Grid links and measure selections depend on other
 * grids, the report connection and the data engine, so they are not resolved while parsing: they
 * are queued with AddFixup as closures over the objects being built. Helper methods merge
 * dimension collections and keep a Sorting set function wrapping the filters and rankings of a
 * dimension. V5ConvertBook then runs a fixed sequence of post-load adjustments.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public abstract partial class Workbook : SerialisableObject, IDisposable, IWorkbook
    {
        #region Reading Workbook Information

        /// <summary>
        /// Read the Master grid information
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="dim"></param>
        private void ReadLinkedMasterGrids(XmlReader reader, Dimension dim)
        {
            // Reads the element's text and moves past the element; an empty id queues nothing.
            string id = reader.ReadElementContentAsString();
            if (!string.IsNullOrEmpty(id))
            {
                // The lookups are queued instead of run now, so they search the worksheets and
                // grids that exist when the fixup executes. The master is the first grid with dim
                // on any axis of its report, compared with ==, and the slave is the first grid
                // whose Id equals id. First throws InvalidOperationException if either search
                // finds nothing.
                AddFixup(() =>
                {
                    Grid masterGrid = (from s in Worksheets
                                       from g in s.Grids
                                       from a in g.Report.Axes
                                       from d in a.Dimensions
                                       where d == dim
                                       select g).First();

                    Grid slaveGrid = (from s in Worksheets
                                      from g in s.Grids
                                      where g.Id == id
                                      select g).First();

                    // Links the slave grid to the master grid on the dimension's unique name.
                    ReportLinks.AddMemberResultsLink(slaveGrid, masterGrid, dim.UniqueName);
                });
            }
        }

        /// <summary>
        /// Read the links that this grid has to other grids
        /// </summary>
        /// <param name="reader"></param>
        private void ReadLinkedGrids(XmlReader reader, Dimension dim)
        {
            // Any other element here throws, so the caller must position the reader on
            // linkedgrids.
            if (reader.LocalName != "linkedgrids") { throw new Exception("Unexpected Node"); }

            // A self-closing element has no children and no end tag, so one Read moves past it and
            // parsing stops.
            if (reader.IsEmptyElement)
            {
                //Empty tag
                reader.Read();
                return;
            }

            // Get to the first dimension definition
            reader.Read();

            // The loop exits only on the closing linkedgrids end tag, and every branch consumes an
            // element or moves past a node, so the reader advances on each pass.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "linkedgrids":
                        // No more sizes for this axis
                        reader.Read();
                        return;

                    // Each gridid child queues its own fixup, so several ids link several slave
                    // grids to the same master. Because id is declared inside this block, each
                    // closure captures its own value.
                    case "gridid":
                        {
                            // Read the Measures Member for the grid.
                            string id = reader.ReadElementContentAsString();

                            AddFixup(() =>
                            {
                                Grid masterGrid = (from s in Worksheets
                                                   from g in s.Grids
                                                   from a in g.Report.Axes
                                                   from d in a.Dimensions
                                                   where d == dim
                                                   select g).First();

                                Grid slaveGrid = (from s in Worksheets
                                                  from g in s.Grids
                                                  where g.Id == id
                                                  select g).First();

                                ReportLinks.AddMemberResultsLink(slaveGrid, masterGrid, dim.UniqueName);
                            });

                            break;
                        }

                    default:
                        // Unknown elements are skipped together with all their children.
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Appends each Filterv3 and Rankingv3 child to parent in document order, stamping each
        /// with the combination mode in force when it is read.
        /// </summary>
        private void ReadFiltersv3(XmlReader reader, SetFunctionCollection parent)
        {
            if (reader.LocalName != "Filtersv3") { throw new Exception("Unexpected Node"); }

            if (reader.IsEmptyElement)
            {
                //Empty tag
                reader.Read();
                return;
            }

            // Get to the first dimension definition
            reader.Read();

            // The mode starts as Intersection and applies to every later item until a RankMode
            // element changes it, so items that come before any RankMode keep Intersection.
            SetFunctionCombinationModes m = SetFunctionCombinationModes.Intersection;

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "Filtersv3":
                        // No more aslices for this dimension
                        reader.Read();
                        return;

                    case "RankMode":
                        // Legacy mode numbers 0 and 1 map to Intersection, 2 maps to Union, and 3
                        // and 4 map to Pipe. Any other number leaves m unchanged. For example,
                        // RankMode 2 followed by two Filterv3 elements gives both filters Union.
                        switch (reader.ReadElementContentAsInt())
                        {
                            case 1: //     MODE_RANKONLY = 1
                                m = SetFunctionCombinationModes.Intersection;
                                break;
                            case 0: //     MODE_FILTERONLY = 0
                                m = SetFunctionCombinationModes.Intersection;
                                break;
                            case 3: //     MODE_FILTERRANK = 3
                                m = SetFunctionCombinationModes.Pipe;
                                break;
                            case 2: //     MODE_FILTERORRANK = 2
                                m = SetFunctionCombinationModes.Union;
                                break;
                            case 4: //     MODE_RANKORFILTER = 4
                                m = SetFunctionCombinationModes.Pipe;
                                break;
                        }
                        break;

                    case "Filterv3":
                        {
                            // The mode is assigned after the filter is fully read, and then the
                            // filter is appended to parent.
                            Filter filter = ReadFilterv3(reader);
                            filter.CombinationMode = m;
                            parent.Add(filter);
                            break;
                        }

                    case "Rankingv3":
                        {
                            Ranking ranking = ReadRankingv3(reader);
                            ranking.CombinationMode = m;
                            parent.Add(ranking);
                            break;
                        }

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a Filter from a Filterv3 element. A self-closing element yields a Filter with its
        /// default settings.
        /// </summary>
        private Filter ReadFilterv3(XmlReader reader)
        {
            Filter filter = new Filter();
            if (reader.LocalName != "Filterv3") { throw new Exception("Unexpected Node"); }

            if (reader.IsEmptyElement)
            {
                //Empty tag
                reader.Read();
                return filter;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "Filterv3":
                        // No more sizes for this axis
                        reader.Read();
                        return filter;

                    case "LeftMeasureUseCurrent":
                        // When the flag is true, a fixup is queued that replaces the measure
                        // selection in LeftDimensions with the current member. It needs the report
                        // connection and DataEngine, so it cannot run during parsing.
                        if (XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString()))
                        {
                            AddFixup(() => AddCurrentMeasure(filter.LeftDimensions, DataEngine));
                        }
                        break;

                    case "LeftMeasure":
                        {
                            // Read the Measures Member for the filter.
                            string leftMeasure = reader.ReadElementContentAsString();
                            // An empty measure name queues nothing. Otherwise, the name is
                            // captured and resolved into a member only when the fixup runs.
                            if (!string.IsNullOrEmpty(leftMeasure))
                            {
                                AddFixup(() => AddMeasure(filter.LeftDimensions, DataEngine, leftMeasure));
                            }
                            break;
                        }

                    case "LeftDimensions":
                        {
                            // Dimensions are read into a temporary collection and then merged, so
                            // a dimension already in filter.LeftDimensions with the same unique
                            // name is replaced, and others stay.
                            DimensionCollection tempDims = new DimensionCollection("LeftDimensions");
                            tempDims.ReadXml(reader);

                            // Duplicate code in reading slice so use function.
                            ReplaceDimensions(tempDims, filter.LeftDimensions);
                            break;
                        }

                    case "RightMeasureUseCurrent":
                        if (XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString()))
                        {
                            // Same as the left side, but it targets RightDimensions.
                            AddFixup(() => AddCurrentMeasure(filter.RightDimensions, DataEngine));
                        }
                        break;

                    case "RightMeasure":
                        {
                            // Read the Measures Member for the filter.
                            string rightMeasure = reader.ReadElementContentAsString();
                            if (!string.IsNullOrEmpty(rightMeasure))
                            {
                                AddFixup(() => AddMeasure(filter.RightDimensions, DataEngine, rightMeasure));
                            }
                            break;
                        }

                    case "RightDimensions":
                        {
                            DimensionCollection tempDims = new DimensionCollection("RightDimensions");
                            tempDims.ReadXml(reader);

                            // Duplicate code in reading slice so use function.
                            ReplaceDimensions(tempDims, filter.RightDimensions);
                            break;
                        }

                    case "Operation":
                        {
                            // Legacy codes 0 to 5 map in order to LessThan, LessThanOrEqualTo,
                            // EqualTo, GreaterThanOrEqualTo, GreaterThan and NotEqualTo. Any other
                            // code throws NotImplementedException, which ends the whole read.
                            int OldFilterOperation = reader.ReadElementContentAsInt();
                            ComparisonOperators NewFilterOperation;
                            switch (OldFilterOperation)
                            {
                                case 0:
                                    NewFilterOperation = ComparisonOperators.LessThan;
                                    break;
                                case 1:
                                    NewFilterOperation = ComparisonOperators.LessThanOrEqualTo;
                                    break;
                                case 2:
                                    NewFilterOperation = ComparisonOperators.EqualTo;
                                    break;
                                case 3:
                                    NewFilterOperation = ComparisonOperators.GreaterThanOrEqualTo;
                                    break;
                                case 4:
                                    NewFilterOperation = ComparisonOperators.GreaterThan;
                                    break;
                                case 5:
                                    NewFilterOperation = ComparisonOperators.NotEqualTo;
                                    break;
                                default:
                                    throw new NotImplementedException();
                            }
 
                            filter.FilterOperation = new ComparisonOperatorVariable(NewFilterOperation);
                            break;
                        }

                    case "Value":
                        filter.Value = new DoubleVariable(reader.ReadElementContentAsDouble());
                        break;

                    case "NullValue":
                        {
                            // Convert 6.2 and below filter NullValue to new ValueComparisonType
                            bool NullValue = XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString());
                            filter.ValueComparisonType = NullValue
                                ? Filter.ValueComparisonTypes.UseValueAndNull
                                : Filter.ValueComparisonTypes.UseValueOrNull;
                            break;
                        }

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a Ranking from a Rankingv3 element. A self-closing element yields a Ranking with
        /// its default settings.
        /// </summary>
        private Ranking ReadRankingv3(XmlReader reader)
        {
            Ranking rank = new Ranking();

            if (reader.LocalName != "Rankingv3") { throw new Exception("Unexpected Node"); }

            if (reader.IsEmptyElement)
            {
                //Empty tag
                reader.Read();
                return rank;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "Rankingv3":
                        // No more sizes for this axis
                        reader.Read();
                        return rank;

                    case "MeasureUseCurrent":
                        if (XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString()))
                        {
                            // Measure fixups for a ranking work on rank.Slice, the same collection
                            // that RankDimensions merges into.
                            AddFixup(() => AddCurrentMeasure(rank.Slice, DataEngine));
                        }
                        break;

                    case "Measure":
                        {
                            // Read the Measures Member for the ranking.
                            string rankMeasure = reader.ReadElementContentAsString();
                            if (!string.IsNullOrEmpty(rankMeasure))
                            {
                                AddFixup(() => AddMeasure(rank.Slice, DataEngine, rankMeasure));
                            }
                            break;
                        }

                    case "RankTop":
                        // Top or bottom choice and count are wrapped in BoolVariable and
                        // IntVariable, as the model stores them.
                        rank.IsTop = new BoolVariable(XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString()));
                        break;

                    case "RankCount":
                        rank.Count = new IntVariable(reader.ReadElementContentAsInt());
                        break;

                    case "RankBy":
                        // The integer is cast straight to the enum without a range check, so an
                        // unknown number is stored as is.
                        rank.RankBy = (Ranking.RankByTypes)(reader.ReadElementContentAsInt());
                        break;

                    case "ExcludeZeroes":
                        rank.ExcludeZeroes = XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString());
                        break;

                    case "RankDimensions":
                        {
                            DimensionCollection tempDims = new DimensionCollection("RankDimensions");
                            tempDims.ReadXml(reader);

                            // Duplicate code in reading slice so use function.
                            ReplaceDimensions(tempDims, rank.Slice);
                            break;
                        }

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// For each source dimension, any destination dimension with the same UniqueName is removed
        /// and the source instance is added. For example, dest holding A and B, merged with src
        /// holding a new B, ends with A and the new B. Names found only in dest are kept.
        /// </summary>
        private static void ReplaceDimensions(DimensionCollection src, DimensionCollection dest)
        {
            foreach (Dimension dim in src)
            {
                // The null check covers names that dest does not hold, which are simply added.
                Dimension realDim = dest[dim.UniqueName];
                if (realDim != null)
                {
                    dest.Remove(realDim);
                }
                dest.Add(dim);
            }
        }

        /// <summary>
        /// Add the Current Measure which as lost the ability to say what its current is, based on the database
        /// </summary>
        /// <param name="dims">The dimension set that has the measure</param>
        private static void AddCurrentMeasure(DimensionCollection dims, DataEngine de)
        {
            // GetConnection can return null when no owning report is found.
            Connection conn = GetConnection(dims);

            // Asks the data engine for the unique name of the cube's measures hierarchy. That
            // dimension is created or cleared, and then it gets a single include selection of the
            // current member.
            string measuresDimUN = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            Dimension currentMeasures = GetAndClearDimension(dims, measuresDimUN);

            currentMeasures.MemberSelections.Add(new MemberSelection(new CurrentMember(), MemberSelectionType.Include));
        }

        /// <summary>
        /// Add the given Measure, based on the database
        /// </summary>
        /// <param name="dims">The dimension set that has the measure</param>
        private static void AddMeasure(DimensionCollection dims, DataEngine de, string Measure)
        {
            // Same steps as AddCurrentMeasure, except that the selected member comes from
            // resolving the Measure string through InitMember on the same connection.
            Connection conn = GetConnection(dims);

            string measuresDimUN = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            Dimension currentMeasures = GetAndClearDimension(dims, measuresDimUN);
            TalmeVio.Data.ReportDefinition.Member measure = de.InitMember(conn, Measure);
            currentMeasures.MemberSelections.Add(new MemberSelection(measure, MemberSelectionType.Include));
        }

        /// <summary>
        /// General method to get the connection from varied classes
        /// </summary>
        /// <param name="obj">Dimension or Filter or Ranking fix up methods</param>
        /// <returns>The connection for the AddCurrentMeasure function</returns>
        private static Connection GetConnection(IReportObject obj)
        {
            // Fast path: a collection attached to an axis reaches its report through
            // Axis.Axes.Report.
            if (obj is DimensionCollection dims && dims.Axis != null)
            {
                return dims.Axis.Axes.Report.Connection;
            }

            //Find the object that is the report that own the axes that own these dimensions.
            try
            {
                // Otherwise, the code walks up the ownership chain by reading the private m_Parent
                // field of each object's runtime type. The starting object itself is not tested as
                // a Report.
                while (obj != null)
                {
                    // The as cast gives null when the parent is not an IReportObject, which ends
                    // the loop. A type without that field throws, and the catch below turns that
                    // into a null result.
                    obj = obj.GetType().InvokeMember("m_Parent", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, obj, null) as IReportObject;
                    if (obj is Report)
                    {
                        return ((Report)obj).Connection;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when the chain ends or the reflection fails without finding a Report.
            return null;
        }

        /// <summary>
        /// Get an existing dimension or make one and clear it so that the Filters or Slices for a current report overide that of an earlier one.
        /// </summary>
        /// <param name="dims"></param>
        /// <param name="dimUN"></param>
        /// <returns></returns>
        private static Dimension GetAndClearDimension(DimensionCollection dims, string dimUN)
        {
            // The indexer gives null for an unknown name, and then a new dimension with that
            // unique name is added. An existing one keeps its identity but loses all its member
            // selections.
            Dimension realDim = dims[dimUN];
            if (realDim == null)
            {
                realDim = new Dimension();
                realDim.UniqueName = dimUN;
                dims.Add(realDim);
            }
            else
            {
                realDim.MemberSelections.Clear();
            }

            return realDim;
        }

        /// <summary>
        /// Returns a CellParameter or a GridDimensionParameter built from the child element, named
        /// from the parameter's name attribute, or null when there is no such child.
        /// </summary>
        private Parameter ReadParameter(XmlReader reader)
        {
            Parameter param = null;
            string paramName = null;
            if (reader.LocalName != "parameter")
            {
                throw new Exception("Unexpected Node");
            }
            // IsEmptyElement is read before moving onto attributes, because on an attribute node
            // it reports false.
            bool empty = reader.IsEmptyElement;
            // Only the name attribute is kept; other attributes are ignored.
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "name")
                {
                    paramName = reader.Value;
                }
            }
            // A self-closing parameter returns null, so the name that was read is discarded.
            if (empty)
            {
                //Empty tag
                reader.Read();
                return param;
            }

            // Get to the first dimension definition
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    // The name is applied only at the end tag, and only when a child created a
                    // parameter.
                    case "parameter":
                        // No more sizes for this axis
                        if (param != null)
                        {
                            param.Name = paramName;
                        }
                        reader.Read();
                        return param;

                    // A later cell or griddimension child replaces any parameter built earlier, so
                    // the last one wins.
                    case "cell":
                        {
                            CellParameter par = new CellParameter();
                            param = par;
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "cellref":
                                        par.CellReference = reader.Value;
                                        break;
                                    case "mask":
                                        par.Mask = reader.Value;
                                        break;
                                }
                            }
                            break;
                        }
                    case "griddimension":
                        {
                            GridDimensionParameter par = new GridDimensionParameter();
                            param = par;
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "gridid":
                                        // The Guid constructor throws FormatException for a
                                        // malformed gridid value.
                                        par.Guid = new Guid(reader.Value);
                                        break;
                                    case "dimension":
                                        par.Hierarchy = reader.Value;
                                        break;
                                }
                            }
                            break;
                        }
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Get the Sorting set function, if any for the Dimension
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="CreateNew"></param>
        /// <returns></returns>
        private static Sorting GetDimensionSorting(Dimension dim, bool CreateNew)
        {
            // Looks only at the first set function of the first member set. With CreateNew false,
            // it returns null when that function is not a Sorting.
            Sorting sorting = null;
            MemberSet memberSet = dim.MemberSets.Count == 0 ? null : dim.MemberSets[0];

            if (memberSet != null && memberSet.SetFunctions.Count > 0 && memberSet.SetFunctions[0] is Sorting)
            {
                sorting = (Sorting)memberSet.SetFunctions[0];
            }
            else if (CreateNew)
            {
                //Create the first member set if  not present
                if (memberSet == null)
                {
                    memberSet = new MemberSet();
                    dim.MemberSets.Add(memberSet);
                }

                // Moves the existing set functions out in their original order, so they can be
                // nested under the new Sorting.
                List<SetFunction> existingSetFunctions = new List<SetFunction>();
                while (memberSet.SetFunctions.Count > 0)
                {
                    existingSetFunctions.Add(memberSet.SetFunctions[0]);
                    memberSet.SetFunctions.RemoveAt(0);
                }

                // For example, a member set holding Filter then Ranking becomes one Sorting that
                // contains Filter then Ranking, matching the layout
                // GetDimensionRankFilterContainer expects.
                sorting = new Sorting();
                memberSet.SetFunctions.Add(sorting);
                foreach (SetFunction func in existingSetFunctions)
                {
                    sorting.SetFunctions.Add(func);
                }
            }

            return sorting;
        }

        /// <summary>
        /// Get the SetFunction Collection that could be where the ranking/filter collection for a current dimension is stored.
        /// </summary>
        /// <param name="dim"></param>
        /// <returns></returns>
        private static SetFunctionCollection GetDimensionRankFilterContainer(Dimension dim)
        {
            // Has a side effect: a dimension with no member sets gets an empty one added.
            MemberSet memberSet = dim.MemberSets.Count == 0 ? null : dim.MemberSets[0];

            if (memberSet == null)
            {
                memberSet = new MemberSet();
                dim.MemberSets.Add(memberSet);
            }

            // When a Sorting wraps the functions, as GetDimensionSorting arranges, filters and
            // rankings belong in its nested collection. Otherwise, they sit directly on the member
            // set.
            if (memberSet.SetFunctions.Count > 0 && memberSet.SetFunctions[0] is Sorting)
            {
                return (memberSet.SetFunctions[0]).SetFunctions;
            }
            else
            {
                return memberSet.SetFunctions;
            }
        }

        /// <summary>
        /// The order matters: format and connection fixes and measure override adjustments come
        /// before the rebuild, so each rebuilt report uses the corrected connection types and
        /// override methods.
        /// </summary>
        protected virtual void V5ConvertBook()
        {
            CreateDefaultFormatSheet();
            CheckConnections();
            CheckReportObjects();
            foreach (Report report in ReportObjects)
            {
                DataEngine.RebuildReport(report);
            }
            CreateDefaultPermissions();
        }

        private void CreateDefaultPermissions()
        {
            // Default setting for Analysis Cube Member Formulae
            Permissions.IsAllowed[BookPermissions.EditMemberFormulae] = PermissionAllowed.Allowed;
        }

        private void CreateDefaultFormatSheet()
        {
            // Nothing is changed unless both a V5 theme and a V5 format file are set.
            CellFormatFile formatFile = ApplicationSettings.V5FormatFile;

            if (V5GridTheme != null && formatFile != null)
            {
                // Falls back to the Default collection when the theme has no entry, and stops if
                // neither exists.
                CellFormatCollection collection = formatFile[V5GridTheme] ?? formatFile["Default"];

                if (collection == null)
                {
                    return;
                }

                GridFormats.SetCellFormat(GridFormatType.DimensionLabel, collection["filterslabel"]);
                GridFormats.SetCellFormat(GridFormatType.FilterMember, collection["filters"]);
                GridFormats.SetCellFormat(GridFormatType.ColumnMember, collection["cols"]);
                GridFormats.SetCellFormat(GridFormatType.RowMember, collection["rows"]);

                CellFormat dataFormat = collection["data"];
                // Data cells get automatic horizontal alignment before the format is applied.
                dataFormat.TextAlignment = CellFormat.HorizontalAlignments.Automatic;
                GridFormats.SetCellFormat(GridFormatType.Data, dataFormat);
            }
        }

        private void CheckConnections()
        {
            // Combines the workbook's own connections with each grid's report connection. Union
            // drops duplicates under the default equality, so a shared connection is checked once.
            IEnumerable<Connection> direct = from conn in Connections
                                             select conn;
            IEnumerable<Connection> InGrid = from worksheet in Worksheets
                                             from grid in worksheet.Grids
                                             select grid.Report.Connection;
            IEnumerable<Connection> AllConns = direct.Union(InGrid);

            foreach (Connection conn in AllConns)
            {
                CheckConnection(conn);
            }
        }

        private void CheckConnection(Connection conn)
        {
            if (conn.Type == ConnectionType.AnalysisServices)
            {
                // A server value that starts with a drive path, such as D:\cubes\sales.cub, or a
                // UNC share, such as \\share\sales.cub, marks the connection as a local cube file.
                // A plain name such as server01 keeps AnalysisServices.
                if (System.Text.RegularExpressions.Regex.IsMatch(conn.Server.Value, @"^[a-zA-Z]:\\") || System.Text.RegularExpressions.Regex.IsMatch(conn.Server.Value, @"^\\\\[a-zA-Z]"))
                {
                    conn.Type = ConnectionType.AnalysisServicesLocalCube;
                }
            }
        }

        private void CheckReportObjects()
        {
            foreach (Report report in ReportObjects)
            {
                Dimension measureDimension = report.MeasuresDimension;
                // A measures dimension with some override method and non-empty override text is
                // switched to WholeDimension. A method of None, or empty text, leaves it
                // unchanged.
                if (measureDimension.MdxOverrideMethod != MdxOverrideMethods.None && !string.IsNullOrEmpty(measureDimension.MdxOverride))
                {
                    measureDimension.MdxOverrideMethod = MdxOverrideMethods.WholeDimension;
                }
            }
        }

        public void ReadUserSlices(Grid grd, XmlReader reader)
        {
            if (reader.LocalName != "userslices") { throw new Exception("Unexpected Node"); }

            if (reader.IsEmptyElement)
            {
                //Empty tag
                reader.Read();
                return;
            }

            // Get to the first dimension definition
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "userslices":
                        // No more userslices for this workbook.
                        reader.Read();
                        return;

                    case "userslice":
                        // Each userslice element is passed, with the reader positioned on it and
                        // with grd, to ReadUserSlice.
                        ReadUserSlice(grd, reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }

            }
        }

        #endregion Reading Workbook Information
    }
}
