/*
 * Applies edits to a workbook model and keeps its related parts consistent. The controller holds
 * the workbook and a data engine, both given at construction; with the one-argument constructor
 * the engine is null, so any method that reaches `_de` needs the two-argument form. Query
 * parameter variables are replaced in bulk. Connections are copied into the workbook's own list,
 * and type-specific defaults are applied when a connection is added. Cell parameters are kept in
 * step with workbook names. Slice highlights are queued as undoable commands. Connections are
 * repointed at published web connections, duplicated sheets are fixed up, and slicers with no row
 * dimensions are pruned.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources.Strings;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Access;
using TalmeVio.Identity;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Controller.Writeback;
using TalmeVio.Model.Freestyle;
using TalmeVio.Data.ReportDefinition;
using IConnection = TalmeVio.Data.IConnection;

namespace TalmeVio.Controller
{
    public partial class WorkbookController
    {
        protected Workbook _book;
        /// <summary>
        /// Dereferenced by the analysis-services branch of ConnectionAdded, the session-calculation
        /// and pivot-database updates, and freestyle report duplication.
        /// </summary>
        protected DataEngine _de;

        public WorkbookController(Workbook book)
            : this(book, null)
        {
        }

        public WorkbookController(Workbook book, DataEngine de)
        {
            _de = de;
            _book = book;
        }

        //metadata parameters

        /// <summary>
        /// this updates all variant variables that match the predicate
        /// this does not raise the Changed event for any non-parameter update
        /// </summary>
        /// <param name="predicate">A predicate to determine which Variant variables to replace</param>
        /// <param name="newVariableFactory">Function to create the replacement variable</param>
        public void UpdateVariantVariables(Predicate<IVariable> predicate, Func<IVariable> newVariableFactory)
        {
            // Every table on every worksheet is visited, but only tables whose query is a SqlQuery
            // have parameters to replace. The index loop allows each matching slot to be
            // overwritten in place.
            foreach (Worksheet sheet in _book.Worksheets)
                foreach (Table t in sheet.Tables)
                {
                    if (t.Query is SqlQuery query)
                        for (int i = 0; i < query.Parameters.Count; i++)
                        {
                            Data.Relational.Parameter param = query.Parameters[i];
                            if (predicate(param.Variable))
                            {
                                // The factory runs once per match, so each replaced parameter gets
                                // its own variable, named after the parameter it replaces.
                                IVariable ret = newVariableFactory();
                                ret.Name = param.Name;
                                query.Parameters[i] = new Data.Relational.Parameter(ret);
                            }
                        }
                }
        }

        public void CheckConnectionIsInWorkbook(ITableQuery query, Connection conn)
        {
            // A null connection leaves the query's current connection untouched.
            if (conn == null)
                return;
            // create a copy of the connection
            query.Connection = new Connection();
            query.Connection.CopyFrom(conn);

            // check if the connection is part of the workbook
            // this is required because the connection might be 
            // replaced while switching the cube, which will
            // break copy and paste (this needs updated references)
            if (_book.Connections.Contains(query.Connection))
            {
                // cases:
                // 1) the connection is exactly the same, use the same ID
                // 2) the connection is different, use the first connection with the same values
                Connection book_conn = _book.Connections.FirstOrDefault(c => c.EqualsAndSameId(query.Connection));
                // A connection that matches on both values and id is preferred. Otherwise the
                // first connection with equal values is used; Contains has already matched, so
                // such a connection is expected to exist.
                if (book_conn == null)
                    query.Connection = _book.Connections.First(c => c.Equals(query.Connection));
                else
                    query.Connection = book_conn;
            }
            else
            {
                // An unknown connection gets a fresh workbook id and joins the list, so later
                // calls with the same values will find and reuse it.
                query.Connection.Id = _book.GetAvailableConnectionID();
                _book.Connections.Add(query.Connection);
            }

            // update the connection in the background queries
            _book.UpdateConnection(query);
        }

        //worksheet parameters

        public void AddCellParameter(Model.Range cell, string Name, bool MakeNamedRange, string hierarchyUniqueName, int connectionId)
        {
            // A duplicate name is rejected before the workbook is changed.
            if (_book.Parameters[Name] != null) throw new ArgumentException(Name + " already exists.");

            //add CellParameter
            CellParameter param = new CellParameter(Name, cell, hierarchyUniqueName, connectionId);
            // The parameter is added first; UpdateNamedRange may then swap its Range for a
            // NamedRange.
            _book.Parameters.Add(param);

            UpdateNamedRange(param, cell, MakeNamedRange);
        }

        public void UpdateCellParameter(string OriginalName, Model.Range cell, string Name, bool MakeNamedRange, string hierarchyUniqueName = null, int connectionId = -1)
        {
            // A parameter of that name that is not a CellParameter makes the cast throw. A missing
            // one passes the cast as null and hits the check below.
            CellParameter param = (CellParameter)_book.Parameters[OriginalName];
            if (param == null) throw new ArgumentException(OriginalName + " does not exist.");

            // Keeping the same name is allowed; renaming onto any other existing parameter is
            // rejected.
            if (Name != OriginalName && _book.Parameters[Name] != null) throw new ArgumentException(Name + " already exists.");
            param.Name = Name;
            //properties of param hierarchyName, cell, Name
            param.Range = cell;
            param.HierarchyUniqueName = hierarchyUniqueName;
            // When callers omit them, the defaults (null hierarchy, connection id -1) overwrite
            // the previous values.
            param.ConnectionId = connectionId;

            // The name stored under the old parameter name is removed first; otherwise a rename
            // would leave a stale workbook name behind.
            DeleteNamedRange(OriginalName);
            UpdateNamedRange(param, cell, MakeNamedRange);
        }

        public void DeleteCellParameter(string Name)
        {
            Model.Parameter param = _book.Parameters[Name];

            // The named range goes before the parameter, looked up by the same name.
            DeleteNamedRange(Name);

            _book.Parameters.Remove(param);
        }

        private void UpdateNamedRange(CellParameter param, Model.Range rng, bool MakeNamedRange)
        {
            // With true, the parameter's Range becomes a NamedRange tied to a workbook name equal
            // to the parameter name. With false, any such name is deleted and the Range stays as
            // given.
            if (MakeNamedRange)
                param.Range = CreateNamedRange(param.Name, rng);
            else
                DeleteNamedRange(param.Name);
        }

        private NamedRange CreateNamedRange(string Name, Model.Range rng)
        {
            // The name is stored with workbook scope, as "=" followed by the range's address in A1
            // style.
            _book.Names.Add(Name, "=" + rng.GetAddress(true, true, true), ReferenceStyles.A1);
            return new NamedRange(rng.Worksheet, Name, Model.Name.Scopes.Workbook);
        }

        private void DeleteNamedRange(string Name)
        {
            // A name that does not exist is silently ignored.
            IName inm = _book.Names[Name];

            if (inm != null)
                inm.Delete();
        }

        public void AddSliceHighlight(List<string> hierarchies, List<string> members, CellFormat MemberFormat, CellFormat DataFormat, Action action)
        {
            // Nothing runs here; a do/undo pair is appended to the action. Undo removes the
            // highlight by its hierarchies and members, not by the object AddSliceHighlightExec
            // returns.
            Command addCommand = new Command(
            delegate ()
            {
                AddSliceHighlightExec(hierarchies, members, MemberFormat, DataFormat);
            },
            delegate ()
            {
                RemoveSliceHighlightExec(hierarchies, members);
            });
            action.Commands.Add(addCommand);
        }

        //exec methods

        private GridSliceHighlight AddSliceHighlightExec(List<string> hierarchies, List<string> members, CellFormat MemberFormat, CellFormat DataFormat)
        {
            // The highlight is added under an empty name.
            return _book.GridFormats.AddSliceHighlight("", hierarchies, members, MemberFormat, DataFormat);
        }

        private void RemoveSliceHighlightExec(GridSliceHighlight slice)
        {
            // Removes one specific highlight object, unlike the overload below, which matches on
            // hierarchies and members.
            _book.GridFormats.RemoveSliceHighlight(slice);
        }

        private void RemoveSliceHighlightExec(List<string> hierarchies, List<string> members)
        {
            _book.GridFormats.RemoveSliceHighlight(hierarchies, members);
        }

        public void ConnectionAdded(IConnection conn)
        {
            // Only the concrete Connection type receives defaults; other IConnection
            // implementations are ignored.
            if (conn is Connection xlConn) ConnectionAdded(xlConn);
        }

        private void ConnectionAdded(Connection conn)
        {
            // The branches are checked in order and only the first match applies. UsbSws
            // connections get cube alias and culture alias captions plus writeback with the
            // TM1_CUBE_SPREAD spread at the lowest level only.
            if (conn.Type == ConnectionType.UsbSws)
            {
                conn.Properties["XL3_USE_CUBE_ALIAS_AS_CAPTION"] = DataEngine.BoolToSchemaString(true);
                conn.Properties["XL3_USE_CUBE_CULTURE_ALIAS_AS_CAPTION"] = DataEngine.BoolToSchemaString(true);
                _book.FormulaOptions.EnabledWriteback = true;
                _book.WritebackOptions.AllowWriteback = true;
                _book.WritebackOptions.SpreadMethod = "TM1_CUBE_SPREAD";
                _book.WritebackOptions.AtLevel = WritebackAtLevel.LowestOnly;
            }
            else if (conn.Type == ConnectionType.Rest)
            {
                // Rest connections get the same writeback setup, without the caption properties.
                _book.FormulaOptions.EnabledWriteback = true;
                _book.WritebackOptions.AllowWriteback = true;
                _book.WritebackOptions.SpreadMethod = "TM1_CUBE_SPREAD";
                _book.WritebackOptions.AtLevel = WritebackAtLevel.LowestOnly;
            }
            else if (conn.Type.IsAnalysisServices())
            {
                // Needs a non-null data engine. Tables are only inspected when the engine reports
                // that the Collection query type is usable.
                if (_de.GetUsableQueryTypes(conn).HasFlag(QueryTypes.Collection))
                {
                    // A table named XL3ColumnTranslations switches captions to the tabular
                    // translations.
                    bool contains_literal_translation_table = _de.GetTables(conn, true).Any(tbl => {
                        return tbl["XL3_TABLE_NAME"] == "XL3ColumnTranslations";
                    });
                    if (contains_literal_translation_table)
                    {
                        conn.Properties["XL3_USE_TABULAR_TRANSLATION_AS_CAPTION"] = DataEngine.BoolToSchemaString(true);
                    }
                    // When no ILicenseCheck is registered, this step is skipped. A matching
                    // white-label backend whose server contains "/lordanor" (case-insensitive)
                    // also gets translation captions, plus metadata adapter "1".
                    ILicenseCheck license; if (ServiceProvider.Current.TryGetInstance<ILicenseCheck>(out license)) { 
                    if (WhiteLabelController.IsLordanorBackend(license.WhiteLabelType) && StringExtensions.Contains(conn.Server.Value, "/lordanor", StringComparison.OrdinalIgnoreCase))
                    {
                        conn.Properties["XL3_USE_TABULAR_TRANSLATION_AS_CAPTION"] = DataEngine.BoolToSchemaString(true);
                        conn.Properties["XL3_METADATA_ADAPTER"] = 1.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    }
                }
            }
            else if (conn.Type == ConnectionType.RestV4)
            {
                // RestV4 gets REST writeback whose JSON settings say the original value is not
                // required.
                conn.WritebackType = ConnectionWritebackType.Rest;
                conn.WritebackSetting = Newtonsoft.Json.JsonConvert.SerializeObject(new RestWritebackSettings { RequiresOriginalValue = false });
            }
        }

        /// <param name="onlyUpdateConnection">This indicates that the grid and queries should not be changed.</param>
        public void UpdateWebConnection(Connection connection, string newXml, bool reloadingExistingConnection, bool onlyUpdateConnection)
        {
            string pathToSharepoint;
            // Only the SharePoint entry is read with TryGetValue, so a missing one passes on null;
            // the server and path entries are read with the indexer.
            connection.Properties.TryGetValue("XL3_WEB_CONNECTION_SHAREPOINT", out pathToSharepoint);
            UpdateWebConnection(
                connection,
                connection.Properties["XL3_WEB_CONNECTION_SERVER"],
                connection.Properties["XL3_WEB_CONNECTION_PATH"],
                pathToSharepoint,
                newXml,
                reloadingExistingConnection,
                onlyUpdateConnection);
        }

        /// <summary>
        /// Points the connection at a connection published to the web repository or SharePoint: the published connection's
        /// type, server, database, cube and properties replace the connection's own (its id and name stay), the place it
        /// was published to is stored in its properties, and, unless only the connection is to change, the published
        /// session calculations are run on it.
        /// </summary>
        /// <param name="sharepoint">"1" when the path is on a SharePoint server, else "0".</param>
        /// <param name="onlyUpdateConnection">This indicates that the grid and queries should not be changed.</param>
        public void UpdateWebConnection(Connection connection, string server, string path, string sharepoint, string newXml, bool reloadingExistingConnection, bool onlyUpdateConnection)
        {
            // Setting Xml is what gives the published object its Connection and Calculations.
            var pubConn = new PublishedConnection { Xml = newXml };
            var published = pubConn.Connection;
            connection.Type = published.Type;
            connection.Server = published.Server;
            connection.Database = published.Database;
            connection.Cube = published.Cube;
            // Published properties overwrite keys of the same name, while the connection's other
            // properties are kept.
            foreach (var kv in published.Properties)
            {
                connection.Properties[kv.Key] = kv.Value;
            }
            // The web location is written after the overlay, so these three entries win over any
            // of the same keys in the published XML.
            connection.Properties["XL3_WEB_CONNECTION_SERVER"] = server;
            connection.Properties["XL3_WEB_CONNECTION_PATH"] = path;
            connection.Properties["XL3_WEB_CONNECTION_SHAREPOINT"] = sharepoint;

            // Session calculations run only when grid and query changes are allowed and the
            // published connection carries calculations.
            if (!onlyUpdateConnection && pubConn.Calculations != null)
            {
                UpdateWebSessionCalculations(connection, pubConn);
            }
        }

        /// <summary>
        /// Puts the published connection's pivot database (when it has one) into the workbook in place of the one of the
        /// same name, registered for the workbook's session, and links the connection to it.
        /// </summary>
        public void UpdateWebPivotDatabase(Connection connection, PublishedConnection pubConn)
        {
            var db = pubConn.PivotDatabase;
            // A published connection without a pivot database leaves the workbook unchanged.
            if (db == null)
                return;
            var pivotController = new PivotDataController(_de, _book);
            var existing = _book.PivotDatabases[db.Name];
            // A database of the same name is removed first, so only one database ever carries that
            // name.
            if (existing != null)
                pivotController.RemoveDatabase(existing);
            pivotController.AddDatabase(db);
            // The connection is linked to the database by its Guid, stored as a string.
            connection.Properties["XL3_DB_GUID"] = db.Guid.ToString();
        }

        public void UpdateWebSessionCalculations(Connection connection, PublishedConnection pubConn)
        {
            // drop the old calculations, and store the new ones.
            var existingCalcs = _book.SessionCalculations[connection];
            if (existingCalcs != null)
            {
                try
                {
                    // Errors from dropping the old calculations are swallowed, so the new ones are
                    // still merged and run.
                    _de.DropCalculations(connection, existingCalcs);
                }
                catch { } // the connection may have changed
            }

            // The merge's result is run only when it is non-null.
            var calculations = _book.SessionCalculations.MergeCalculations(connection, pubConn.Calculations);
            if (calculations != null) _de.RunCalculations(connection, calculations);

        }

        public void UpdateNewDuplicatedSheet(Worksheet sheet)
        {
            // Embedded and GUID-bearing objects are combined with Union, so an object present in
            // both is handled once. Grids, tables, query generators and freestyle reports have
            // handlers; the null slots skip other control kinds.
            sheet.EmbeddedObjects.Union(sheet.AllGuidObjects).ForEachControl(
                g => GridController.UpdateNewDuplicatedGrid(_book, g, true),
                t => TableController.UpdateNewDuplicatedTable(_book, t, true),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                g => QueryGeneratorController.UpdateNewDuplicatedQueryGenerator(_book, g),
                null,
                null,
                null,
                null,
                fr => new FreestyleReportController(_de, _book, fr).UpdateNewDuplicatedFreestyleReport()
                );
        }

        public virtual HashSet<Guid> RemoveInvalidReportObjects()
        {
            // This set is filled as a side effect of IsInvalidSlicer while the RemoveAll calls
            // run. The report-link cleanup must come after all three slicer passes, or the set
            // would still be empty.
            HashSet<Guid> removedSlicers = new HashSet<Guid>();
            _book.DimensionSlicers.RemoveAll(wbds => { return IsInvalidSlicer(wbds.Slicer); });
            foreach (var worksheet in _book.Worksheets)
            {
                // Sheet-level slicers, and slicers in each sheet's slicer lists, get the same test
                // as the workbook-level ones.
                worksheet.DimensionSlicers.RemoveAll(slicer => { return IsInvalidSlicer(slicer); });
                foreach (var slicerList in worksheet.DimensionSlicerLists)
                {
                    slicerList.Slicers.RemoveAll(wbds => { return IsInvalidSlicer(wbds.Slicer); });
                }
            }
            // For example, a TableQuery slicer with zero row dimensions has its Guid recorded and
            // is removed. Any link whose source or destination is that Guid is then dropped as
            // well.
            _book.ReportLinks.RemoveAll(link => { return removedSlicers.Contains(link.SourceID) || removedSlicers.Contains(link.DestinationID); });
            return removedSlicers;

            bool IsInvalidSlicer(DimensionSlicer slicer)
            {
                // Only slicers fed by a table query can be invalid; a slicer with any other data
                // source type is always kept.
                var invalid = slicer.DataSourceType == DataSourceTypes.TableQuery && slicer.Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Rows].Dimensions.Count == 0;
                if (invalid)
                    removedSlicers.Add(slicer.Guid);
                return invalid;
            }


        }

    }
}
