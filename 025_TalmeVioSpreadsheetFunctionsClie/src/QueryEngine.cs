/*
 * Sends spreadsheet formula lookups to query optimisers and executors, which are registered per
 * connection type. It also batches the queries those optimisers collect into tasks that run
 * against each connection. Every lookup resolves its workbook connection to a type and forwards
 * the call to the optimiser registered for that type. In a two-pass calculation, first-pass
 * lookups on two-pass optimisers only queue a request and return Working. FirstPassComplete then
 * groups the queued queries by optimiser and connection into chained tasks, runs the groups in
 * parallel, merges each group's results into its optimiser's caches and has the workbook dirty its
 * two-pass cells. An async path drains queued lookups the same way and completes the waiting task
 * sources from the merged values.
 */
namespace TalmeVio.SpreadsheetFunctions.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Serialization;

    using Enumerable = System.Linq.Enumerable;

    using Newtonsoft.Json;

    using TalmeVio.Collections;
    using TalmeVio.Controller;
    using TalmeVio.Data;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Logging;
    using TalmeVio.Model;
    using TalmeVio.Model.CubeComments;
    using TalmeVio.Model.FlexReporting;
    using TalmeVio.Model.SpreadsheetFunctions;
    using TalmeVio.SpreadsheetFunctions;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.View.DataView;
    using TalmeVio.Xml.Serialization;

    #region QueryEngine

    /// <summary>
    /// Until an optimiser and an executor are registered for a connection's type, every lookup on
    /// that connection throws NotImplementedException. The engine also persists optimiser settings
    /// as XML and holds link, flex report and grid helper state for its workbook.
    /// </summary>
    public class QueryEngine : SerialisableObject, IQueryClient, TalmeVio.SpreadsheetFunctions.IQueryEngineRegistrar
    {
        #region internal class TaskAndResults

        /// <summary>
        /// Holds one group of queries that share an optimiser and a connection key. It also holds
        /// the task chain that runs those queries one after another and the group's own result
        /// dictionaries. Executors write into these dictionaries while the tasks run. The
        /// optimiser's caches are only touched by MergeResults, which the callers run after waiting
        /// on every group.
        /// </summary>
        private class TaskAndResults
        {
            #region Properties

            /// <summary>
            /// Created unstarted by CreateQueryTask, so the caller can start every group only after
            /// all groups have been built.
            /// </summary>
            internal Task InitialTask { get; set; }

            /// <summary>
            /// The last link of the chain. Each later query is a continuation of the previous one,
            /// so waiting on this task waits for every query in the group.
            /// </summary>
            internal Task ContinuationTask { get; set; }

            /// <summary>
            /// The optimiser whose result caches receive this group's values in MergeResults.
            /// </summary>
            internal IQueryOptimiser Optimiser { get; private set; }

            /// <summary>
            /// The query that caused the group to be created. It is also the first entry of
            /// Queries.
            /// </summary>
            internal FormulaQueryBase Query { get; private set; }

            /// <summary>
            /// Every query written into this group, in the order CreateQueryTask saw them.
            /// MergeResults checks each of them for an exception.
            /// </summary>
            internal List<FormulaQueryBase> Queries { get; private set; }

            /// <summary>
            /// Keyed by cell reference string. Lookup and tabular executors fill this and
            /// TextResults, and the read/write lookups also fill them.
            /// </summary>
            internal Dictionary<string, double?> NumericResults { get; private set; }

            internal Dictionary<string, string> TextResults { get; private set; }
            
            /// <summary>
            /// Only filled by the read/write lookup queries, whose executor overload receives this
            /// dictionary.
            /// </summary>
            internal Dictionary<string, bool> LeafResults { get; private set; }

            /// <summary>
            /// Filled by the time and MDX data series queries.
            /// </summary>
            internal Dictionary<string, double?[]> SeriesResults { get; private set; }
            
            /// <summary>
            /// Filled by the cube comment queries.
            /// </summary>
            internal Dictionary<string, CubeComment> CommentResults { get; private set; }

            #endregion

            #region Constructors

            /// <summary>
            /// Every result dictionary starts empty. Later queries with the same key are added to
            /// Queries by CreateQueryTask rather than creating a new group.
            /// </summary>
            internal TaskAndResults(IQueryOptimiser optimiser, FormulaQueryBase query)
            {
                this.Optimiser = optimiser;
                this.Query = query;
                this.Queries = new List<FormulaQueryBase> { query };
                this.NumericResults = new Dictionary<string, double?>();
                this.TextResults = new Dictionary<string, string>();
                this.LeafResults = new Dictionary<string, bool>();
                this.SeriesResults = new Dictionary<string, double?[]>();
                this.CommentResults = new Dictionary<string, CubeComment>();
            }

            #endregion

            #region Methods

            /// <summary>
            /// Called once per group, after Task.WaitAll has returned, so every query in the group
            /// has finished writing. Cells of failed queries are first purged from both this group
            /// and the optimiser. Then the surviving results overwrite the optimiser's entries.
            /// </summary>
            public void MergeResults()
            {
                // When a query failed, the cached results of its cells are removed rather than
                // kept stale, so later reads miss instead of returning old values. Only
                // TwoPassQuery exposes CellRefs, so the cells of other failed query types are not
                // removed.
                foreach (var failedQuery in this.Queries.Where(q => q.HasException))
                {
                    if (failedQuery is TwoPassQuery twoPassQuery)
                    {
                        foreach (var cell in twoPassQuery.CellRefs)
                        {
                            this.Optimiser.NumericResults.Remove(cell);
                            this.Optimiser.TextResults.Remove(cell);
                            this.Optimiser.LeafResults.Remove(cell);
                            this.Optimiser.SeriesResults.Remove(cell);
                            this.Optimiser.CommentResults.Remove(cell);
                            this.NumericResults.Remove(cell);
                            this.TextResults.Remove(cell);
                            this.LeafResults.Remove(cell);
                            this.SeriesResults.Remove(cell);
                            this.CommentResults.Remove(cell);
                        }                        
                    }                    
                }
                {
                    // A cell keeps either a number or a text, never both. A numeric result removes
                    // any cached text for the same key, and a text result removes any cached
                    // number. For example, a cell cached as text that now returns 5 ends with
                    // NumericResults[cell] = 5 and no text entry. If the group holds both kinds
                    // for one key, the text loop runs last and the text wins.
                    foreach (var kvp in this.NumericResults)
                    {
                        this.Optimiser.NumericResults[kvp.Key] = kvp.Value;
                        this.Optimiser.TextResults.Remove(kvp.Key);
                    }

                    foreach (var kvp in this.TextResults)
                    {
                        this.Optimiser.TextResults[kvp.Key] = kvp.Value;
                        this.Optimiser.NumericResults.Remove(kvp.Key);
                    }

                    // Leaf, series and comment results only overwrite. Cached entries for cells
                    // this group did not return are left in place.
                    foreach (var kvp in this.LeafResults)
                    {
                        this.Optimiser.LeafResults[kvp.Key] = kvp.Value;
                    }

                    foreach (var kvp in this.SeriesResults)
                    {
                        this.Optimiser.SeriesResults[kvp.Key] = kvp.Value;
                    }
                    
                    foreach ( var kvp in this.CommentResults )
                    {
                        this.Optimiser.CommentResults[kvp.Key] = kvp.Value;
                    }
                }
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Event data for BeforeRequests. RunRequests sets the flag to true when the batch about to
        /// run contains at least one cube comment query. The async batch always passes false.
        /// </summary>
        public class RequestTypesEventArg : EventArgs
        {
            public bool HasCommentQueries { get; }

            public RequestTypesEventArg(bool hasCommentQueries)
            {
                HasCommentQueries = hasCommentQueries;
            }
        }

        /// <summary>
        /// Appended to every exception raised when no optimiser, executor or calc functions
        /// optimiser is registered.
        /// </summary>
        private const string RegistrationHint = "Register the query providers (e.g. StandardQueryProviders.Register) when creating the QueryEngine.";

        /// <summary>
        /// Registered optimisers in registration order, each paired with its XML element name.
        /// WriteXml writes settings in this order, and the Optimisers property and every broadcast
        /// call walk this list. An optimiser appears once, however many connection types it serves.
        /// </summary>
        private readonly List<(IQueryOptimiser Optimiser, string ElementName)> _optimisers = new();
        /// <summary>
        /// Lets ReadXml find the optimiser for a child element. Names are compared ordinally, so
        /// case must match exactly.
        /// </summary>
        private readonly Dictionary<string, IQueryOptimiser> _optimisersByXmlElement = new(StringComparer.Ordinal);

        /// <summary>
        /// Each connection type maps to at most one optimiser and at most one executor.
        /// ValidateKeys enforces this before anything is added.
        /// </summary>
        private readonly Dictionary<ConnectionType, IQueryOptimiser> _optimisersByType = new();
        private readonly Dictionary<ConnectionType, IQueryExecutor> _executorsByType = new();
        internal DataEngine DataEngine;
        /// <summary>
        /// Not part of the registration tables. It is only used by GetSqlArrayLookup when the
        /// connection ID is not found in the workbook.
        /// </summary>
        private readonly RelationalQueryOptimiser _RelationalQueryOptimiser;
        /// <summary>
        /// Set once by RegisterCalcFunctions and read through the CalcFunctions property, which
        /// throws while it is null.
        /// </summary>
        private ICalcFunctionsOptimiser _calcFunctions;
        /// <summary>
        /// Stores the last value of the Serialise passthrough, so that optimisers registered later
        /// receive the current setting.
        /// </summary>
        private bool _serialise;
        /// <summary>
        /// Stores the last AutoPopulateNamedRanges value for the same reason: RegisterOptimiser
        /// copies it onto each new optimiser.
        /// </summary>
        private bool _autoPopulateNamedRanges;
        private readonly TalmeVioLogger _logger;
        /// <summary>
        /// Guards the lazy creation of _asyncBatchScheduler in GetOrCreateAsyncBatchScheduler.
        /// </summary>
        private readonly object _asyncSchedulerLock = new();

        private AsyncBatchScheduler _asyncBatchScheduler;

        /// <summary>
        /// Every check runs before any table is changed, so a rejected call leaves the registration
        /// exactly as it was. For example, registering for types [A, B] when B already has an
        /// optimiser throws from ValidateKeys, and A stays unregistered. On success the optimiser
        /// gets the engine's current settings and is wired to the engine's event handlers.
        /// </summary>
        public void RegisterOptimiser(IQueryOptimiser optimiser, string xmlElementName, IReadOnlyList<ConnectionType> keys)
        {
            if (optimiser is null)
            {
                throw new ArgumentNullException(nameof(optimiser));
            }

            if (string.IsNullOrEmpty(xmlElementName))
            {
                throw new ArgumentException("An XML element name is required.", nameof(xmlElementName));
            }

            var connectionTypes = ValidateKeys(keys, _optimisersByType, "query optimiser");

            // One instance cannot be registered twice, even under another element name or other
            // types. So its events are subscribed only once, and it appears once in the XML and in
            // broadcasts.
            if (_optimisers.Any(o => ReferenceEquals(o.Optimiser, optimiser)))
            {
                throw new ArgumentException("The query optimiser is already registered.", nameof(optimiser));
            }

            if (_optimisersByXmlElement.ContainsKey(xmlElementName))
            {
                throw new ArgumentException($"XML element '{xmlElementName}' is already registered.", nameof(xmlElementName));
            }

            _optimisers.Add((optimiser, xmlElementName));
            _optimisersByXmlElement.Add(xmlElementName, optimiser);

            foreach (var type in connectionTypes)
            {
                _optimisersByType.Add(type, optimiser);
            }

            // Applies the engine-wide setting now, because the passthrough setter only reaches
            // optimisers that are already registered.
            optimiser.AutoPopulateNamedRanges = _autoPopulateNamedRanges;

            // Only two-pass optimisers carry the Serialise flag.
            if (optimiser is TwoPassQueryOptimiser twoPassOptimiser)
            {
                twoPassOptimiser.Serialise = _serialise;
            }

            // From here on, the optimiser's execution-required events are routed to the executors
            // registered for the query's connection.
            CreateEventHandlers(optimiser);
        }

        /// <summary>
        /// Unlike optimisers, one executor instance may be registered by several calls, as long as
        /// each connection type it claims is still free.
        /// </summary>
        public void RegisterExecutor(IQueryExecutor executor, IReadOnlyList<ConnectionType> keys)
        {
            if (executor is null)
            {
                throw new ArgumentNullException(nameof(executor));
            }

            var connectionTypes = ValidateKeys(keys, _executorsByType, "query executor");

            foreach (var type in connectionTypes)
            {
                _executorsByType.Add(type, executor);
            }
        }

        /// <summary>
        /// Only one calc functions optimiser is allowed. A second call throws
        /// InvalidOperationException, even with the same instance.
        /// </summary>
        public void RegisterCalcFunctions(ICalcFunctionsOptimiser optimiser)
        {
            if (optimiser is null)
            {
                throw new ArgumentNullException(nameof(optimiser));
            }

            if (_calcFunctions is not null)
            {
                throw new InvalidOperationException("The calc functions optimiser is already registered.");
            }

            _calcFunctions = optimiser;
        }

        /// <summary>
        /// Copies keys into an array and rejects a null list, an empty list, a type listed twice,
        /// or a type that already has an entry in the given table. The message names the type and
        /// the kind. Examples: [A, A] fails as a duplicate, and [A] fails when A is already
        /// registered. The array is returned so the caller adds exactly the types that were
        /// checked.
        /// </summary>
        private static ConnectionType[] ValidateKeys<T>(IReadOnlyList<ConnectionType> keys, Dictionary<ConnectionType, T> registered, string kind)
        {
            var connectionTypes = keys?.ToArray() ?? throw new ArgumentNullException(nameof(keys));

            if (connectionTypes.Length == 0)
            {
                throw new ArgumentException("At least one connection type is required.", nameof(keys));
            }

            // Duplicates are found with the default equality of ConnectionType, by comparing the
            // distinct count with the total count.
            if (connectionTypes.Distinct().Count() != connectionTypes.Length)
            {
                throw new ArgumentException("A connection type is listed more than once.", nameof(keys));
            }

            foreach (var type in connectionTypes)
            {
                if (registered.ContainsKey(type))
                {
                    throw new ArgumentException($"Connection type '{type}' already has a {kind} registered.", nameof(keys));
                }
            }

            return connectionTypes;
        }

        /// <summary>
        /// Rewrites a format string that uses US separators and English date/time letters into the
        /// workbook's culture. Each character is handled once, left to right. Until the first
        /// date/time letter, '.' and ',' become the culture's decimal and thousand separators.
        /// After that letter they are copied unchanged, because formatFound is never reset. Other
        /// characters pass through. The text must not be null.
        /// </summary>
        public string LocaliseFormatString(string text)
        {
            var localisedText = new StringBuilder(text.Length);
            // Starts as 'y', so an 'm' that appears before any hour or second letter is read as a
            // month.
            char mostRecentFormatCharacter = 'y';
            bool formatFound = false;
            foreach (var character in text)
            {
                switch (character)
                {
                    case '.':
                        localisedText.Append(formatFound ? character : SpreadsheetCommon.DecimalSeparator);
                        break;
                    case ',':
                        localisedText.Append(formatFound ? character : SpreadsheetCommon.ThousandSeparator);
                        break;
                    case 'Y':
                    case 'y':
                        localisedText.Append(SpreadsheetCommon.YearPlaceholder);
                        mostRecentFormatCharacter = 'y';
                        formatFound = true;
                        break;
                    case 'D':
                    case 'd':
                        localisedText.Append(SpreadsheetCommon.DayPlaceholder);
                        mostRecentFormatCharacter = 'd';
                        formatFound = true;
                        break;
                    case 'H':
                    case 'h':
                        localisedText.Append(SpreadsheetCommon.HourPlaceholder);
                        mostRecentFormatCharacter = 'h';
                        formatFound = true;
                        break;
                    case 's':
                    case 'S':
                        localisedText.Append(SpreadsheetCommon.SecondPlaceholder);
                        mostRecentFormatCharacter = 's';
                        formatFound = true;
                        break;
                    case 'M':
                    case 'm':
                        // 'm' is ambiguous, so the most recent date/time letter decides. After 'h'
                        // or 's' it becomes minutes, otherwise months. 'm' never changes
                        // mostRecentFormatCharacter, so in "hh:mm" both m's follow 'h' and become
                        // minutes, while in "mm/dd" they become months. It still sets formatFound,
                        // so later separators are kept literally.
                        if (mostRecentFormatCharacter == 'h' || mostRecentFormatCharacter == 's')
                        {
                            localisedText.Append(SpreadsheetCommon.MinutePlaceholder);
                        }
                        else
                        {
                            localisedText.Append(SpreadsheetCommon.MonthPlaceholder);
                        }
                        formatFound = true;
                        break;
                    default:
                        localisedText.Append(character);
                        break;
                }
            }
            return localisedText.ToString();
        }

        /// <summary>
        /// Reverses only the separator part of LocaliseFormatString: the culture's decimal
        /// separator becomes '.' and its thousand separator becomes ','. Letters are not touched.
        /// For example, with decimal ',' and thousand '.', the text "#.##0,00" becomes "#,##0.00".
        /// </summary>
        public string GlobaliseFormatString(string text)
        {
            // Quick check - if the current separators are the same as US, then no translation is necessary and we
            // can just return the text as is.
            if (this.SpreadsheetCommon.DecimalSeparator == '.' && this.SpreadsheetCommon.ThousandSeparator == ',')
            {
                return text;
            }

            var sv = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                // Only decimal and thousand separator can be localised and appear in formats.
                if (c == this.SpreadsheetCommon.DecimalSeparator)
                {
                    sv.Append('.');
                }
                else if (c == this.SpreadsheetCommon.ThousandSeparator)
                {
                    sv.Append(',');
                }
                else
                {
                    sv.Append(c);
                }
            }

            return sv.ToString();
        }

        #region Optimiser Passthroughs

        /// <summary>
        /// The setter stores the value and pushes it to every registered optimiser.
        /// RegisterOptimiser applies the stored value to optimisers added later.
        /// </summary>
        public bool AutoPopulateNamedRanges 
        {
            get => _autoPopulateNamedRanges;
            set
            {
                _autoPopulateNamedRanges = value;
                Optimisers.ForEach(o => o.AutoPopulateNamedRanges = value);
            }
        }

        /// <summary>
        /// Only TwoPassQueryOptimiser instances receive this flag. The stored value also decides
        /// whether ReadXml and WriteXml do anything at all.
        /// </summary>
        public bool Serialise
        {
            get => _serialise;
            set
            {
                _serialise = value;
                Optimisers
                    .OfType<TwoPassQueryOptimiser>()
                    .ForEach(o => o.Serialise = value);
            }
        }

        /// <summary>
        /// Expects the reader to be on the queryengine element and throws otherwise. When Serialise
        /// is off, the whole element is skipped. Otherwise each child whose name was registered is
        /// read by that optimiser, and unknown children are skipped. Settings written by optimisers
        /// that are not registered therefore still load without error. The reader ends just past
        /// the element.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "queryengine")
            {
                throw new Exception("Unexpected Node");
            }

            // Steps into a child element, lets the optimiser read its content, then reads one more
            // node. That final Read moves past the child's end tag only if the optimiser's ReadXml
            // leaves the reader on that end tag. An empty child has no content and no end tag, so
            // it is skipped whole.
            void ReadOptimiserXml(ISerialisableObject optimiser)
            {
                if (reader.IsEmptyElement)
                {
                    reader.Skip();
                    return;
                }

                reader.Read();
                optimiser.ReadXml(reader);
                reader.Read();
            }

            // The name check above runs before this, so even a skipped element must be named
            // queryengine.
            if (!this.Serialise)
            {
                reader.Skip();
                return;
            }

            // An empty queryengine element has nothing to read; one Read moves past it.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // The loop runs until the reader comes back to a node named queryengine, which is the
            // closing tag.
            while (reader.LocalName != "queryengine")
            {
                if (_optimisersByXmlElement.TryGetValue(reader.LocalName, out var optimiser))
                {
                    ReadOptimiserXml(optimiser);
                    continue;
                }

                reader.Skip();
            }

            // Moves past the closing queryengine tag, so the caller continues with the next
            // sibling.
            reader.Read();
        }

        /// <summary>
        /// Writes nothing at all when Serialise is off, not even an empty element. Otherwise it
        /// writes one child per optimiser, in registration order, named by the element name given
        /// at registration. That is the name ReadXml looks up.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            void WriteOptimiserXml(ISerialisableObject optimiser, string name)
            {
                writer.WriteStartElement(name);
                optimiser.WriteXml(writer);
                writer.WriteEndElement();
            }

            if (!this.Serialise)
            {
                return;
            }

            writer.WriteStartElement("queryengine");

            foreach (var (optimiser, elementName) in _optimisers)
            {
                WriteOptimiserXml(optimiser, elementName);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Clears cached read metadata in every two-pass optimiser and in TM1. The overload below
        /// does the same for a single connection.
        /// </summary>
        public void ClearMetadata()
        {
            this.Optimisers
                .OfType<TwoPassQueryOptimiser>()
                .ForEach(o => o.ClearReadMetadata());
            TM1.ClearMetadata();
        }

        public void ClearMetadata(Connection Conn)
        {
            this.Optimisers
                .OfType<TwoPassQueryOptimiser>()
                .ForEach(o => o.ClearReadMetadata(Conn));
            TM1.ClearMetadata(Conn);
        }

        /// <summary>
        /// Only two-pass optimisers are validated; TM1 is not involved here.
        /// </summary>
        public void ValidateMetadata()
        {
            this.Optimisers
                .OfType<TwoPassQueryOptimiser>()
                .ForEach(o => o.ValidateReadMetadata());
        }

        #endregion

        #region Query Optimiser Registration

        /// <summary>
        /// Exceptions are re-raised through the engine's FormulaException event with the optimiser
        /// as sender. The five execution-required events go to handlers that pick the executor for
        /// the query's connection and run the query synchronously on the thread that raised the
        /// event.
        /// </summary>
        private void CreateEventHandlers(IQueryOptimiser optimiser)
        {
            optimiser.FormulaException += this.Optimiser_FormulaException;
            optimiser.LookupQueryExecutionRequired += this.optimiser_LookupQueryExecutionRequired;
            optimiser.RankingQueryExecutionRequired += this.optimiser_RankingQueryExecutionRequired;
            optimiser.SetQueryExecutionRequired += this.optimiser_SetQueryExecutionRequired;
            optimiser.MdxSetQueryExecutionRequired += this.optimiser_MdxSetQueryExecutionRequired;
            optimiser.MdxQueryExecutionRequired += this.optimiser_MdxQueryExecutionRequired;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Optimisers, executors and calc functions are not created here. The registrar methods
        /// must be called before any lookup, or the lookup throws NotImplementedException with the
        /// registration hint. SpreadsheetCommon is built from the workbook culture and supplies the
        /// separators and placeholders used by the format-string methods and address parsing.
        /// </summary>
        public QueryEngine(Workbook wb, DataEngine de, bool formulaeAreLocal)
        {
            this.DataEngine = de;
            this.Workbook = wb;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            this.SpreadsheetCommon = new SpreadsheetCommon(wb.CurrentCulture);
            this.TM1 = new TM1Queries(this, formulaeAreLocal);
            _RelationalQueryOptimiser = new RelationalQueryOptimiser(this.Workbook, this.DataEngine);
        }

        #endregion

        #region Properties & Event Handlers

        /// <summary>
        /// Raised with the optimiser as sender whenever any registered optimiser reports a formula
        /// exception.
        /// </summary>
        public event EventHandler<EventArgs<Exception>> FormulaException;

        private void Optimiser_FormulaException(object sender, EventArgs<Exception> e)
        {
            FormulaException?.Invoke(sender, e);
        }

        /// <summary>
        /// Lazily enumerates the registered optimisers in registration order. Each call reflects
        /// the current registrations.
        /// </summary>
        private IEnumerable<IQueryOptimiser> Optimisers
        {
            get
            {
                return _optimisers.Select(o => o.Optimiser);
            }
        }

        /// <summary>
        /// Counts cells only from two-pass optimisers. FirstPassComplete stores this sum in
        /// FormulaCountWarning.
        /// </summary>
        public int TotalFormulaCellCount
        {
            get
            {
                return this.Optimisers
                    .OfType<TwoPassQueryOptimiser>()
                    .Sum(o => o.TotalFormulaCellCount);
            }
        }

        public Workbook Workbook { get; private set; }

        public SpreadsheetCommon SpreadsheetCommon { get; private set; }

        /// <summary>
        /// Only set at the end of each first pass, in FirstPassComplete.
        /// </summary>
        public int FormulaCountWarning { get; private set; }

        public TM1Queries TM1 { get; private set; }

        #endregion

        #region IQueryExecutor helpers

        /// <summary>
        /// Resolution chain used by every lookup: connection ID or name, then the workbook
        /// Connection, then its type, then the registered optimiser. A missing connection gives
        /// ArgumentException; a type with no optimiser gives NotImplementedException.
        /// </summary>
        private IQueryOptimiser GetOptimiser(int ConnectionID)
        {
            var Conn = this.Workbook.Connections[ConnectionID];

            if (Conn == null)
            {
                throw new ArgumentException(string.Format("Could not find connection ID {0}.", ConnectionID));
            }

            return GetOptimiser(Conn);
        }

        private IQueryOptimiser GetOptimiser(string ConnectionName)
        {
            if (this.Workbook.Connections[ConnectionName] == null)
            {
                throw new ArgumentException("Could not find connection named " + ConnectionName + ".");
            }

            return GetOptimiser(this.Workbook.Connections[ConnectionName]);
        }

        private IQueryOptimiser GetOptimiser(Connection Conn)
        {
            return GetOptimiser(Conn.Type);
        }

        /// <summary>
        /// The type-based overload is where every chain ends. Registration is the only way to make
        /// a type resolvable.
        /// </summary>
        private IQueryOptimiser GetOptimiser(ConnectionType type)
        {
            if (_optimisersByType.TryGetValue(type, out var optimiser))
            {
                return optimiser;
            }

            throw new NotImplementedException($"No query optimiser is registered for connection type '{type}'. {RegistrationHint}");
        }

        /// <summary>
        /// Same chain as GetOptimiser, but over the executor table. CreateQueryTask and the event
        /// handlers use it to choose who runs a query.
        /// </summary>
        private IQueryExecutor GetExecutor(int ConnectionID)
        {
            return GetExecutor(this.Workbook.Connections[ConnectionID].Type);
        }

        private IQueryExecutor GetExecutor(string ConnectionName)
        {
            return GetExecutor(this.Workbook.Connections[ConnectionName].Type);
        }

        private IQueryExecutor GetExecutor(Connection Conn)
        {
            return GetExecutor(Conn.Type);
        }

        /// <summary>
        /// Throws NotImplementedException with the registration hint when no executor serves the
        /// type.
        /// </summary>
        private IQueryExecutor GetExecutor(ConnectionType type)
        {
            if (_executorsByType.TryGetValue(type, out var executor))
            {
                return executor;
            }

            throw new NotImplementedException($"No query executor is registered for connection type '{type}'. {RegistrationHint}");
        }
        #endregion

        #region IQueryClient Members

        /// <summary>
        /// Resolves the optimiser from the connection's type and forwards the call unchanged.
        /// </summary>
        public string CaptionToUniqueName(Connection Conn, string Hierarchy, string Member)
        {
            return GetOptimiser(Conn).CaptionToUniqueName(Conn, Hierarchy, Member);
        }

        public bool TryGetWithMember(Connection Conn, string Member, out string[] Members)
        {
            return GetOptimiser(Conn).TryGetWithMember(Conn, Member, out Members);
        }

        #region Overrideable Query Methods

        #region Formula Tags

        /// <summary>
        /// Asks each optimiser in registration order, and the first one that recognises the cell
        /// decides the member. If none does, member is null and the result is false.
        /// </summary>
        public bool TryGetFormulaMember(string sheetName, Point pt, object cellValue, out string member, string hierUn = null)
        {
            foreach (var optimiser in this.Optimisers)
            {
                if ( optimiser.TryGetFormulaMember(sheetName, pt, cellValue, out member,hierUn ) )
                {
                    return true;
                }
            }
            
            member = null;
            return false;
        }
        #endregion

        /// <summary>
        /// Returns one row per input member, in input order. A row is the optimiser's WITH
        /// expansion of that member when one exists, otherwise just the member itself. For example,
        /// with ["A", "B"] where only B expands to ["x", "y"], the result is [["A"], ["x", "y"]].
        /// </summary>
        public string[][] ConvertFormulaWithMembers(Connection conn, string[] members)
        {
            var results = new string[members.Length][];

            for (var memberindex = 0; memberindex < members.Length; memberindex++)
            {
                if (false == this.TryGetWithMember(conn, members[memberindex], out var addmem))
                {
                    addmem = new string[] { members[memberindex] };
                }

                results[memberindex] = addmem;
            }


            return results;
        }

        /// <summary>
        /// Both of these are answered by the optimiser registered for the connection's type.
        /// </summary>
        public IEnumerable<string> GetUsedHierarchies(Connection Conn)
        {
            return GetOptimiser(Conn).GetUsedHierarchies(Conn);
        }

        public IEnumerable<string> GetUsedMembers(Connection Conn)
        {
            return GetOptimiser(Conn).GetUsedMembers(Conn);
        }

        #region Cell Value Lookups

        /// <summary>
        /// Two-pass protocol shared by the KPI, read/write, series, tabular and cube comment
        /// lookups. During the first pass, a two-pass optimiser only records the request, and the
        /// call returns Working with null outputs. After FirstPassComplete has run the queued
        /// queries, the same call reads the merged cached value. Single-pass optimisers are always
        /// queried directly.
        /// </summary>
        public LookupReturnTypes Lookup(
            FormulaCell caller,
            int ConnectionID,
            string[] Hierarchies, 
            string[] Members, 
            out double? Value, 
            out string Text)
        {
            var optimiser = GetOptimiser(ConnectionID);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddLookup(caller, ConnectionID, Hierarchies, Members);
                Value = null;
                Text = null;
                return LookupReturnTypes.Working;
            }
            return optimiser.TryGetValue(caller, ConnectionID, Hierarchies, Members, out Value, out Text);
        }

        /// <summary>
        /// No pass check here. The lookup is queued on the optimiser, and the returned task
        /// completes when RunRequestsAsync drains the queue and calls CompleteAsyncRequests.
        /// Batch-aware executors can complete it earlier.
        /// </summary>
        public Task<LookupResultPayload> LookupAsync(
            FormulaCell caller,
            int ConnectionID,
            string[] Hierarchies, 
            string[] Members)
        {
            var optimiser = GetOptimiser(ConnectionID);
            var deferred = optimiser.AddLookupAsync(caller, ConnectionID, Hierarchies, Members);
            return deferred.Task;
        }

        /// <summary>
        /// Creates the scheduler on first use, then forwards the activity notice to it.
        /// </summary>
        public void NotifyActivity()
        {
            GetOrCreateAsyncBatchScheduler().NotifyActivity();
        }

        /// <summary>
        /// Null until NotifyActivity has been called at least once.
        /// </summary>
        public AsyncBatchScheduler AsyncBatchScheduler => _asyncBatchScheduler;

        /// <summary>
        /// Double-checked creation. Reading the field into a local skips the lock once the
        /// scheduler exists. The second null check inside the lock ensures that two threads racing
        /// here still create only one scheduler.
        /// </summary>
        private AsyncBatchScheduler GetOrCreateAsyncBatchScheduler()
        {
            var local = _asyncBatchScheduler;
            if (local is not null)
            {
                return local;
            }

            lock (_asyncSchedulerLock)
            {
                if (_asyncBatchScheduler is null)
                {
                    _asyncBatchScheduler = new AsyncBatchScheduler(this, _logger, 100);
                }
                return _asyncBatchScheduler;
            }
        }

        /// <summary>
        /// Unlike Lookup, this ignores the pass and asks the optimiser's own Lookup directly.
        /// </summary>
        public LookupReturnTypes LookupSingle(
            FormulaCell caller,
            int ConnectionID, 
            string[] Hierarchies, 
            string[] Members, 
            out double? Value, 
            out string Text)
        {
            var optimiser = GetOptimiser(ConnectionID);
            return optimiser.Lookup(caller, ConnectionID, Hierarchies, Members, out Value, out Text);
        }

        /// <summary>
        /// Same two-pass pattern as Lookup, with the KPI name and part carried into both the queued
        /// request and the cached read.
        /// </summary>
        public LookupReturnTypes KpiLookup(
            FormulaCell caller,
            int ConnectionID, 
            string KpiName,
            string KpiPart,
            string[] Hierarchies, 
            string[] Members, 
            out double? Value, 
            out string Text)
        {
            var optimiser = GetOptimiser(ConnectionID);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddKpiLookup(caller, ConnectionID, KpiName, KpiPart, Hierarchies, Members);
                Value = null;
                Text = null;
                return LookupReturnTypes.Working;
            }
            return optimiser.TryGetKpiValue(caller, ConnectionID, KpiName, KpiPart, Hierarchies, Members, out Value, out Text);
        }

        /// <summary>
        /// Name-based variant. The optimiser is found by connection name, and the function name
        /// travels with the request.
        /// </summary>
        public LookupReturnTypes Lookup(
            FormulaCell caller,
            string FunctionName, 
            string ConnectionName, 
            string[] Members, 
            out double? Value, 
            out string Text)
        {
            var optimiser = GetOptimiser(ConnectionName);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddLookup(caller, FunctionName, ConnectionName, Members);
                Value = null;
                Text = null;
                return LookupReturnTypes.Working;
            }
            return optimiser.TryGetValue(caller, FunctionName, ConnectionName, Members, out Value, out Text);
        }

        /// <summary>
        /// Queued with AddLookupRW, so the query runs in the read/write group that also fills leaf
        /// results. The second-pass read uses the same TryGetValue as Lookup.
        /// </summary>
        public LookupReturnTypes LookupRW(
            FormulaCell caller,
            int ConnectionID,
            string[] Hierarchies, 
            string[] Members, 
            out double? Value, 
            out string Text)
        {
            var optimiser = GetOptimiser(ConnectionID);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddLookupRW(caller, ConnectionID, Hierarchies, Members);
                Value = null;
                Text = null;
                return LookupReturnTypes.Working;
            }
            return optimiser.TryGetValue(caller, ConnectionID, Hierarchies, Members, out Value, out Text);
        }
        /// <summary>
        /// Before queuing or reading, the set argument is normalised. If the data engine recognises
        /// it as a colon-form member or set, the extracted hierarchy is used; otherwise the text is
        /// used as given. In the second pass, a found series gives Number and anything else gives
        /// Error.
        /// </summary>
        public LookupReturnTypes MdxDataSeries(
            FormulaCell caller,
            int ConnectionID,
            string Set,
            string Measure,
            string[] Hierarchies,
            string[] Members,
            out double?[] Values,
            out string Error)
        {
            // Extract from SEs any hierarchies or members
            string setmember;
            bool isnamedset;
            if (DataEngine.IsMdxColonMemberOrSet(this.Workbook.Connections[ConnectionID], Set, out var SEhier, out var SEmem, out isnamedset))
            {
                setmember = SEhier;
            }
            else
            {
                setmember = Set;
            }

            var optimiser = GetOptimiser(ConnectionID);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddMdxDataSeries(caller, ConnectionID, setmember, Measure, Hierarchies, Members);
                Values = null;
                Error = null;
                return LookupReturnTypes.Working;
            }
            return optimiser.TryGetMdxDataSeries(caller, ConnectionID, setmember, Measure, Hierarchies, Members, out Values, out Error) ? LookupReturnTypes.Number : LookupReturnTypes.Error;
        }

        /// <summary>
        /// Same pattern as MdxDataSeries, without set normalisation. Found gives Number, not found
        /// gives Error.
        /// </summary>
        public LookupReturnTypes TimeDataSeries(FormulaCell caller, int ConnectionID, string Hierarchy, string StartMember, int Count, string Measure, string[] Hierarchies, string[] Members, out double?[] Values, out string Error)
        {
            var optimiser = GetOptimiser(ConnectionID);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddTimeDataSeries(caller, ConnectionID, Hierarchy, StartMember, Count, Measure, Hierarchies, Members);
                Values = null;
                Error = null;
                return LookupReturnTypes.Working;
            }
            return optimiser.TryGetTimeDataSeries(caller, ConnectionID, Hierarchy, StartMember, Count, Measure, Hierarchies, Members, out Values, out Error) ? LookupReturnTypes.Number : LookupReturnTypes.Error;
        }

        /// <summary>
        /// No two-pass handling. The optimiser answers immediately, and so do most of the plain
        /// delegations below.
        /// </summary>
        public bool GetMdxMemberLookup(
            int ConnectionID, 
            string Mdx, 
            int Axis, 
            int Dimension, 
            int Position,
            int Format,
            FormulaCell caller,
            out string Caption, 
            out string Error)
        {
            return GetOptimiser(ConnectionID).GetMdxMemberLookup(ConnectionID, Mdx, Axis, Dimension, Position, Format, caller, out Caption, out Error);
        }
        public IList<string> GetMembers(
            FormulaCell caller,
            int ConnectionID, 
            string Hierarchy, 
            string UniqueName)
        {
            return GetOptimiser(ConnectionID).GetMembers(caller, ConnectionID, Hierarchy, UniqueName);
        }

        /// <summary>
        /// Finds the data cell where the grid's active members meet. The address sheet defaults to
        /// the caller's sheet. Only an executed grid covering the point counts. The method collects
        /// the row and column member cells whose unique name is active, and counts how many row and
        /// column dimensions have an active entry. If the result cell's value is not a double, it
        /// returns null.
        /// </summary>
        public double? GetGridActiveCellValue(string memberaddress, string callersheet)
        {
            SpreadsheetCommon.ParseCellAddress(memberaddress,
                out var sheetName, out var col, out var row);
            if (string.IsNullOrEmpty(sheetName))
            {
                sheetName = callersheet;
            }

            var ws = this.Workbook.Worksheets[sheetName];
            var pt = new Point(col, row);

            if (ws.TryGetGrid(pt, out var g) && g.HasBeenExecuted)
            {
                var rowmems = g.FindMemberCells(Data.ReportDefinition.Axes.Rows,
                    meminfo =>
                        g.ActiveMembers.ContainsValue(meminfo.UniqueName)).ToList();

                var colmems = g.FindMemberCells(Data.ReportDefinition.Axes.Columns,
                    meminfo =>
                        g.ActiveMembers.ContainsValue(meminfo.UniqueName)).ToList();

                var nMatchingRowDims =
                    g.MembersOnRows.Count(meminfos => g.ActiveMembers.ContainsKey(meminfos.UniqueName));
                var nMatchingColDims =
                    g.MembersOnColumns.Count(meminfos => g.ActiveMembers.ContainsKey(meminfos.UniqueName));

                // Proceeds only when at least one member cell was found for each active dimension
                // on both axes.
                if (rowmems.Count >= nMatchingRowDims && colmems.Count >= nMatchingColDims)
                {
                    // Find cell
                    Point? cell;
                    // With no row dimensions the row comes from the data origin, and a single
                    // match is used directly. Otherwise it takes the first match whose row holds
                    // exactly as many matches as there are active row dimensions. For example,
                    // with two active row dimensions and matches at (0,5), (1,5) and (1,8), row 5
                    // has two matches and is chosen.
                    if (g.RowDimensionCount == 0)
                    {
                        cell = g.GetDataOrigin();
                    }
                    else if (rowmems.Count == 1)
                    {
                        cell = rowmems.First();
                    }
                    else
                    {
                        cell = rowmems.FirstOrDefault(pt1 => rowmems.Count(pt2 => pt1.Y == pt2.Y) == nMatchingRowDims);
                    }

                    Point? colCell;
                    // The column is chosen the same way, comparing X instead of Y. When no column
                    // dimension is active, the data origin supplies it.
                    if (nMatchingColDims == 0)
                    {
                        colCell = g.GetDataOrigin();
                    }
                    else
                    {
                        colCell = colmems.Count > 1
                            ? colmems.FirstOrDefault(pt1 =>
                                colmems.Count(pt2 => pt1.X == pt2.X) == nMatchingColDims)
                            : colmems.First();
                    }

                    if (cell.HasValue && colCell.HasValue)
                    {
                        // The result cell takes its column from the column match and its row from
                        // the row match.
                        var cellPt = new Point(colCell.Value.X, cell.Value.Y);
                        return ws.Cells[cellPt].Value as double?;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the first grid whose visible rectangle, measured from its reference origin and
        /// including dimension cells, contains the point. It returns the member's unique name
        /// there. Missing grid, unexecuted grid or non-member cell all give an empty string.
        /// </summary>
        public string GetGridMember(string memberaddress, string callersheet)
        {
            SpreadsheetCommon.ParseCellAddress(memberaddress,
                out var sheetName, out var col, out var row);
            if (string.IsNullOrEmpty(sheetName))
            {
                sheetName = callersheet;
            }

            var ws = this.Workbook.Worksheets[sheetName];
            var pt = new Point(col, row);

            var g = ws.Grids.FirstOrDefault(g1 =>
                new Rectangle(g1.GetReferenceOrigin(), new Size(g1.VisibleWidthIncludingDimensions,
                    g1.VisibleHeightIncludingDimensions)).Contains(pt));

            if (g != null && g.HasBeenExecuted)
            {
                if (g.GetMemberInfo(pt, out var meminfo))
                {
                    return meminfo.UniqueName;
                }
            }

            return "";
        }

        /// <summary>
        /// Axis 1 means columns and any other value means rows. dim and idx are 1-based and
        /// converted to 0-based; the grid name match is case-insensitive. For example, axis 2, dim
        /// 1, idx 3 reads MembersOnRows[0][2]. Anything out of range gives an empty string.
        /// </summary>
        public string GetGridMember(string gridName, int axis, int dim, int idx)
        {
            var ax = axis == 1 ? Data.ReportDefinition.Axes.Columns : Data.ReportDefinition.Axes.Rows;
            dim--;
            idx--;
            var grid = this.Workbook.FindGrid(g =>
                string.Equals(g.Name, gridName, StringComparison.CurrentCultureIgnoreCase));
            if (grid != null && grid.HasBeenExecuted)
            {
                var dims = ax == Data.ReportDefinition.Axes.Columns
                    ? grid.MembersOnColumns
                    : grid.MembersOnRows;

                if (dim > -1 && idx > -1 && dims != null &&
                    dims.Count > dim && dims[dim].Count > idx)
                {
                    return dims[dim][idx].UniqueName;
                }
            }

            return "";
        }

        /// <summary>
        /// Builds a member set from the first member and the first hierarchy only, so Hierarchies
        /// must be non-empty whenever Members is. No members gives an empty string. Level functions
        /// pass the member straight through. Otherwise the member is first tried as a named set and
        /// else converted from caption to unique name. Descendant functions get Parameter1 as raw
        /// text; every other function becomes a single MemberSelection.
        /// </summary>
        public string GetMemberSet(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, string SetFunction, string Parameter1)
        {
            var optimiser = GetOptimiser(ConnectionID);

            var conn = this.Workbook.Connections[ConnectionID];


            if (Members.Length == 0)
            {
                return "";
            }
            else
            {
                // Matched after lower-casing, so LEVEL and LevelMembers also take this path,
                // before any named-set or caption conversion.
                if (SetFunction.ToLower() == "level" || SetFunction.ToLower() == "levelmembers")
                {
                    return optimiser.GetMemberSet(ConnectionID, Members[0]);
                }
                string member;
                bool isSet;

                var memberSet = this.DataEngine.FixSetName(conn, Members[0]);
                if (optimiser.TryGetWithSet(conn, this.DataEngine.FixHierarchyName(conn, Hierarchies[0]), memberSet, out _))
                {
                    member = memberSet;
                    isSet = true;
                }
                else
                {
                    var unique = this.CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members);
                    member = unique[0];
                    isSet = false;
                }

                // Both spellings are accepted, compared case-insensitively. Parameter1 is
                // forwarded as text rather than a number.
                if (SetFunction.Equals("descendantsat", StringComparison.InvariantCultureIgnoreCase) 
                    || SetFunction.Equals("descendentsat", StringComparison.InvariantCultureIgnoreCase))
                {
                    return optimiser.GetMemberSet(ConnectionID, member, Parameter1);
                }
                SelectionItem selmem;
                if (isSet)
                {
                    selmem = new NamedSet(member);
                }
                else
                {
                    selmem = this.DataEngine.InitMember(conn, member);
                }

                string hier = this.DataEngine.FixHierarchyName(conn, Hierarchies[0]);
                var sels = new MemberSelectionCollection("selections");
                MemberSelectionType selfunc;
                // A non-numeric Parameter1 leaves param at 0, because int.TryParse sets its out
                // value to 0 when it fails.
                int.TryParse(Parameter1, out var param);

                // next and prev/previous map to the NextX and PrevX selections. Any other name
                // must parse case-insensitively as a MemberSelectionType name.
                switch (SetFunction.ToLower()) {
                    case "next":
                        selfunc = MemberSelectionType.NextX;
                        break;
                    case "prev":
                    case "previous":
                        selfunc = MemberSelectionType.PrevX;
                        break;
                    default:
                        selfunc = TalmeVio.Enum.ParseEnum<MemberSelectionType>(SetFunction, true);
                        break;
                }
                sels.Add(new MemberSelection(selmem, selfunc, param));
                return optimiser.GetMemberSet(ConnectionID, hier, sels);
                
            }
        }

        /// <summary>
        /// This and the delegations that follow resolve the optimiser from the connection and
        /// forward their arguments unchanged. None has a first-pass branch.
        /// </summary>
        public string CaptionToUniqueName(FormulaCell caller, int ConnectionID, string Hierarchy, string Member)
        {
            return GetOptimiser(ConnectionID).CaptionToUniqueName(caller, ConnectionID, Hierarchy, Member);
        }

        public IList<string> CaptionsToUniqueNames(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members)
        {
            return GetOptimiser(ConnectionID).CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members);
        }

        public string GetHierProp(int ConnectionID, string UniqueName, string Prop)
        {
            return GetOptimiser(ConnectionID).GetHierProp(ConnectionID, UniqueName, Prop);
        }

        public List<string> GetHierarchiesForRole(int ConnectionID, string role)
        {
            return GetOptimiser(ConnectionID).GetHierarchiesForRole(ConnectionID, role);
        }

        public string[] GetHierarchyUniqueNames(Connection conn, string[] hiers)
        {
            return GetOptimiser(conn).GetHierarchyUniqueNames(conn, hiers);
        }

        /// <summary>
        /// The connection ID only selects the optimiser; it is not passed on, and the answer
        /// depends on the calling cell.
        /// </summary>
        public bool TryGetIsLeaf(int ConnectionID, FormulaCell caller, out bool IsLeaf)
        {
            return GetOptimiser(ConnectionID).TryGetIsLeaf(caller, out IsLeaf);
        }

        public string GetDefaultMember(int ConnectionID, string Hierarchy, string defaultMemberType)
        {
            return GetOptimiser(ConnectionID).GetDefaultMember(ConnectionID, Hierarchy, defaultMemberType);
        }

        public string GetGlobalVariable(int ConnectionID, string variable)
        {
            return GetOptimiser(ConnectionID).GetGlobalVariable(ConnectionID, variable);
        }

        public string GetMember(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName, int Format, int AggregateFunction, out bool IsLeaf)
        {            
            return GetOptimiser(ConnectionID).GetMember(caller, ConnectionID, Hierarchy, UniqueName, Format, AggregateFunction, out IsLeaf);
        }

        public string GetMember(string ConnectionName, string Member,string Caption, FormulaCell caller)
        {
            return GetOptimiser(ConnectionName).GetMember(ConnectionName, Member,Caption, caller);
        }

        public string GetMember(FormulaCell caller, int connection, string hierarchy, string[] members, out bool isLeaf)
        {
            return GetOptimiser(connection).GetMember(caller, connection, hierarchy, members, out isLeaf);
        }

        public string GetSet(FormulaCell caller, int connection, string hierarchy, string name, string[] members)
        {
            return GetOptimiser(connection).GetSet(caller, connection, hierarchy, name, members);
        }

        public string AliasMember(FormulaCell caller, int ConnectionID, string Hierarchy, string Member, string Alias)
        {
            return GetOptimiser(ConnectionID).AliasMember(caller, ConnectionID, Hierarchy, Member, Alias);
        }

        public MemberInfo GetMemberNavigate(FormulaCell caller, int connection, string hierarchy, string item, string navigateType, int? offset, string[] hierarchies, string[] members)
        {
            return GetOptimiser(connection).GetMemberNavigate(caller, connection, hierarchy, item, navigateType, offset, hierarchies, members);
        }

        public MemberInfo GetMemberNavigate(Connection Conn, string hierarchy, string item, string navigateType, int? offset, string[] tuple)
        {
            return GetOptimiser(Conn).GetMemberNavigate(Conn, hierarchy, item, navigateType, offset, tuple);
        }

        public string GetMemberChild(int ConnectionID, int Position, string Hierarchy, string MemberUniqueName, int Format, FormulaCell caller)
        {
            return GetOptimiser(ConnectionID).GetMemberChild(ConnectionID, Position, Hierarchy, MemberUniqueName, Format, caller);
        }

        public string GetMemberLevel(int ConnectionID, int Position, string Hierarchy, string LevelUniqueName, int Format, FormulaCell caller)
        {
            return GetOptimiser(ConnectionID).GetMemberLevel(ConnectionID, Position, Hierarchy, LevelUniqueName, Format, caller);
        }

        public string GetMemberFromLookup(FormulaCell caller, int ConnectionID, string resultHier, string[] Hierarchies, string[] Members)
        {
            return GetOptimiser(ConnectionID).GetMemberFromLookup(caller, ConnectionID,resultHier, Hierarchies, Members);
        }

        public bool GetMdxLookup(
            int ConnectionID, 
            string Mdx, 
            int Column, 
            int Row, 
            out double? Value, 
            out string Text, 
            out string Error)
        {
            return GetOptimiser(ConnectionID).GetMdxLookup(ConnectionID, Mdx, Column, Row, out Value, out Text, out Error);
        }

        public bool GetMdxSetLookup(
            FormulaCell caller,
            int ConnectionID, 
            string Set, 
            int Position, 
            int Format, 
            string[] Hierarchies, 
            string[] Members, 
            out string Caption, 
            out string Error)
        {
            return GetOptimiser(ConnectionID).GetMdxSetLookup(caller, ConnectionID, Set, Position, Format, Hierarchies, Members, out Caption, out Error);
        }

        public object[,] GetMdxArrayLookup(
            int ConnectionID, 
            string Mdx, 
            int MemberHandling)
        {
            return GetOptimiser(ConnectionID).GetMdxArrayLookup(ConnectionID, Mdx, MemberHandling);
        }

        /// <summary>
        /// When the workbook has no connection with this ID, the query goes to the relational
        /// optimiser created in the constructor, with the same ID.
        /// </summary>
        public object[,] GetSqlArrayLookup(
            int ConnectionID, 
            string Sql, 
            int HeaderHandling)
        {
            if (Workbook.Connections[ConnectionID] != null)
            {
                return GetOptimiser(ConnectionID).GetSqlArrayLookup(ConnectionID, Sql, HeaderHandling);    
            }
            else
            {
                return _RelationalQueryOptimiser.GetSqlArrayLookup(ConnectionID, Sql, HeaderHandling);
            }
            
        }
        #endregion

        #region Overrideable Rank Methods

        public string GetRankedMember(FormulaCell caller, string FunctionName, string ConnectionName, string SetCaption, int Index, string MemberCaption)
        {
            return GetOptimiser(ConnectionName).GetRankedMember(caller, FunctionName, ConnectionName, SetCaption, Index, MemberCaption);
        }

        public string GetSet(FormulaCell caller, string FunctionName, string ConnectionName, string SetExpression, string Caption, int SortOrder, string SortBy)
        {
            return GetOptimiser(ConnectionName).GetSet(caller, FunctionName, ConnectionName, SetExpression, Caption, SortOrder, SortBy);
        }

        /// <summary>
        /// Answered by the calc functions optimiser rather than a per-connection one. It throws if
        /// none is registered.
        /// </summary>
        public int GetSetCount(FormulaCell caller, string FunctionName, string SetCaption)
        {
            return this.CalcFunctions.GetSetCount(caller, FunctionName, SetCaption);
        }

        /// <summary>
        /// The engine adds no pass handling for rankings and returns whatever status the optimiser
        /// reports.
        /// </summary>
        public RankingReturnTypes GetRankMember(FormulaCell caller, int ConnectionID, int RankIndex, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies, string[] Members, out string Caption, out string Error)
        {
            var optimiser = GetOptimiser(ConnectionID);
            return optimiser.TryGetRankMember(caller, ConnectionID, RankIndex, RankingType, RankCount, Measure, RankHierarchy, RankMembers, Hierarchies, Members, out Caption, out Error);
        }

        public RankingReturnTypes GetRankValue(FormulaCell caller, int ConnectionID, int RankIndex, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies, string[] Members, out double? Value, out string Error)
        {
            var optimiser = GetOptimiser(ConnectionID);
            return optimiser.TryGetRankValue(caller, ConnectionID, RankIndex, RankingType, RankCount, Measure, RankHierarchy, RankMembers, Hierarchies, Members, out Value, out Error);
        }

        #endregion

        #region Member Property Methods

        /// <summary>
        /// Name-based overload. The optimiser is found by connection name.
        /// </summary>
        public string GetMemberProp(FormulaCell caller,string FunctionName,
            string ConnectionName, string Member, string Prop)
        {
            return GetOptimiser(ConnectionName).GetMemberProp(caller, FunctionName, ConnectionName, Member, Prop);
        }

        public string GetMemberProp(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName, string Prop)
        {
            var optimiser = GetOptimiser(ConnectionID);
            return optimiser.GetMemberProp(caller, ConnectionID, Hierarchy, UniqueName, Prop);
        }

        public string GetKpiProp(int ConnectionID, string Kpi, string Prop)
        {
            var optimiser = GetOptimiser(ConnectionID);
            return optimiser.GetKpiProp(ConnectionID, Kpi, Prop);
        }

        #endregion
        #endregion
        #endregion

        #region XL2 Compatibility Methods

        public void StoreMemberLookup(FormulaCell caller, Connection conn, string hierUN, string memUn, string caption)
        {
            GetOptimiser(conn).StoreMemberLookup(caller, conn, hierUN, memUn, caption);
        }

        /// <summary>
        /// Asks the optimiser for the connection's type when the cube was last updated.
        /// </summary>
        public DateTime GetLastCubeUpdate(int connectionId)
        {
            var optimiser = GetOptimiser(connectionId);
            return optimiser.GetLastCubeUpdate(connectionId);
        }

        /// <summary>
        /// The pattern is the culture's short date pattern, a space, then its short time pattern,
        /// all formatted with the workbook culture.
        /// </summary>
        public string FormatDate(DateTime dt)
        {
            return dt.ToString(this.Workbook.CurrentCulture.DateTimeFormat.ShortDatePattern + " "
                                                            +
                               this.Workbook.CurrentCulture.DateTimeFormat.ShortTimePattern,
                this.Workbook.CurrentCulture);
        }

        /// <summary>
        /// Links are keyed by sheet, column and row. Registering the same cell again replaces the
        /// earlier link. The overload below builds its link from range names and values instead of
        /// a parameter dictionary.
        /// </summary>
        public Link RegisterLink(string sheet, int column, int row, string linkLocation, bool linkToIsEmpty, LinkType linkType, Dictionary<string, object> parameters, bool parametersUpdateCells)
        {
            var link = new Link(linkLocation, linkToIsEmpty, linkType, parameters, parametersUpdateCells);
            _linkParameters[new CellLocation(sheet, column, row)] = link;
            return link;
        }

        public Link RegisterLink(string sheet, int column, int row, string linkLocation, bool linkToIsEmpty, LinkType linkType, string[] ranges, object[] values)
        {
            var link = new Link(linkLocation, linkToIsEmpty, linkType, ranges, values);
            _linkParameters[new CellLocation(sheet, column, row)] = link;
            return link;
        }

        /// <summary>
        /// Reports false with a null link when the cell has none.
        /// </summary>
        public bool TryGetLink(string sheet, int column, int row, out Link link)
        {
            return _linkParameters.TryGetValue(new CellLocation(sheet, column, row), out link);
        }

        /// <summary>
        /// Removing a cell that has no link does nothing.
        /// </summary>
        public void UnregisterLink(string sheet, int column, int row)
        {
            _linkParameters.Remove(new CellLocation(sheet, column, row));
        }

        /// <summary>
        /// Sheet names are compared exactly with ==. Each result point is (column, row).
        /// </summary>
        public List<Point> GetLinkLocationsOnWorksheet(string sheet)
        {
            var links = new List<Point>();
            foreach (var kvp in _linkParameters)
            {
                if (kvp.Key.SheetName == sheet)
                {
                    links.Add(new Point(kvp.Key.Column, kvp.Key.Row));
                }
            }

            return links;
        }

        /// <summary>
        /// A ConcurrentDictionary, so registrations, lookups and removals from different threads
        /// need no extra lock.
        /// </summary>
        private readonly ConcurrentDictionary<CellLocation, Link> _linkParameters = new();

        #endregion

        #region FormulaController

        /// <summary>
        /// Set from outside. This class neither reads nor assigns it.
        /// </summary>
        public FormulaController FormulaController { get; set; }

        #endregion

        #region IQueryEvents Members

        #region Query Execution Required

        #region Lookup Query

        /// <summary>
        /// Runs a lookup query synchronously on the thread that raised the event. Results go into
        /// the dictionaries carried by the event args, not into a TaskAndResults group. The
        /// executor is chosen from e.Connection, and the dynamic members from the connection
        /// resolved from the query.
        /// </summary>
        void optimiser_LookupQueryExecutionRequired(
            IQueryOptimiser sender, 
            LookupQueryExecutionRequiredEventArgs e)
        {
            var conn = GetConnectionForQuery(e.Query);

            var executor = GetExecutor(e.Connection);

            var dynamicMems = GetDynamicMembers(sender, conn);

            executor.Execute(
                e.Connection, 
                e.Query, 
                dynamicMems,
                e.NumericResults, 
                e.TextResults);
        }

        #endregion

        #region Ranking Query

        /// <summary>
        /// Same synchronous pattern as the lookup handler, using the executor overload that takes
        /// no result dictionaries.
        /// </summary>
        void optimiser_RankingQueryExecutionRequired(
            IQueryOptimiser sender, 
            RankingQueryExecutionRequiredEventArgs e)
        {
            var conn = GetConnectionForQuery(e.Query);

            var executor = GetExecutor(e.Connection);

            var dynamicMems = GetDynamicMembers(sender, conn);

            executor.Execute(
                e.Connection, 
                e.Query, 
                dynamicMems);
        }

        #endregion

        #region Set Query

        /// <summary>
        /// Same synchronous pattern for set queries.
        /// </summary>
        void optimiser_SetQueryExecutionRequired(
            IQueryOptimiser sender, 
            SetQueryExecutionRequiredEventArgs e)
        {

            var conn = GetConnectionForQuery(e.Query);

            var executor = GetExecutor(e.Connection);

            var dynamicMems = GetDynamicMembers(sender, conn);

            executor.Execute(
                e.Connection, 
                e.Query, 
                dynamicMems);
        }


        /// <summary>
        /// Turns a 2-D range into a JSON array of objects. The first row gives the keys and must
        /// hold strings, because each is cast. Each later row becomes one object mapping header to
        /// value. Duplicate headers keep the later column's value. For example, a header row
        /// ["a","b"] and a row [1,2] give [{"a":1,"b":2}].
        /// </summary>
        public string XL3Jsonify(object[,] data, object[,] filter)
        {
            // Build a member dictionary with the first row as the header
            var items = new List<Dictionary<string, object>>();
            var header = new List<string>();
            var r = 0;
            for (var c = 0; c < data.GetLength(1); c++)
            {
                header.Add((string)data[r, c]);
            }

            var include = false;
            for (r = 1; r < data.GetLength(0); r++)
            {
                var index = r - 1;
                // With a filter, data row r is governed by filter row r-1, first column. The row
                // is kept only when that entry is the boolean true. A non-boolean entry, or a
                // filter shorter than the data, drops the row. For example, with two data rows and
                // filter [[true],[false]], only the first row is output.
                if (filter != null)
                {
                    if (filter.GetLength(0) > index)
                    {
                        var fval = filter[index, 0];
                        if (fval is bool bFillVal)
                        {
                            include = bFillVal;
                        }
                        else
                        {
                            continue; // Skip this filter item as it isnt true or false
                        }
                    }
                    else
                    {
                        continue; //Skip this filter item as we dont have a legit check
                    }

                    if (!include)
                    {
                        continue;
                    }
                }

                var item = new Dictionary<string, object>();
                for (var c = 0; c < data.GetLength(1); c++)
                {
                    item[header[c]] = data[r, c];
                }
                items.Add(item);
            }
            return JsonConvert.SerializeObject(items);
        }

        /// <summary>
        /// Keeps the input rows whose filter entry in the first column is the boolean true.
        /// Non-boolean entries count as excluded. The output has one row per true entry and the
        /// input's column count. For example, filter [true, "x", true] copies input rows 0 and 2.
        /// Every true index must be a valid input row.
        /// </summary>
        public object[,] XL3Filter(object[,] inputValues, object[,] filterValues, Func<object, bool> isValueEmpty)
        {
            var itemsToOutput = 0;
            var indexesToOutput = new List<int>();
            bool include;

            for (var r = 0; r < filterValues.GetLength(0); r++)
            {
                var fval = filterValues[r, 0];
                if (fval is bool bval)
                {
                    include = bval;
                    if (include)
                    {
                        itemsToOutput++;
                        indexesToOutput.Add(r);
                    }
                }
            }

            var filteredVals = new object[itemsToOutput, inputValues.GetLength(1)];
            for (var r = 0; r < itemsToOutput; r++)
            {
                for (var c = 0; c < inputValues.GetLength(1); c++)
                {
                    var val = inputValues[indexesToOutput[r], c];
                    // Values the caller's delegate judges empty are written as empty strings.
                    if (isValueEmpty.Invoke(val))
                    {
                        val = "";

                    }
                    filteredVals[r, c] = val;
                }
            }

            return filteredVals;
        }

        #endregion

        #region Mdx Query

        /// <summary>
        /// Same synchronous pattern for MDX queries.
        /// </summary>
        void optimiser_MdxQueryExecutionRequired(
            IQueryOptimiser sender, 
            MdxQueryExecutionRequiredEventArgs e)
        {
            var conn = GetConnectionForQuery(e.Query);

            var executor = GetExecutor(e.Connection);

            var dynamicMems = GetDynamicMembers(sender, conn);

            executor.Execute(
                e.Connection, 
                e.Query, 
                dynamicMems);
        }

        #endregion

        #region Mdx Set Query

        /// <summary>
        /// Same synchronous pattern for MDX set queries.
        /// </summary>
        void optimiser_MdxSetQueryExecutionRequired(
            IQueryOptimiser sender, 
            MdxSetQueryExecutionRequiredEventArgs e)
        {
            var conn = GetConnectionForQuery(e.Query);

            var executor = GetExecutor(e.Connection);

            var dynamicMems = GetDynamicMembers(sender, conn);

            executor.Execute(
                e.Connection, 
                e.Query, 
                dynamicMems);
        }

        #endregion

        #endregion
        #endregion

        #region IQueryOptimiser Members

        /// <summary>
        /// True after BeforeCalculate or Reset, false after FirstPassComplete. The two-pass lookups
        /// read it to decide whether to queue or to read.
        /// </summary>
        public bool FirstPass { get; private set; }
        public TaskThreadContext TaskThreadContext { get; set; }

        /// <summary>
        /// Forwarded to every registered optimiser in registration order; the broadcasts below work
        /// the same way.
        /// </summary>
        public void BeforeSpreadsheetAccess()
        {
            Optimisers.ForEach(opt => opt.BeforeSpreadsheetAccess());
        }

        /// <summary>
        /// Sets the flag before the optimisers are told, so any lookup made from here on is queued
        /// by two-pass optimisers.
        /// </summary>
        public void BeforeCalculate()
        {
            this.FirstPass = true;
            Optimisers.ForEach(opt => opt.BeforeCalculate());
        }

        /// <summary>
        /// The order matters. The flag is cleared first, so later lookups read cached values. The
        /// cell count is taken and the optimisers are told the first pass is over before
        /// RunRequests reads their queues. Queries run and merge before the workbook dirties its
        /// two-pass cells, so the second pass finds the results. The return value is the workbook's
        /// moreToLearn flag.
        /// </summary>
        public bool FirstPassComplete()
        {
            this.FirstPass = false;
            this.FormulaCountWarning = this.TotalFormulaCellCount;
            Optimisers.ForEach(opt => opt.FirstPassComplete());
            using (_logger.InformationTimer("Run formula requests"))
            {
                this.RunRequests();
            }
            bool moreToLearn;
            using (_logger.InformationTimer("DirtyTwoPassCells"))
            {
                this.Workbook.DirtyTwoPassCells(out moreToLearn);
            }

            return moreToLearn;
        }

        /// <summary>
        /// Prefers the query's own Connection. Otherwise it looks up ConnectionID unless that is
        /// -1, and in that case it returns null.
        /// </summary>
        private Connection GetConnectionForQuery(FormulaQueryBase q)
        {
            if (q.Connection != null)
            {
                return q.Connection;
            }

            if (q.ConnectionID != -1)
            {
                return this.Workbook.Connections[q.ConnectionID];
            }

            return null;
        }

        /// <summary>
        /// For each group of WITH members whose key names a dimension of the report, every member
        /// is added to that dimension as a server-calculated member with its unique name and MDX.
        /// Groups with no matching dimension are ignored, and a null WithMembers adds nothing.
        /// </summary>
        public void RegisterCalculations(Report rep)
        {

            var optimiser = this.GetOptimiser(rep.Connection);

            var dynamicMems = GetDynamicMembers(optimiser, rep.Connection);

            Dimension dim;

            if (dynamicMems.WithMembers != null)
            {
                foreach (var wm in dynamicMems.WithMembers)
                {
                    if (rep.TryFindDimension(wm.Key, out dim))
                    {
                        foreach (var scm in wm.Value)
                        {
                            dim.ServerCalculatedMembers.Add(new ServerCalculatedMember()
                            {
                                UniqueName = scm.UniqueName,
                                Mdx = scm.Mdx
                            });
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Built fresh for each call. WITH members come per connection, while calculated members
        /// are the optimiser's whole collection.
        /// </summary>
        private DynamicallyGeneratedMembers GetDynamicMembers(IQueryOptimiser optimiser, Connection conn)
        {
            var dynamicMems = new DynamicallyGeneratedMembers
            {
                WithMembers = optimiser.GetWithMembers(conn),
                CalculatedMembers = optimiser.CalculatedMembers
            };
            return dynamicMems;
        }

        /// <summary>
        /// Grouping key with the shape hash_connectionKey_id_name_session. Queries share a task
        /// group only when every part matches. So one connection used by two optimisers, or by two
        /// sessions, runs in separate groups that can execute in parallel.
        /// </summary>
        private string GetConnectionTaskKey(IQueryOptimiser optimiser, Connection conn)
        {
            return $"{optimiser.GetHashCode()}_{conn.GetConnectionKey()}_{conn.Id}_{conn.Name}_{conn.SessionID}";
        }

        /// <summary>
        /// Captured once, on the first batch run. Every later task on this engine impersonates this
        /// same identity.
        /// </summary>
        private WindowsIdentity impersonateIdentity;

        private bool impersonateInited = false;

        /// <summary>
        /// Runs the lookups queued through LookupAsync. Every optimiser's async queue is drained,
        /// and if all are empty the method returns at once. Grouping, starting, waiting and merging
        /// follow RunRequests. After merging, every parked completion source is completed from the
        /// optimiser's caches. Sources already completed by a batch-aware executor are skipped.
        /// </summary>
        public void RunRequestsAsync()
        {
            // Drain the async lookup queues of every optimiser.
            var asyncQueries = new List<(IQueryOptimiser Optimiser, IReadOnlyList<LookupQuery> Queries)>();
            int totalQueries = 0;
            foreach (var optimiser in this.Optimisers)
            {
                if (optimiser is null) continue;
                var queries = optimiser.DrainAsyncQueries();
                if (queries.Count == 0) continue;
                asyncQueries.Add((optimiser, queries));
                totalQueries += queries.Count;
            }

            if (totalQueries == 0) return;

            var asyncTasks = new Dictionary<string, TaskAndResults>();
            var asyncCtx = ServiceProvider.Current.GetInstance<TaskThreadContext>();
            asyncCtx.GatherContext();

            foreach (var (optimiser, queries) in asyncQueries)
            {
                foreach (var q in queries)
                {
                    this.CreateQueryTask(optimiser, q, asyncTasks, asyncCtx, "lookup",
                        (executor, query, conn, dynamicMems, tr) =>
                        {
                            // A batch-aware executor gets a callback for each inner batch. Its
                            // waiters are completed from the group's own dictionaries as soon as
                            // that batch is done, before the group is merged.
                            if (executor is IAsyncBatchAwareQueryExecutor batchAware)
                            {
                                // Completes the waiting lookups of each inner batch as soon as it is done.
                                batchAware.ExecuteAsync(
                                    conn, query, dynamicMems,
                                    tr.NumericResults, tr.TextResults,
                                    (startIndex, batchSize) =>
                                        CompleteAsyncRequestsForBatch(
                                            query, tr.NumericResults, tr.TextResults,
                                            startIndex, batchSize));
                                return;
                            }

                            // For other executors, results only reach the waiters after
                            // MergeResults, in the final loop.
                            executor.Execute(conn, query, dynamicMems,
                                tr.NumericResults, tr.TextResults);
                        });
                }
            }

            // Must run before any task starts, because DoIt reads impersonateIdentity when it
            // runs.
            InitImpersonateIdentity();

            // Async batches contain only lookup queries, so the event always reports no comment
            // queries here.
            OnBeforeRequests(new RequestTypesEventArg(false));
            _logger?.Information("[XT-272] Async batch start: {QueryCount} queries across {OptimiserCount} optimisers", totalQueries, asyncQueries.Count);
            using (_logger?.InformationTimer("[XT-272] Async batch"))
            {
                // Only each group's first task is started. The rest of its chain follows as
                // continuations.
                foreach (var tr in asyncTasks.Values)
                {
                    tr.InitialTask.Start();
                }

                var tasksToWait = asyncTasks.Values
                    .Select(tr => tr.ContinuationTask)
                    .ToArray();

                Task.WaitAll(tasksToWait);
            }

            // Merge values back to optimisers and complete the waiting lookups
            // with their resolved payloads.
            foreach (var tr in asyncTasks.Values)
            {
                tr.MergeResults();
            }

            // Runs after every group is merged, so each waiter reads from the optimiser's caches.
            // A query that failed completes its waiters with the error payload instead.
            foreach (var (optimiser, queries) in asyncQueries)
            {
                foreach (var query in queries)
                {
                    CompleteAsyncRequests(optimiser, query);
                }
            }
        }

        /// <summary>
        /// Complete each completion source parked on the query with the resolved value
        /// from the optimiser's result dictionaries.
        /// </summary>
        private static void CompleteAsyncRequests(IQueryOptimiser optimiser, LookupQuery query)
        {
            var tcs = query.CompletionSources;
            if (tcs is null || tcs.Count == 0) return;

            CompleteAsyncRequestsForBatch(query, optimiser.NumericResults, optimiser.TextResults, 0, tcs.Count);
        }

        /// <summary>
        /// Complete the CompletionSources for the slice
        /// <c>[startIndex, startIndex + count)</c>. Skips any completion
        /// source that has already been completed.
        /// </summary>
        private static void CompleteAsyncRequestsForBatch(
            LookupQuery query,
            IDictionary<string, double?> numericResults,
            IDictionary<string, string> textResults,
            int startIndex,
            int count)
        {
            // Nothing to do when no waiter is parked on the query.
            var tcs = query.CompletionSources;
            if (tcs is null || tcs.Count == 0) return;

            // One failure covers the whole query. Each waiter in the slice gets Error with the
            // query's message, or "#query!" when the query has no message.
            bool queryHasException = query.HasException;
            string errorStr = queryHasException
                ? (query.FunctionErrorMessage ?? "#query!")
                : null;

            // Clips the slice to the number of sources. For example, start 90 and count 20 over
            // 100 sources completes indices 90 to 99.
            int end = Math.Min(startIndex + count, tcs.Count);
            for (int i = startIndex; i < end; i++)
            {
                var source = tcs[i];
                if (source is null) continue;
                // Skip if this source was already completed by an earlier batch.
                if (source.Task.Status == TaskStatus.RanToCompletion) continue;

                LookupResultPayload payload;
                if (queryHasException)
                {
                    payload = new LookupResultPayload(
                        LookupReturnTypes.Error, null, errorStr);
                }
                else
                {
                    // Completion source i belongs to CellRefs[i], so the two lists must stay
                    // aligned. A number is preferred over a text for the same cell.
                    var cellRef = query.CellRefs[i];
                    if (numericResults.TryGetValue(cellRef, out var dv))
                        payload = new LookupResultPayload(
                            LookupReturnTypes.Number, dv, null);
                    else if (textResults.TryGetValue(cellRef, out var tv))
                        payload = new LookupResultPayload(
                            LookupReturnTypes.Text, null, tv);
                    // No result for this cellRef: report it as available with no value.
                    else
                        payload = new LookupResultPayload(
                            LookupReturnTypes.Number, null, null);
                }

                // TrySetResult does not throw when another path has already completed the source.
                source.TrySetResult(payload);
            }
        }

        /// <summary>
        /// Wraps every queued query of every optimiser in a task. Each kind of query calls the
        /// executor overload that fills its own result dictionaries. All kinds for the same
        /// optimiser and connection share one group and run in sequence, while separate groups run
        /// in parallel. The method blocks until all groups finish, then merges results into the
        /// optimisers.
        /// </summary>
        private void RunRequests()
        {
            var allTasks = new Dictionary<string, TaskAndResults>();
            var requestTypes = new RequestTypesEventArg(false);
            var taskThreadContext = ServiceProvider.Current.GetInstance<TaskThreadContext>();
            taskThreadContext.GatherContext();

            foreach (var optimiser in this.Optimisers)
            {
                foreach (var q in optimiser.Queries)
                {
                        this.CreateQueryTask(optimiser, q, allTasks, taskThreadContext, "lookup", 
                            (executor, query, conn, dynamicMems, tr) 
                            => { executor.Execute(
                                conn, 
                                query, 
                                dynamicMems,
                                tr.NumericResults, 
                                tr.TextResults); });
                }

                // Read/write lookups also fill the group's leaf results.
                foreach (var q in optimiser.QueriesRW)
                {
                        this.CreateQueryTask(optimiser, q, allTasks, taskThreadContext, "lookup_rw", 
                             (executor, query, conn, dynamicMems, tr) 
                             => { executor.Execute(
                                conn, 
                                query, 
                                dynamicMems,
                                tr.NumericResults, 
                                tr.TextResults,
                                tr.LeafResults); });
                }

                // Both series kinds write only into SeriesResults.
                foreach (var q in optimiser.TimeDataSeriesQueries)
                {
                        this.CreateQueryTask(optimiser, q, allTasks, taskThreadContext, "time_data_series", 
                            (executor, query, conn, dynamicMems, tr) 
                            => { executor.Execute(
                                conn,
                                query,
                                dynamicMems,
                                tr.SeriesResults); });
                }

                foreach (var q in optimiser.MdxDataSeriesQueries)
                {
                        this.CreateQueryTask(optimiser, q, allTasks, taskThreadContext, "mdx_data_series", 
                            (executor, query, conn, dynamicMems, tr) 
                            => { executor.Execute(
                                conn,
                                query,
                                dynamicMems,
                                tr.SeriesResults); });
                }

                // Tabular queries use the executor overload that takes no dynamic members.
                foreach (var q in optimiser.TableQueries)
                {
                        this.CreateQueryTask(optimiser, q, allTasks, taskThreadContext, "lookup_tabular", 
                            (executor, query, conn, dynamicMems, tr) 
                            => { executor.Execute(
                                conn, 
                                query, 
                                tr.NumericResults, 
                                tr.TextResults); });
                }

                // Any cube comment query switches the event data to report comment queries before
                // the batch starts.
                foreach ( var q in optimiser.CubeCommentQueries )
                {
                    requestTypes = new RequestTypesEventArg(true);
                    this.CreateQueryTask(optimiser, q, allTasks, taskThreadContext, "cube_comment", 
                        (executor, query, conn, dynamicMems, tr)
                        => { executor.Execute(conn, query, tr.CommentResults); });
                }

            }
            
            // Captures the identity before any task starts, as in RunRequestsAsync.
            InitImpersonateIdentity();

            OnBeforeRequests(requestTypes);

            _logger.Information("Run requests start all by {user}", WindowsIdentity.GetCurrent().Name);
           
            using (_logger.InformationTimer("Run requests"))
            {
                
                foreach (var tr in allTasks.Values)
                {
                    tr.InitialTask.Start();
                }

                // Waits on each group's last continuation, which covers every query in the group.
                var tasksToWait = allTasks.Select(tr => tr.Value.ContinuationTask).ToArray();
                
                _logger.Information("Run requests waiting for {taskCount} tasks", tasksToWait.Length);

                Task.WaitAll(tasksToWait);
            }

            // Merge values back to optimisers
            foreach (var tr in allTasks.Values)
            {
                tr.MergeResults();
            }
        }
        
        /// <summary>
        /// Raised on the calling thread after all tasks are built and before any of them starts.
        /// </summary>
        public event EventHandler<RequestTypesEventArg> BeforeRequests;

        private void OnBeforeRequests(RequestTypesEventArg e)
        {
            BeforeRequests?.Invoke(this, e);
        }

        private void InitImpersonateIdentity()
        {
            if (!impersonateInited)
            {
                impersonateIdentity = WindowsIdentity.GetCurrent();
                impersonateInited = true;
            }
        }

        /// <summary>
        /// Static, so request numbers are shared by every engine. Interlocked.Increment keeps them
        /// unique across the worker threads that log them.
        /// </summary>
        private static int requestid = 0;

        /// <summary>
        /// The connection, executor, dynamic members and key are all resolved on the calling thread
        /// when the task is created, not when it runs. A missing executor therefore throws here,
        /// before any task starts. The query's work is appended to its group's chain; no task is
        /// started here.
        /// </summary>
        private void CreateQueryTask<T>(
            IQueryOptimiser optimiser, 
            T q,
            Dictionary<string, TaskAndResults> tasks,
            TaskThreadContext ctx,
            string queryType,
            Action<IQueryExecutor, T, Connection, DynamicallyGeneratedMembers, TaskAndResults> execute) 
            where T: FormulaQueryBase
        {
            TaskAndResults tr;
            string key;
            Connection conn;
            IQueryExecutor executor;
            DynamicallyGeneratedMembers dynamicMems;

            // Group by connection
            conn = GetConnectionForQuery(q);

            executor = GetExecutor(conn);

            dynamicMems = GetDynamicMembers(optimiser, conn);
            
            key = GetConnectionTaskKey(optimiser, conn);

            // The first query seen for a key owns the TaskAndResults, and all later queries with
            // that key write into the same result dictionaries. MergeResults checks every one of
            // those queries for an exception.
            if (!tasks.TryGetValue(key, out tr))
            {
                tr = new TaskAndResults(optimiser, q);
                tasks.Add(key, tr);
            }
            else
            {
                tr.Queries.Add(q);
            }

            // Runs on a worker thread. It restores the gathered thread context and impersonates
            // the captured identity when one exists; using a null disposable is allowed. It then
            // logs start and end around the execute delegate, with a metric scope that records the
            // query type and its cell count.
            void DoIt()
            {
                using (TaskThreadContext.Update(ctx))
                {
                    using (this.impersonateIdentity?.Impersonate())
                    {
                        var requestId = Interlocked.Increment(ref requestid);
                        _logger.Debug("QueryTask Start {id} {key}", requestId, key);
                        // Only TwoPassQuery exposes CellRefs, so other query types report a count
                        // of 0 to the metric.
                        int queryCount = (q as TwoPassQuery)?.CellRefs.Count ?? 0;
                        using (WebReportMetrics.FormulaQuery(_logger, queryType, queryCount))
                        {
                            execute(executor, q, conn, dynamicMems, tr);
                        }
                        _logger.Debug("QueryTask End {id} {key}", requestId, key);
                    }
                }
            }

            // Chain them together:
            if (tr.InitialTask == null)
            {
                // The first query of a group creates the unstarted initial task, which is also the
                // current end of the chain.
                tr.InitialTask = new Task(DoIt);
                
                tr.ContinuationTask = tr.InitialTask;
            }
            else
            {
                // A later query continues the chain. ContinueWith runs after the previous task
                // completes in any state, so one faulted query does not stop the rest of the
                // group.
                tr.ContinuationTask = tr.ContinuationTask.ContinueWith(d => DoIt());
            }
        }

        /// <summary>
        /// Forwarded to every optimiser once the second pass is over.
        /// </summary>
        public void SecondPassComplete()
        {
            Optimisers.ForEach(opt => opt.SecondPassComplete());
        }

        /// <summary>
        /// Sets FirstPass back to true, so the next lookups are queued again, then resets every
        /// optimiser.
        /// </summary>
        public void Reset()
        {
            this.FirstPass = true;
            Optimisers.ForEach(opt => opt.Reset());
        }
        #endregion

        #region ICalcFunctionsOptimiser Members

        /// <summary>
        /// Throws with the registration hint when no calc functions optimiser is registered. Every
        /// Calc method below goes through here.
        /// </summary>
        private ICalcFunctionsOptimiser CalcFunctions
            => _calcFunctions ?? throw new InvalidOperationException(
                $"No calc functions optimiser is registered. {RegistrationHint}");

        /// <summary>
        /// This and the following Calc methods forward their arguments unchanged to the calc
        /// functions optimiser. They have no pass handling and no per-connection routing.
        /// </summary>
        public string Calc7DayAvg(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.Calc7DayAvg(timeHierarchy, measure, sheet, col, row);
        }

        public string CalcAvgMtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcAvgMtd(timeHierarchy, measure, sheet, col, row);
        }

        public string CalcAvgPeriodsToDate(string timeHierarchy, string timeLevel, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcAvgPeriodsToDate(timeHierarchy, timeLevel, measure, sheet, col, row);
        }

        public string CalcAvgYtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcAvgYtd(timeHierarchy, measure, sheet, col, row);
        }

        public string CalcBasketAnalysis(string hierarchy, string level, string member, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcBasketAnalysis(hierarchy, level, member, sheet, col, row);
        }

        public string CalcMax(string hierarchy, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcMax(hierarchy, measure, sheet, col, row);
        }

        public string CalcMaxAtLevel(string hierarchy, string level, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcMaxAtLevel(hierarchy, level, measure, sheet, col, row);
        }

        public string CalcMin(string hierarchy, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcMin(hierarchy, measure, sheet, col, row);
        }

        public string CalcMinAtLevel(string hierarchy, string level, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcMinAtLevel(hierarchy, level, measure, sheet, col, row);
        }

        public string CalcRange(string hierarchy, string measure, string operation, string parameter, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcRange(hierarchy, measure, operation, parameter, sheet, col, row);
        }

        public string CalcRangeAtLevel(string hierarchy, string level, string measure, string operation, string parameter, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcRangeAtLevel(hierarchy, level, measure, operation, parameter, sheet, col, row);
        }

        public string CalcSumMtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcSumMtd(timeHierarchy, measure, sheet, col, row);
        }

        public string CalcSumPeriodsToDate(string timeHierarchy, string timeLevel, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcSumPeriodsToDate(timeHierarchy, timeLevel, measure, sheet, col, row);
        }

        public string CalcSumYtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            return this.CalcFunctions.CalcSumYtd(timeHierarchy, measure, sheet, col, row);
        }
        #endregion

        #region Tabular Lookup

        /// <summary>
        /// Queued with AddTabularLookup during the first pass and run in the tabular group without
        /// dynamic members. The second pass reads with the column and value arrays as the key.
        /// </summary>
        public LookupReturnTypes TabularLookup(
            FormulaCell caller,
            int ConnectionID, 
            string Measure, 
            string[] Columns, 
            object[] Values,
            out double? Value, 
            out string Text)
        {
            var optimiser = GetOptimiser(ConnectionID);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddTabularLookup(caller, ConnectionID, Measure, Columns, Values);
                Value = null;
                Text = null;
                return LookupReturnTypes.Working;
            }
            return optimiser.TryGetValue(caller, ConnectionID, Measure, Columns, Values, out Value, out Text);
        }
        #endregion

        #region FlexReporting
        /// <summary>
        /// Registers or updates a flex path while holding the FlexPaths sync root. A caller
        /// location of (-1, -1) means there is no caller cell. An existing path is found by caller
        /// cell first, then by name; otherwise a new one is added. Name, target and source are then
        /// overwritten, so registering again from the same cell under a new name renames the path.
        /// Returns the name.
        /// </summary>
        public string RegisterFlexReportPath(Point callerlocation,string worksheetname, string name, string strTarget)
        {
            lock (((System.Collections.ICollection)this.Workbook.FlexPaths).SyncRoot)
            {
                var sheet = this.Workbook.Worksheets[worksheetname];

                Range target = null;
                var callerCell = (callerlocation.X == -1 && callerlocation.Y == -1)
                    ? null
                    : sheet.Cells[callerlocation];
                // An empty or null target text leaves the path's Target null.
                if (!string.IsNullOrEmpty(strTarget))
                {
                    target = sheet.Cells[strTarget];
                }



                FlexPath path;
                if (callerCell != null && sheet.Workbook.FlexPaths.Contains(callerCell))
                {
                    path = this.Workbook.FlexPaths[callerCell];
                }
                else if (sheet.Workbook.FlexPaths.Contains(name))
                {
                    path = this.Workbook.FlexPaths[name];
                }
                else
                {
                    path = new FlexPath();
                    path.FormulaSource = callerCell;
                    this.Workbook.FlexPaths.Add(path);
                }

                path.Name = name;
                path.Target = target;
                path.FormulaSource = callerCell;

                return name;
            }
        }

        /// <summary>
        /// Adds or updates a set under the named path, holding the same lock. The nested call to
        /// RegisterFlexReportPath takes that lock again on the same thread, which Monitor allows. A
        /// set is found by caller cell, then by name, before a new one is created. Its MDX, name
        /// and auto-expand flag are always overwritten. Returns the path and MDX joined by " =&gt;
        /// ".
        /// </summary>
        public string RegisterFlexReportSet(Point callerLocation, string worksheetname, string path, string name, string source, bool autoexpand)
        {
            lock (((System.Collections.ICollection)this.Workbook.FlexPaths).SyncRoot)
            {
                var sheet = this.Workbook.Worksheets[worksheetname];

                // A missing path is created first, without a caller cell or target, so the set
                // always has a parent.
                if (!this.Workbook.FlexPaths.Contains(path))
                {
                    this.RegisterFlexReportPath(new Point(-1, -1), worksheetname, path, null);
                }

                var reportPath = this.Workbook.FlexPaths[path];
                var callerCell = sheet.Cells[callerLocation];

                FlexSet set;
                if (reportPath.FlexSets.Contains(callerCell))
                {
                    set = reportPath.FlexSets[callerCell];
                }
                else if (reportPath.FlexSets.Contains(name))
                {
                    set = reportPath.FlexSets[name];
                }
                else
                {
                    set = new FlexSet();
                    set.FormulaSource = callerCell;
                    reportPath.FlexSets.Add(set);
                }

                set.MDX = new StringVariable(source);
                set.Name = name;
                set.AutoExpand = autoexpand;

                return path + " => " + set.MDX?.ToString();
            }
        }

        #endregion

        #region Grid Comments

        /// <summary>
        /// pos is 1-based: pos 1 returns LastGridComments[0]. A missing or unexecuted grid, or a
        /// pos outside 1 to Count, gives an empty string. The address sheet defaults to the given
        /// worksheet.
        /// </summary>
        public string GetGridComment(string strGridAddress, string worksheetname, int pos)
        {
            SpreadsheetCommon.ParseCellAddress(strGridAddress,
                out var sheetName, out var col, out var row);
            if (string.IsNullOrEmpty(sheetName))
            {
                sheetName = worksheetname;
            }

            var ws = this.Workbook.Worksheets[sheetName];
            var pt = new Point(col, row);

            if (ws.TryGetGrid(pt, out var g) && g.HasBeenExecuted && pos > 0 &&
                pos <= g.LastGridComments.Count)
            {
                return g.LastGridComments[pos - 1];
            }

            return "";
        }

        #endregion
        
        #region Cube Coments

        /// <summary>
        /// isLastComment is only passed when the request is queued. The second-pass read through
        /// TryGetCubeComment does not receive it.
        /// </summary>
        public LookupReturnTypes CubeCommentLookup(
            FormulaCell caller,
            bool isLastComment,
            int ConnectionID, 
            string[] Hierarchies, 
            string[] Members, 
            out CubeComment Comment)
        {
            var optimiser = GetOptimiser(ConnectionID);
            if (optimiser.IsTwoPass && this.FirstPass)
            {
                optimiser.AddCubeCommentLookup(caller, isLastComment, ConnectionID, Hierarchies, Members);
                Comment = null;
                return LookupReturnTypes.Working;
            }

            return optimiser.TryGetCubeComment(caller, ConnectionID, Hierarchies, Members, out Comment);
        }
        #endregion
        
        /// <summary>
        /// The info name is matched case-insensitively. For server, database and cube, captions
        /// chooses between the descriptive text and the raw connection value. Any other name,
        /// including null, is returned unchanged.
        /// </summary>
        public string GetConnectionInfo(int connection, string info, bool captions = false)
        {
            var conn = this.Workbook.Connections[connection];
            switch (info?.ToLower())
            {
                case "server":
                    if (!captions)
                    {
                        return conn.Server.Value;
                    }
                    return ObjectDescriptionHelper.GetServerDescription(conn);
                case "database":
                    if (captions)
                    {
                        return ObjectDescriptionHelper.GetDatabaseDescription(conn);
                    }
                    return conn.Database.Value;
                case "cube":
                    if (captions)
                    {
                        return ObjectDescriptionHelper.GetCubeDescription(conn);
                    }

                    return conn.Cube.Value;
                default:
                    return info;
            }
            
        }

        /// <summary>
        /// Goes to the data engine rather than an optimiser. languageOveride is optional and passed
        /// through as given.
        /// </summary>
        public string XL3Translate(Connection connection, string strDictionary, string strTerm, string languageOveride = null)
        {
            return DataEngine.GetTranslation(connection, strDictionary, strTerm, languageOveride);
        }
    }
    #endregion
}
