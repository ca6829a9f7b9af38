/*
 * Raises the event that applies workbook parameters, tears the workbook down, and refreshes
 * workbook objects chosen by name, by connection id, or by type and sheet. The refresh entry
 * points all end in RefreshObjects or in the per-type Refresh methods. On teardown, the explicit
 * and finalizer paths share Dispose(bool), and only the explicit path disposes the worksheets. The
 * nested TM1Workbook scans cells for TM1RPTVIEW formulas to work out which database/cube
 * connections are needed and copies missing ones from recent connections. The other nested types
 * cover highlight bit flags, a scoped format-update suspension, and the ArgumentSnifferInfo
 * holder, whose Evaluate methods call TrySniff and copy its properties into out parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using TalmeVio.Extensions;
using TalmeVio.Collections;
using TalmeVio.Resources;
using Serilog;

namespace TalmeVio.Model
{
    public abstract partial class Workbook : SerialisableObject, IDisposable, IWorkbook
    {

        /// <summary>
        /// Triggers the ApplyParametersRequired event.
        /// Called when user uses the workbook parameters dialog to change the workbook params.
        /// </summary>
        /// <param name="Parameters">The updated parameters</param>
        protected void OnApplyParametersRequired(IEnumerable<IWorkbookParameter> Parameters)
        {
            // The delegate is copied to a local first, so an unsubscribe between the null check
            // and the call cannot leave a null delegate to invoke.
            var handler = ApplyParametersRequired;
            if (handler != null)
            {
                // With no subscribers nothing happens; the parameters are passed through
                // unchanged, including null.
                handler(this, new EventArgs<IEnumerable<IWorkbookParameter>>(Parameters));
            }
        }

        /// <summary>
        /// Used by automation code to apply the parameters. Calls the protected OnApplyParametersRequired to make the changes.
        /// </summary>
        /// <param name="Parameters">The parameters that are to be applied.</param>
        public void ApplyParameters(IEnumerable<IWorkbookParameter> Parameters)
        {
            // Automation takes the same path as the parameters dialog, so any subscriber handles
            // both alike.
            OnApplyParametersRequired(Parameters);
        }

        #region IDisposable Members
        /// <summary>
        /// Implementation of IDispose interface.
        /// </summary>
        public void Dispose()
        {
            // After Dispose(true) the finalizer is suppressed, so the finalizer's Dispose(false)
            // does not run a second cleanup for an explicitly disposed workbook.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Members

        /// <summary>
        /// Shared by Dispose() (disposing true) and the finalizer (disposing false); the session
        /// close and alias unregistering run on both paths, while worksheet disposal runs only on
        /// the explicit one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Any exception from logging is swallowed so that the cleanup steps below still
                // run.
                _logger.Information<bool>("Workbook Dispose called with disposing={disposing}", disposing);
            }
            catch { }

            // Worksheets are managed objects, so they are only disposed when called from
            // Dispose(), not from the finalizer.
            if (disposing)
            {
                Worksheets.Dispose();
            }
            if (DataEngine != null)
            {
                // The data engine session for this workbook's SessionID is closed before the
                // aliases of its connections are unregistered.
                DataEngine.CloseSession(SessionID);

                // Have to unregister the connection aliases as they (may) contain references to us which prevents our garbage collection
                //  and we need to garbage collect the aliases because they take locks to prevent 3PAddin aliases being removed while
                //  in use
                foreach (Data.Connection connection in Connections)
                {
                    DataEngine.Aliases.UnregisterAliases(connection);
                }
            }
        }
        /// <summary>
        /// Runs only when Dispose() was never called, since Dispose() suppresses finalization.
        /// </summary>
        ~Workbook()
        {
            Dispose(false);
        }

        #region Refresh
        /// <summary>
        /// Given a collection of names, this method finds all the objects with that name, and refreshes them
        /// </summary>
        /// <param name="names">The names to refresh</param>
        public void RefreshNamedObjects(IEnumerable<string> names)
        {
            // The query is lazy and runs when RefreshObjects enumerates it; nothing removes
            // duplicates, so an object returned for two names is refreshed twice.
            var namedObjects = names.SelectMany(name => FindObjectsNamed(name), (string name, object obj) => obj);
            RefreshObjects(namedObjects);
        }

        /// <summary>
        /// Refresh all objects associated with the given connection
        /// </summary>
        /// <param name="connection"></param>
        public void RefreshConnectionObjects(int connection)
        {
            // Wraps the single id so both overloads share the cache-clearing path.
            RefreshConnectionObjects(new int[] { connection });
        }

        /// <summary>
        /// Refresh all objects associated with the given connections
        /// </summary>
        /// <param name="connections"></param>
        public void RefreshConnectionObjects(IEnumerable<int> connections)
        {
            // The objects are refreshed after the caches and calculations for those connections
            // are cleared. The connections sequence is enumerated twice, once in the loop below
            // and once when the objects are refreshed, so a lazy sequence is evaluated twice.
            var connectedObjects = connections.SelectMany(connid => FindObjectsConnectedTo(connid), (int connid, object obj) => obj);

            foreach (var connid in connections)
            {
                // The id is looked up through the Connections indexer; the null check below covers
                // ids with no connection.
                var connection = Connections[connid];
                // Ids that resolve to no connection are skipped. Their objects are still
                // refreshed below.
                if (connection != null)
                {
                    // The session calculations are fetched before the caches are cleared, so they
                    // can be dropped and re-run against the cleared connection.
                    SessionCalculationCollection coll = SessionCalculations[connection];
                    // Both the connection's variable cache and the engine cache for it are
                    // cleared, so the refresh below reads fresh data.
                    connection.ClearVariableCache();
                    DataEngine.ClearCache(connection);
                    // Connections without session calculations skip the drop/run step but still
                    // have their metadata cleared.
                    if (coll != null) // should do this, to deal with situations where a default calc gets replaced,
                    {
                        // Any exception from dropping is ignored, so RunCalculations is still
                        // attempted and the calculations are recreated afterwards.
                        try
                        {
                            DataEngine.DropCalculations(connection, coll);
                        }
                        catch { }
                        // Re-running after the drop recreates the session calculations on the
                        // connection; an exception here is not caught and ends the method before
                        // any object is refreshed.
                        DataEngine.RunCalculations(connection, coll);
                    }

                    // Query metadata is cleared per connection, after the calculations, so later
                    // queries fetch it again.
                    QueryClient.ClearMetadata(connection);
                }
            }
            // Objects are refreshed only after every listed connection has been cleared, so an
            // object tied to two connections sees both cleared.
            RefreshObjects(connectedObjects);
        }

        /// <summary>
        /// Refreshes a single object
        /// </summary>
        /// <param name="obj">The object that should be refreshed</param>
        public void RefreshObject(object obj)
        {
            // Wraps the single object so it goes through the same type dispatch.
            RefreshObjects(new object[] { obj });
        }

        /// <summary>
        /// Dispatches each object by its runtime type to the matching Refresh method; objects of
        /// any other type, and null entries, are silently skipped.
        /// </summary>
        public void RefreshObjects(IEnumerable<object> objects)
        {
            // FloatingObjects: Don't call RefreshFloatingObject() since it requires a Worksheet and there's a
            //  simpler way of doing this using the RefreshDependants() and RefreshFormats() methods.
            foreach (var obj in objects)
            {
                if (obj is Grid) { RefreshGrid((Grid)obj); }
                else if (obj is Table) { RefreshTable((Table)obj); }
                else if (obj is DimensionSlicer) { RefreshDimensionSlicer((DimensionSlicer)obj); }
                else if (obj is SmallMultipleChart) { RefreshSmallMultipleChart((SmallMultipleChart)obj, SmallMultipleChart.RefreshMode.Refresh); }
                else if (obj is Treemap) { RefreshTreemap((Treemap)obj); }
                else if (obj is QueryGenerator) { RefreshQueryGenerator((QueryGenerator)obj); }
            }
        }

        /// <summary>
        /// Used by the add-ins Refresh buttons - this allows us to selectively refresh the individual workbook objects.
        /// </summary>
        /// <param name="sheetName">If not null, restricts the refresh to the worksheet with the given name</param>
        /// <param name="refreshGrids">If true, grids are refreshed</param>
        /// <param name="refreshTables">If true, tables are refreshed</param>
        /// <param name="refreshSlicers">If true, slicers are refreshed</param>
        /// <param name="refreshSmallMultiples">If true, small multiples are refreshed</param>
        /// <param name="refreshTreemaps">If true, treemaps are refreshed</param>
        public void RefreshTypedObjects(string sheetName, bool refreshGrids, bool refreshTables, bool refreshSlicers, bool refreshSmallMultiples, bool refreshTreemaps)
        {
            // FloatingObjects: Don't call RefreshFloatingObject() since it requires a Worksheet and there's a
            //  simpler way of doing this using the RefreshDependants() and RefreshFormats() methods.

            foreach (var worksheet in this.Worksheets)
            {
                // A null sheetName refreshes every sheet; otherwise names are compared
                // case-insensitively under the current culture, so "sheet1" matches "Sheet1".
                if (sheetName != null && !String.Equals(worksheet.Name, sheetName, StringComparison.CurrentCultureIgnoreCase))
                    continue;
                
                // On each sheet the order is grids, tables, slicers, small multiples, then
                // treemaps; each flag only includes or skips its type.
                if (refreshGrids) foreach (var grid in worksheet.Grids)
                    {
                        RefreshGrid(grid);
                    }
                if (refreshTables) foreach (var table in worksheet.Tables)
                    {
                        RefreshTable(table);
                    }
                if (refreshSlicers) foreach (var slicer in worksheet.DimensionSlicers)
                    {
                        RefreshDimensionSlicer(slicer);
                    }
                if (refreshSmallMultiples) foreach (var smallMultiple in worksheet.SmallMultipleCharts)
                    {
                        RefreshSmallMultipleChart(smallMultiple, SmallMultipleChart.RefreshMode.Refresh);
                    }
                if (refreshTreemaps) foreach (var treemap in worksheet.Treemaps)
                    {
                        RefreshTreemap(treemap);
                    }
            }
        }

        /// <summary>
        /// Option to clear all the data values in all the worksheets once the workbook has been refreshed.
        /// </summary>
        public bool ClearAllDataValuesOnSave { get; set; }

        /// <summary>
        /// Computed on every read by scanning every floating object on every sheet; Any stops at
        /// the first PowerBI.DisplayObject found, and a workbook with none gives false.
        /// </summary>
        public bool RequiresPowerBIAccessToken { get { return Worksheets.SelectMany(s => s.FloatingObjects, (s, f) => new { s, f }).Where(a => a.f as PowerBI.DisplayObject != null).Select(a => a.f).Any(); } }

        #endregion Refresh

        /// Nested class used to help with TM1 functions
        public class TM1Workbook
        {
            /// <summary>
            /// The workbook whose sheets and connections are read; set once by the internal
            /// constructor.
            /// </summary>
            private Workbook _workbook;

            /// <summary>
            /// Internal, so instances can only be made from within this assembly.
            /// </summary>
            internal TM1Workbook(Workbook workbook)
            {
                _workbook = workbook;
            }

            /// <summary>
            /// True as soon as one sheet has a formula containing "=TM1RPTVIEW" (LookAt.Part
            /// matches it anywhere in the formula); the remaining sheets are not searched.
            /// </summary>
            public bool HasContent
            {
                get
                {
                    foreach (var worksheet in _workbook.Worksheets)
                    {
                        if (worksheet.Cells.FindAll("=TM1RPTVIEW", null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true).Any()) return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Compares only database and cube with ==, an ordinal case-sensitive string test; the
            /// server is ignored, so the same database/cube on two servers counts as a match.
            /// </summary>
            private bool ConnectionsMatchWithoutServer(Connection c1, Connection c2)
            {
                return ConnectionsMatchWithoutServer(c1, c2.Database.Value, c2.Cube.Value);
            }
            private bool ConnectionsMatchWithoutServer(Connection c, string db, string cub)
            {
                return c.Database.Value == db && c.Cube.Value == cub;
            }

            /// <summary>
            /// Builds one TM1 connection for each distinct database/cube pair named by TM1RPTVIEW
            /// formulas across all sheets, in order of first occurrence.
            /// </summary>
            public List<Connection> GetRequiredConnections()
            {
                List<Connection> requiredConnections = new List<Connection>();

                foreach (var worksheet in _workbook.Worksheets)
                {
                    foreach (var cell in worksheet.Cells.FindAll("=TM1RPTVIEW", null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true))
                    {

                        string TM1ViewConnection = null;
                        // The argument sniffer is tried first; only when it fails is the formula's
                        // first argument parsed and evaluated directly.
                        if (!_workbook.ArgumentSniffer.EvaluateTM1RPTVIEW(cell, out TM1ViewConnection))
                        {
                            // The parser is built with the workbook's current culture, so argument
                            // separators are read as that culture writes them.
                            var ssc = new SpreadsheetCommon(_workbook.CurrentCulture);

                            // Index 0 is the first argument of TM1RPTVIEW, which carries the
                            // "db:cub" connection text.
                            var connArg = ssc.ParseFormulaArgument(cell.Formula, "TM1RPTVIEW", 0);
                            // The as-cast turns any non-string result into null, which the check
                            // below then skips.
                            TM1ViewConnection = worksheet.EvaluateValue(connArg) as string;
                        }

                        // Values without a colon are skipped; for "Sales:Actuals" the split gives
                        // db "Sales" and cub "Actuals", and any parts after a second colon are
                        // ignored.
                        if (TM1ViewConnection != null && TM1ViewConnection.Contains(":"))
                        {
                            // Parse the value to get DB and CUB for the required connection
                            // Value is db:cub
                            var args = TM1ViewConnection.Split(':');
                            string db = args[0];
                            string cub = args[1];

                            // Is there one already?
                            Connection requiredConnection = requiredConnections.FirstOrDefault(c => ConnectionsMatchWithoutServer(c, db, cub));
                            // A pair already in the list is reused, so repeated formulas for the
                            // same database and cube add only one connection.
                            if (requiredConnection == null)
                            {
                                // If not, create a new conn.
                                requiredConnection = new Connection(ConnectionType.TM1, "unknown", db, cub);
                                requiredConnections.Add(requiredConnection);
                            }
                        }
                    }
                }

                // Empty when no sheet has a usable TM1RPTVIEW formula.
                return requiredConnections;
            }

            /// <summary>
            /// Returns the required connections that the workbook lacks; where settings are given,
            /// those with exactly one recent-connection match are copied into the workbook and
            /// listed in addedConnections instead.
            /// </summary>
            public List<Connection> GetMissingConnections(IUserSettings settings, out List<Connection> addedConnections)
            {
                List<Connection> requiredConnections = GetRequiredConnections();

                // Drops every required connection whose database/cube already exists in the
                // workbook, whatever its server.
                requiredConnections.RemoveAll(reqdConn => _workbook.Connections.Any(currentConn => ConnectionsMatchWithoutServer(currentConn, reqdConn)));

                // Always assigned, so it is an empty list when settings is null or nothing is
                // copied.
                addedConnections = new List<Connection>();

                if (settings != null)
                {
                    // Recent connections from the user settings are the only source for filling
                    // gaps.
                    Data.ConnectionCollection recentConnections = settings.GetRecentConnections();
                    List<Connection> reallyMissingConnections = new List<Connection>();
                    foreach (var reqdConn in requiredConnections)
                    {
                        // The match query is lazy, so Count() and First() each enumerate the
                        // recent connections.
                        IEnumerable<Connection> matches = recentConnections.Where(c => ConnectionsMatchWithoutServer(c, reqdConn));

                        // Only an unambiguous match is copied; zero or several matches leave the
                        // connection reported as missing.
                        if (matches.Count() == 1)
                        {
                            Connection fromRecentConnections = matches.First();
                            Connection newConn = new Connection();
                            // The Xml copy is made inside an UnknownElementReader scope built from
                            // the workbook's ReadCustomXml.
                            using (new UnknownElementReader(_workbook.ReadCustomXml))
                            {
                                // The new connection takes its settings from the recent
                                // connection's Xml rather than reusing that connection object.
                                newConn.Xml = fromRecentConnections.Xml;
                            }

                            // The Id is set after the Xml, so it is the workbook's next available
                            // id whatever the copied Xml carried.
                            newConn.Id = _workbook.Connections.GetAvailableID();
                            // This method changes the workbook: copied connections are added at
                            // once, not just reported.
                            _workbook.Connections.Add(newConn);
                            addedConnections.Add(newConn);
                        }
                        else
                        {
                            reallyMissingConnections.Add(reqdConn);
                        }
                    }
                    // Only connections still unresolved are returned; those copied are returned
                    // through addedConnections.
                    requiredConnections = reallyMissingConnections;

                }

                return requiredConnections;
            }

        }

        /// <summary>
        /// Wraps an integer highlight bit mask and exposes each flag as a bool property that reads
        /// or changes just its own bit.
        /// </summary>
        private class GridHighlightDecoder
        {
            /// <summary>
            /// The raw mask; only SetBit and SetHighlightBitMask change it after construction.
            /// </summary>
            private int HighlightType;

            public GridHighlightDecoder(int highlightType)
            {
                this.HighlightType = highlightType;
            }

            /// <summary>
            /// Replaces the whole mask at once, unlike the properties, which change one bit each.
            /// </summary>
            public void SetHighlightBitMask(int highlight)
            {
                this.HighlightType = highlight;
            }

            /// <summary>
            /// Each named value is a single bit, so any combination can be held in one int.
            /// </summary>
            [Flags]
            private enum HighlightTypes
            {
                None = 0,
                FullStyle = 1,
                NumericFormatOnly = 2,
                BorderOnly = 4,
                Placeholder = 8,
                LabelsOnly = 16,
                ConditionalFormat = 64,
                XL3Style = 128,
                Other = 256
            }

            /// <summary>
            /// True only when every bit of ht is set in the mask; for None (0) this is always true.
            /// </summary>
            private bool GetBit(HighlightTypes ht)
            {
                return (HighlightType & ((int)ht)) == (int)ht;
            }

            /// <summary>
            /// Adds or subtracts only when the bit's state differs, so the arithmetic acts like OR
            /// and AND-NOT and never carries into other bits: with mask 3, clearing
            /// NumericFormatOnly (2) gives 1, and setting FullStyle again on 1 leaves it 1.
            /// </summary>
            private void SetBit(HighlightTypes ht, bool IsOn)
            {
                if (IsOn)
                {
                    if (!GetBit(ht))
                    {
                        this.HighlightType += (int)ht;
                    }
                }
                else
                {
                    if (GetBit(ht))
                    {
                        this.HighlightType -= (int)ht;
                    }
                }
            }
            
            /// <summary>
            /// Reads and writes the FullStyle bit.
            /// </summary>
            public bool IsHighlightData
            {
                get { return GetBit(HighlightTypes.FullStyle); }
                set { SetBit(HighlightTypes.FullStyle, value); }
            }
            /// <summary>
            /// Reads and writes the LabelsOnly bit.
            /// </summary>
            public bool IsHighlightMember
            {
                get { return GetBit(HighlightTypes.LabelsOnly); }
                set { SetBit(HighlightTypes.LabelsOnly, value); }
            }
            /// <summary>
            /// Each remaining property maps to the enum value of the same meaning, one bit each.
            /// </summary>
            public bool IsNumericFormatOnly
            {
                get { return GetBit(HighlightTypes.NumericFormatOnly); }
                set { SetBit(HighlightTypes.NumericFormatOnly, value); }
            }
            public bool IsBorderOnly
            {
                get { return GetBit(HighlightTypes.BorderOnly); }
                set { SetBit(HighlightTypes.BorderOnly, value); }
            }
            public bool IsPlaceholder
            {
                get { return GetBit(HighlightTypes.Placeholder); }
                set { SetBit(HighlightTypes.Placeholder, value); }
            }
            public bool IsConditionalFormat
            {
                get { return GetBit(HighlightTypes.ConditionalFormat); }
                set { SetBit(HighlightTypes.ConditionalFormat, value); }
            }
            public bool IsXL3Style
            {
                get { return GetBit(HighlightTypes.XL3Style); }
                set { SetBit(HighlightTypes.XL3Style, value); }
            }
            public bool IsOther
            {
                get { return GetBit(HighlightTypes.Other); }
                set { SetBit(HighlightTypes.Other, value); }
            }
        }

        /// <summary>
        /// A using-scope that suspends workbook format updates; nested scopes are allowed because
        /// only the scope that began the suspension ends it.
        /// </summary>
        public class SuspendUpdateGridFormats : IDisposable
        {
            private Workbook _wb;
            /// <summary>
            /// True only when this instance began the suspension, which tells CleanUp whether to
            /// end it.
            /// </summary>
            private bool _resetSuspend;
            /// <summary>
            /// If a suspension is already in progress, this scope leaves it alone and will not end
            /// it.
            /// </summary>
            public SuspendUpdateGridFormats(Workbook wb)
            {
                _wb = wb;
                if (!wb.InUpdateFormatsSuspension)
                {
                    wb.BeginUpdateFormatsSuspension();
                    _resetSuspend = true;
                }
            }
            /// <summary>
            /// Ends the suspension only when this instance began it, then drops the workbook
            /// reference.
            /// </summary>
            private void CleanUp()
            {
                if (_resetSuspend)
                {
                    // We started the suspension, so end it!
                    _wb.EndUpdateFormatsSuspension();
                }
                // Clearing the reference keeps the scope from holding the workbook after disposal.
                _wb = null;
            }

            #region IDisposable Support
            /// <summary>
            /// Makes a second Dispose call a no-op, so EndUpdateFormatsSuspension runs at most once
            /// per scope.
            /// </summary>
            private bool disposedValue = false; // To detect redundant calls

            /// <summary>
            /// Only the public Dispose calls this here, always with disposing true, so the
            /// suspension ends only through Dispose or a using block.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        CleanUp();
                    }

                    disposedValue = true;
                }
            }

            // This code added to correctly implement the disposable pattern.
            public void Dispose()
            {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
                Dispose(true);
            }
            #endregion

        }

        /// <summary>
        /// Used by the various XL3 spreadsheet functions, this class holds the arguments for each of the function
        /// after the arguments have been sniffed from within the context of FormulaPartial.
        /// </summary>
        public abstract partial class ArgumentSnifferInfo
        {
            protected abstract void BeforeCalculate();
            /// <summary>
            /// The workbook these arguments were sniffed from; set by the constructor, and the
            /// setter is private.
            /// </summary>
            protected Workbook Book { get; private set; }

            /// <summary>
            /// Only this assembly or derived classes can create it, and each instance is bound to
            /// one workbook.
            /// </summary>
            protected internal ArgumentSnifferInfo(Workbook book)
            {
                Book = book;
            }

            /// <summary>
            /// When a cell formula is backparsed, the formula is only evaluated once, which will populate this object. No further attempts are made to evaluate the function call
            /// unless Reset() is called.
            /// </summary>
            public bool Set { get; set; }

            /// <summary>
            /// Passed to TrySniff by the lookup methods, which default it to true when no value is
            /// given.
            /// </summary>
            public bool ConvertToUniqueNames { get; set; }

            /// <summary>
            /// The private setters on this and the cell-context properties below mean only this
            /// class can change them.
            /// </summary>
            public FormulaSniffingTypes FormulaSniffingType { get; private set; }

            public string CurrentWorksheet { get; private set; }

            public int CurrentColumn { get; private set; }
            public int CurrentRow { get; private set; }
            public string CurrentFormula { get; private set; }
            public string CurrentFormulaLocal { get; private set; }

            /// <summary>
            /// This is the public Connection Index, starting at 1
            /// </summary>
            public int ConnectionID { get; set; }

            /// <summary>
            /// These are the hierarchies or slicers depending on the source
            /// </summary>
            public string[] Hierarchies { get; set; }
            /// <summary>
            /// These are the members after naked hierarchies have been evaluated
            /// </summary>
            public string[] Members { get; set; }

            //XL3MemberLookup, XL3Member, XL3MemberAlias, XL3FlexMember, XL3MemberNavigate
            public int? Format { get; set; }
            /// <summary>
            /// Nullable, so null means the sniffed formula gave no value for it; the member formula
            /// methods also set null for functions that do not carry it.
            /// </summary>
            public int? AggregateFunction { get; set; }

            //XL3ValueRankLookup
            public int Position { get; set; }
            /// <summary>
            /// Copied out by EvaluateXL3ValueRankLookupArguments with the other rank fields below.
            /// </summary>
            public int TopOrBottom { get; set; }
            public int MaxCount { get; set; }
            public string Measure { get; set; }
            public string RankHierarchy { get; set; }
            public string RankMembers { get; set; }

            //XL3FlexMember
            public string FlexPath { get; set; }
            /// <summary>
            /// Nullable, and left null on the out path for every member function except the flex
            /// member.
            /// </summary>
            public int? FlexSetLevel { get; set; }

            /// <summary>
            /// Arguments a member formula carries beyond its own, kept so that a formula made from it
            /// (flex expand or drill) carries them too. The member functions sniffed here take none, so
            /// they stay empty unless a sniff sets them.
            /// </summary>
            public string[] AdditionalPropertyArguments { get; set; } = new string[0];
            /// <summary>
            /// Starts as an empty array, not null, like AdditionalPropertyArguments.
            /// </summary>
            public string[] AdditionalSelectionArguments { get; set; } = new string[0];

            /// <summary>
            /// What formulas made from sniffed ones are evaluated with.
            /// </summary>
            public FormulaEvaluationContextInfo FormulaEvaluationContext { get; } = new FormulaEvaluationContextInfo();

            /// <summary>
            /// Holder for the evaluation context; the property above creates one instance per
            /// sniffer and has no setter.
            /// </summary>
            public class FormulaEvaluationContextInfo
            {
                /// <summary>
                /// Formulas made for cells, keyed by sheet name, underscore and cell address (e.g.
                /// "Sheet1_B5").
                /// </summary>
                public Dictionary<string, string> SheetCalList { get; } = new Dictionary<string, string>();
            }

            //XL3SetProperty
            public string ObjectType { get; set; }
            /// <summary>
            /// Read with ObjectType and Property by EvaluateXL3SetPropertyArguments.
            /// </summary>
            public string ObjectName { get; set; }
            public string Property { get; set; }

            //XL3SetProperty, XL3PropertyLookup
            public string MemberOrLevel { get; set; }

            //XL3MemberNavigate
            public int? Offset { get; set; }
            /// <summary>
            /// Read with MemberOrLevel and Offset by EvaluateXL3MemberNavigateArguments.
            /// </summary>
            public string Relationship { get; set; }

            //XL3Link
            public string Location { get; set; }
            /// <summary>
            /// Read by EvaluateXL3LinkArguments together with Location, LinkType, Cells and Values.
            /// </summary>
            public string Text { get; set; }
            public int LinkType { get; set; }
            public string[] Cells { get; set; }
            public object[] Values { get; set; }

            public object SelectionObject { get; set; }

            /// <summary>
            /// Sniffs with the XL3CubeComment type (not CubeComment); on failure ConnectionID is -1
            /// and both arrays are null.
            /// </summary>
            public bool EvaluateXL3CubeCommentArguments(Range cell, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3CubeComment))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchies = this.Hierarchies;
                    Members = this.Members;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchies = null;
                    Members = null;
                    return false;
                }
            }

            /// <summary>
            /// Defaults ConvertToUniqueNames to true.
            /// </summary>
            public bool EvaluateXL3LookupArguments(Range cell, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                return EvaluateXL3LookupArguments(cell, ConvertToUniqueNames: true, ConnectionID: out ConnectionID, Hierarchies: out Hierarchies, Members: out Members);
            }

            public bool EvaluateXL3LookupArguments(Range cell, bool ConvertToUniqueNames, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                // Legacy is detected by a case-insensitive substring match anywhere in the
                // formula, not only in the function name.
                bool IsLegacy = cell.Formula.Contains("XL3LookupLegacy", StringComparison.OrdinalIgnoreCase);
                // Always sniffs as non-RW, even if the formula names the RW function.
                return EvaluateXL3LookupArgumentsImpl(cell, ConvertToUniqueNames, IsRW: false, IsLegacy: IsLegacy, ConnectionID: out ConnectionID, Hierarchies: out Hierarchies, Members: out Members);
            }

            /// <summary>
            /// Defaults ConvertToUniqueNames to true.
            /// </summary>
            public bool EvaluateXL3LookupRWArguments(Range cell, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                return EvaluateXL3LookupRWArguments(cell, ConvertToUniqueNames: true, ConnectionID: out ConnectionID, Hierarchies: out Hierarchies, Members: out Members);
            }

            public bool EvaluateXL3LookupRWArguments(Range cell, bool ConvertToUniqueNames, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                // Always sniffs as XL3LookupRW and never as legacy.
                return EvaluateXL3LookupArgumentsImpl(cell, ConvertToUniqueNames, IsRW: true, IsLegacy: false, ConnectionID: out ConnectionID, Hierarchies: out Hierarchies, Members: out Members);
            }

            public bool EvaluateXL3LookupOrRWArguments(Range cell, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                return EvaluateXL3LookupOrRWArguments(cell, ConvertToUniqueNames: true, ConnectionID: out ConnectionID, Hierarchies: out Hierarchies, Members: out Members);
            }

            public bool EvaluateXL3LookupOrRWArguments(Range cell, bool ConvertToUniqueNames, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                // Both flags are found by substring; if both are present, the Impl gives RW
                // priority over legacy.
                bool IsRW = cell.Formula.Contains("XL3LookupRW", StringComparison.InvariantCultureIgnoreCase);
                bool IsLegacy = cell.Formula.Contains("XL3LookupLegacy", StringComparison.OrdinalIgnoreCase);
                return EvaluateXL3LookupArgumentsImpl(cell, ConvertToUniqueNames, IsRW, IsLegacy, out ConnectionID, out Hierarchies, out Members);
            }

            /// <summary>
            /// Picks the sniff type RW first, then legacy, else plain lookup: a formula
            /// "=XL3LookupRW(...)" sniffs as XL3LookupRW. On failure the outs are -1, null and
            /// null.
            /// </summary>
            private bool EvaluateXL3LookupArgumentsImpl(Range cell, bool ConvertToUniqueNames, bool IsRW, bool IsLegacy, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                FormulaSniffingTypes expectedType = IsRW ? FormulaSniffingTypes.XL3LookupRW
                                                  : IsLegacy ? FormulaSniffingTypes.XL3LookupLegacy
                                                  : FormulaSniffingTypes.XL3Lookup;
                if (TrySniff(cell, expectedType, ConvertToUniqueNames))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchies = this.Hierarchies;
                    Members = this.Members;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchies = null;
                    Members = null;
                    return false;
                }
            }
            /// <summary>
            /// Matches "=name(" or "=_xll.name(" at the very start, case-insensitively; the "("
            /// keeps "=xl3member(" from matching "=xl3memberlookup(", and a formula with anything
            /// before the function name does not match.
            /// </summary>
            private bool IsFunction(string formula, string function)
            {
                return (formula.StartsWith("=" + function + "(", StringComparison.InvariantCultureIgnoreCase)
                    ||formula.StartsWith("=_xll." + function + "(", StringComparison.InvariantCultureIgnoreCase));
            }

            /// <summary>
            /// Same as the full overload, with the flex path and level outputs discarded.
            /// </summary>
            public bool EvaluateXL3MemberFormula(Range cell, out FormulaSniffingTypes FormulaType, out int ConnectionID, out string Hierarchy, out string[] Members, out int? Format, out int? AggregateFunction)
            {
                string formula;
                int? dummy;
                return EvaluateXL3MemberFormula(cell, out FormulaType, out ConnectionID, out Hierarchy, out Members, out Format, out AggregateFunction, out formula, out dummy);
            }

            /// <summary>
            /// Throws ArgumentException for any other function; returns false when the formula is a
            /// property lookup but sniffing fails.
            /// </summary>
            public bool EvaluateXL3PropertyLookupFormula(Range cell, out FormulaSniffingTypes FormulaType, out int ConnectionID, out string Hierarchy, out string Member, out string Property)
            {
                var formula = cell.Formula;
                if (IsFunction(formula, "xl3propertylookup"))
                {
                    FormulaType = FormulaSniffingTypes.XL3PropertyLookup;
                    return EvaluateXL3PropertyLookupArguments(cell, out ConnectionID, out Hierarchy, out Member, out Property);
                }
                else
                    throw new ArgumentException("Invalid formula");
            }

            /// <summary>
            /// Chooses the sniff by function name and sets every out value on each path; only the
            /// lookup fills Format and AggregateFunction, and only the flex member fills FlexPath
            /// and FlexLevel.
            /// </summary>
            public bool EvaluateXL3MemberFormula(Range cell, out FormulaSniffingTypes FormulaType, out int ConnectionID, out string Hierarchy, out string[] Members, out int? Format, out int? AggregateFunction, out string FlexPath, out int? FlexLevel)
            {
                var formula = cell.Formula;
                if (IsFunction(formula, "xl3memberlookup"))
                {
                    FormulaType = FormulaSniffingTypes.XL3MemberLookup;
                    FlexPath = null;
                    FlexLevel = null;
                    return EvaluateXL3MemberLookupArguments(cell, out ConnectionID, out Hierarchy, out Members, out Format, out AggregateFunction);
                }
                else if (IsFunction(formula, "xl3member"))
                {
                    FormulaType = FormulaSniffingTypes.XL3Member;
                    Format = null;
                    AggregateFunction = null;
                    FlexPath = null;
                    FlexLevel = null;
                    return EvaluateXL3MemberArguments(cell, out ConnectionID, out Hierarchy, out Members);
                }
                else if (IsFunction(formula, "xl3memberalias"))
                {
                    FormulaType = FormulaSniffingTypes.XL3MemberAlias;
                    Format = null;
                    AggregateFunction = null;
                    FlexPath = null;
                    FlexLevel = null;
                    return EvaluateXL3MemberAliasArguments(cell, out ConnectionID, out Hierarchy, out Members);
                }
                else if (IsFunction(formula, "xl3flexmember"))
                {
                    FormulaType = FormulaSniffingTypes.XL3FlexMember;
                    Format = null;
                    AggregateFunction = null;
                    return EvaluateXL3FlexMemberArguments(cell, out ConnectionID, out Hierarchy, out Members, out FlexPath, out FlexLevel);
                }
                else if (IsFunction(formula, "xl3membernavigate"))
                {
                    FormulaType = FormulaSniffingTypes.XL3MemberNavigate;
                    Format = null;
                    AggregateFunction = null;
                    FlexPath = null;
                    FlexLevel = null;
                    // The navigate-specific values are discarded here;
                    // EvaluateXL3MemberNavigateFormula returns them.
                    string memberOrLevel, relationship;
                    int? offset;
                    return EvaluateXL3MemberNavigateArguments(cell, out ConnectionID, out Hierarchy, out Members, out memberOrLevel, out relationship, out offset);
                }
                else
                    throw new ArgumentException("Invalid formula");
            }

            /// <summary>
            /// Throws ArgumentException unless the formula is an XL3MemberNavigate call.
            /// </summary>
            public bool EvaluateXL3MemberNavigateFormula(Range cell, out FormulaSniffingTypes FormulaType, out int ConnectionID, out string Hierarchy, out string[] Members, out string MemberOrLevel, out string Relationship, out int? Offset)
            {
                var formula = cell.Formula;
                if (IsFunction(formula, "xl3membernavigate"))
                {
                    FormulaType = FormulaSniffingTypes.XL3MemberNavigate;
                    return EvaluateXL3MemberNavigateArguments(cell, out ConnectionID, out Hierarchy, out Members, out MemberOrLevel, out Relationship, out Offset);
                }
                else
                    throw new ArgumentException("Invalid formula");
            }

            /// <summary>
            /// On success the hierarchy is the first entry of Hierarchies; on failure ConnectionID
            /// is -1 and every other out is null.
            /// </summary>
            private bool EvaluateXL3FlexMemberArguments(Range cell, out int ConnectionID, out string Hierarchy, out string[] Members, out string FlexPath, out int? FlexLevel)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3FlexMember))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchy = Hierarchies[0];
                    Members = this.Members;
                    FlexPath = this.FlexPath;
                    FlexLevel = this.FlexSetLevel;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchy = null;
                    Members = null;
                    FlexPath = null;
                    FlexLevel = null;
                    return false;
                }
            }

            /// <summary>
            /// Same pattern as the flex member, adding MemberOrLevel, Relationship and Offset from
            /// the sniffed values.
            /// </summary>
            private bool EvaluateXL3MemberNavigateArguments(Range cell, out int ConnectionID, out string Hierarchy, out string[] Members, out string MemberOrLevel, out string Relationship, out int? Offset)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3MemberNavigate))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchy = Hierarchies[0];
                    Members = this.Members;
                    MemberOrLevel = this.MemberOrLevel;
                    Relationship = this.Relationship;
                    Offset = this.Offset;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchy = null;
                    Members = null;
                    MemberOrLevel = null;
                    Relationship = null;
                    Offset = null;
                    return false;
                }
            }

            /// <summary>
            /// Same pattern, adding the nullable Format and AggregateFunction from the sniffed
            /// values.
            /// </summary>
            private bool EvaluateXL3MemberLookupArguments(Range cell, out int ConnectionID, out string Hierarchy, out string[] Members, out int? Format, out int? AggregateFunction)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3MemberLookup))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchy = Hierarchies[0];
                    Members = this.Members;
                    Format = this.Format;
                    AggregateFunction = this.AggregateFunction;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchy = null;
                    Members = null;
                    Format = null;
                    AggregateFunction = null;
                    return false;
                }
            }

            /// <summary>
            /// Returns the first sniffed hierarchy and all sniffed members, or -1 and nulls on
            /// failure.
            /// </summary>
            private bool EvaluateXL3MemberArguments(Range cell, out int ConnectionID, out string Hierarchy, out string[] Members)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3Member))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchy = Hierarchies[0];
                    Members = this.Members;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchy = null;
                    Members = null;
                    return false;
                }
            }
            /// <summary>
            /// Same as the member case, but sniffed as XL3MemberAlias.
            /// </summary>
            private bool EvaluateXL3MemberAliasArguments(Range cell, out int ConnectionID, out string Hierarchy, out string[] Members)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3MemberAlias))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchy = Hierarchies[0];
                    Members = this.Members;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchy = null;
                    Members = null;
                    return false;
                }
            }

            /// <summary>
            /// Returns only the first entry of both Hierarchies and Members, since a property
            /// lookup names a single member.
            /// </summary>
            private bool EvaluateXL3PropertyLookupArguments(Range cell, out int ConnectionID, out string Hierarchy, out string Member, out string Property)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3PropertyLookup))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchy = Hierarchies[0];
                    Member = Members[0];
                    Property = this.Property;
                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchy = null;
                    Member = null;
                    Property = null;
                    return false;
                }
            }

            /// <summary>
            /// Copies every value-rank field plus the hierarchies and members; on failure all four
            /// ints are -1 and the rest are null.
            /// </summary>
            public bool EvaluateXL3ValueRankLookupArguments(Range cell, out int connectionId, out int position, out int topOrBottom, out int maxCount, out string measure, out string rankHierarchy, out string rankMembers, out string[] hierarchies, out string[] members)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3ValueRankLookup))
                {
                    connectionId = this.ConnectionID;
                    position = this.Position;
                    topOrBottom = this.TopOrBottom;
                    maxCount = this.MaxCount;
                    measure = this.Measure;
                    rankHierarchy = this.RankHierarchy;
                    rankMembers = this.RankMembers;
                    hierarchies = this.Hierarchies;
                    members = this.Members;
                    return true;
                }
                else
                {
                    // The chained assignment sets all four ints to -1 at once.
                    connectionId = position = topOrBottom = maxCount = -1;
                    measure = rankHierarchy = rankMembers = null;
                    hierarchies = members = null;
                    return false;
                }
            }

            /// <summary>
            /// On failure all three strings are null.
            /// </summary>
            public bool EvaluateXL3SetPropertyArguments(Range cell, out string objectType, out string objectName, out string property)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3SetProperty))
                {
                    objectType = this.ObjectType;
                    objectName = this.ObjectName;
                    property = this.Property;
                    return true;
                }
                else
                {
                    objectType = objectName = property = null;
                    return false;
                }
            }

            /// <summary>
            /// On failure linkType is -1 and the other outs are null.
            /// </summary>
            public bool EvaluateXL3LinkArguments(Range cell, out string linkLocation, out string text, out int linkType, out string[] cells, out object[] values)
            {
                if (TrySniff(cell, FormulaSniffingTypes.XL3Link))
                {
                    linkLocation = this.Location;
                    text = this.Text;
                    linkType = this.LinkType;
                    cells = this.Cells;
                    values = this.Values;
                    return true;
                }
                else
                {
                    linkLocation = text = null;
                    linkType = -1;
                    cells = null;
                    values = null;
                    return false;
                }
            }

            /// <summary>
            /// The values are implicit, numbered from 0 in declaration order, so inserting a member
            /// shifts the number of every member after it.
            /// </summary>
            public enum FormulaSniffingTypes
            {
                XL3Lookup,
                XL3LookupLegacy,

                XL3LookupRW,

                CubeComment,

                XL3CubeComment,

                XL3MemberLookup,
                XL3Member,
                XL3MemberAlias,
                XL3MemberNavigate,
                XL3FlexMember,

                XL3PropertyLookup,

                XL3ValueRankLookup,
                XL3SetProperty,

                XL3WorkbookVersion,
                XL3WorkbookPlatform,
                XL3Link,
                XL3Reroute,
                XL3DataReroute,
                XL3QueryTagApply,
                XL3QueryTag,
                XL3QueryTagValue,
                XL3QueryTagValueInvalidated,
                XL3QueryVersion,
                XL3QueryVersionMember,
                XL3UploadStatus,
                TM1RPTVIEW,
                SUBNM,
                DBR,
                DBRW,
                XL3MemberLookupMulti,
                XL3MemberMulti,
                XL3FlexMembers,
                XL3ListLookup,
                XL3AttributeExpression,
                TalmeVioSetNamedSets,
                OutputWritebackDotJson,
                WritebackDotJson,
                XL3MemberLookup_V4,
                XL3RankValueLookup_V4,
                XL3Lookup_V5

            }

        }
    }
}
