/*
 * Declares the contract between spreadsheet formula cells and a query layer for cube and tabular
 * connections, along with the status enums and event delegate types that go with it. Most methods
 * take the calling FormulaCell, a connection given by integer ID, Connection object or name, and
 * arrays of hierarchies and members. They hand values back through out parameters, together with a
 * LookupReturnTypes status, a RankingReturnTypes status or a bool. Results are also exposed as
 * string-keyed dictionaries for numbers, text, leaf flags, series and cube comments. Query
 * execution is surfaced through events whose delegates receive the optimiser itself as sender.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Implementers also take on the IXmlSerializable members GetSchema, ReadXml and WriteXml, so
    /// XmlSerializer can write and read an optimiser through its own code rather than by reflecting
    /// over its properties.
    /// </summary>
    public interface IQueryOptimiser : ISerialisableObject, IXmlSerializable
    {
        #region Public Properties
        /// <summary>
        /// Only a getter is declared, so callers can read two-pass mode through this interface but
        /// cannot switch it.
        /// </summary>
        bool IsTwoPass
        {
            get;
        }

        /// <summary>
        /// Unlike IsTwoPass, this flag has a setter, so any holder of the interface can change it
        /// at any time.
        /// </summary>
        bool Serialise
        {
            get;
            set;
        }

        bool AutoPopulateNamedRanges
        {
            get;
            set;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// These lifecycle hooks take no arguments and return nothing, so whatever they act on has
        /// to be state held inside the implementing object.
        /// </summary>
        void BeforeSpreadsheetAccess();

        void BeforeCalculate();

        void FirstPassComplete();

        void SecondPassComplete();

        void Reset();

        #endregion

        #region Public Data

        /// <summary>
        /// The query sequences are exposed as IEnumerable, so callers can iterate them but cannot
        /// index into them or change them through this type.
        /// </summary>
        IEnumerable<LookupQuery> Queries
        {
            get;
        }

        IEnumerable<LookupRWQuery> QueriesRW
        {
            get;
        }

        IEnumerable<TimeDataSeriesQuery> TimeDataSeriesQueries
        {
            get;
        }

        IEnumerable<MdxDataSeriesQuery> MdxDataSeriesQueries
        {
            get;
        }

        /// <summary>
        /// The result dictionaries are concrete mutable Dictionary types, so any holder can add or
        /// remove entries. A double? value lets a key be present and map to null, which is
        /// different from the key being absent.
        /// </summary>
        Dictionary<string, double?> NumericResults
        {
            get;
        }

        Dictionary<string, string> TextResults
        {
            get;
        }

        Dictionary<string, bool> LeafResults
        {
            get;
        }

        /// <summary>
        /// Each entry maps to an array of nullable doubles, so single points can be null while the
        /// series entry itself exists.
        /// </summary>
        Dictionary<string, double?[]> SeriesResults
        {
            get;
        }

        Dictionary<string, CubeComment> CommentResults
        {
            get;
        }

        string[] GetHierarchyUniqueNames(Connection conn, string[] hiers);

        /// <summary>
        /// This overload returns lists keyed by string, while the next one returns a single list
        /// for one named hierarchy.
        /// </summary>
        IDictionary<string,List<TalmeVio.SpreadsheetFunctions.WithMember>> GetWithMembers(Connection conn);

        List<TalmeVio.SpreadsheetFunctions.WithMember> GetWithMembers(Connection conn, string Hierarchy);

        IDictionary<string, CalcMemberFunctionBase> CalculatedMembers
        {
            get;
        }
        #endregion

        /// <summary>
        /// The AddLookup overloads identify the connection three ways: by name, by Connection
        /// object or by integer ID. Hierarchies and members are separate array parameters, so the
        /// types do not force them to be the same length.
        /// </summary>
        void AddLookup(FormulaCell caller, string FunctionName, string ConnectionName, string[] Members);

        void AddLookup(Connection Connection, string[] Hierarchies, string[] Members, FormulaCell caller);


        void AddLookup(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members);

        /// <summary>
        /// Returns the TaskCompletionSource itself rather than its Task, so the receiver can both
        /// await the Task property and set its result, exception or cancellation.
        /// </summary>
        TaskCompletionSource<LookupResultPayload> AddLookupAsync(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members);
        /// <summary>
        /// Returns a read-only list, so callers can enumerate and index the queries but cannot add
        /// or remove them through this type.
        /// </summary>
        IReadOnlyList<LookupQuery> DrainAsyncQueries();

        void AddLookupRW(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members);

        void AddMdxDataSeries(FormulaCell caller, int ConnectionID, string Set, string Measure, string[] Hierarchies, string[] Members);

        void AddTimeDataSeries(FormulaCell caller, int ConnectionID, string Hierarchy, string StartMember, int Count, string Measure, string[] Hierarchies, string[] Members);

        // Main lookup function
        LookupReturnTypes Lookup(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, out double? Value, out string Text);

        // Hierarchy Member Properties Func
        string GetHierProp(int ConnectionID, string UniqueName, string Prop);

        /// <summary>
        /// Failure is reported through the Error out string alongside the bool, and Value is
        /// nullable, so it can come back as null.
        /// </summary>
        bool GetMdxLookup(int ConnectionID, string Mdx, int Column, int Row, out double? Value, out string Text, out string Error);

        bool GetMdxMemberLookup(int ConnectionID, string Mdx, int Axis, int Dimension, int Position, int Format, FormulaCell caller, out string Caption, out string Error);

        bool GetMdxSetLookup(FormulaCell caller, int ConnectionID, string Set, int Position, int Format, string[] Hierarchies, string[] Members, out string Caption, out string Error);

        /// <summary>
        /// Returns a two-dimensional object array, so each element may hold a different type or
        /// null, and callers need to test each one before use.
        /// </summary>
        object[,] GetMdxArrayLookup(int ConnectionID, string Mdx, int MemberHandling);

        object[,] GetSqlArrayLookup(int ConnectionID, string Sql, int HeaderHandling);

        string GetDefaultMember(int ConnectionID, string Hierarchy, string defaultMemberType);

        string GetGlobalVariable(int ConnectionID, string Variable);

        // Return a member that has been written back to an XLC Function.
        string GetMember(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName, int Format, int AggregateFunction, out bool IsLeaf);

        string GetMember(string ConnectionName, string Member, string Caption, FormulaCell caller);

        string GetMember(FormulaCell caller, int connection, string hierarchy, string[] members, out bool isLeaf);

        string GetSet(FormulaCell caller, int connection, string hierarchy, string name, string[] members);

        /// <summary>
        /// The two navigation overloads resolve from different inputs. This one takes a
        /// FormulaCell, an integer connection and separate hierarchy and member arrays; the other
        /// takes a Connection and a single tuple array. In both, offset is nullable, so it can be
        /// left unset.
        /// </summary>
        MemberInfo GetMemberNavigate(FormulaCell caller, int connection, string hierarchy, string item, string navigateType, int? offset, string[] hierarchies, string[] members);

        MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple);

        string GetMemberChild(int ConnectionID, int Position, string Hierarchy, string MemberUniqueName, int Format, FormulaCell caller);

        string GetMemberLevel(int ConnectionID, int Position, string Hierarchy, string LevelUniqueName, int Format, FormulaCell caller);

        string GetMemberProp(FormulaCell caller, string FunctionName, string ConnectionName, string Member, string Prop);

        string GetMemberProp(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName, string Prop);

        string GetMemberFromLookup(FormulaCell caller, int ConnectionID, string resultHier, string[] Hierarchies, string[] Members);

        string GetMemberSet(int ConnectionID, string level);

        string GetMemberSet(int ConnectionID, string member, string descLevel);

        string GetMemberSet(int ConnectionID, string hierarchy, MemberSelectionCollection selections);

        string AliasMember(FormulaCell caller, int ConnectionID, string Hierarchy, string Member, string Alias);

        IList<string> GetMembers(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName);

        string CaptionToUniqueName(Connection Conn, string Hierarchy, string Member);

        string CaptionToUniqueName(FormulaCell caller, int ConnectionID, string Hierarchy, string Member);

        IList<string> CaptionsToUniqueNames(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members);

        string GetRankedMember(FormulaCell caller, string FunctionName, string ConnectionName, string SetCaption, int Index, string MemberCaption);

        string GetSet(FormulaCell caller, string FunctionName, string ConnectionName, string SetExpression, string Caption, int SortOrder, string SortBy);

        int GetSetCount(FormulaCell caller, string FunctionName, string SetCaption);

        /// <summary>
        /// The TryGet methods follow the .NET Try shape: the return value reports the outcome and
        /// the data arrives through out parameters.
        /// </summary>
        bool TryGetIsLeaf(FormulaCell caller, out bool IsLeaf);

        bool TryGetMdxDataSeries(FormulaCell caller, int ConnectionID, string Set, string Measure, string[] Hierarchies, string[] Members, out double?[] Values, out string Error);

        /// <summary>
        /// Returning RankingReturnTypes instead of bool lets a ranked set with too few members
        /// (NotEnoughMembers) be told apart from an Error.
        /// </summary>
        RankingReturnTypes TryGetRankMember(FormulaCell caller, int ConnectionID, int RankIndex, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies, string[] Members, out string Caption, out string Error);

        RankingReturnTypes TryGetRankValue(FormulaCell caller, int ConnectionID, int RankIndex, int RankingType, int RankCount, string Measure, string RankHierarchy, string RankMembers, string[] Hierarchies, string[] Members, out double? Value, out string Error);

        bool TryGetTimeDataSeries(FormulaCell caller, int ConnectionID, string Hierarchy, string StartMember, int Count, string Measure, string[] Hierarchies, string[] Members, out double?[] Values, out string Error);

        /// <summary>
        /// Takes only the caller, with no connection or member arguments, so the cell itself is the
        /// only key available to say which lookup is meant.
        /// </summary>
        LookupReturnTypes TryGetValue(FormulaCell caller, out double? Value, out string Text);

        LookupReturnTypes TryGetValue(FormulaCell caller, string functionName, string ConnectionName, string[] Members, out double? Value, out string Text);

        LookupReturnTypes TryGetValue(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, out double? Value, out string Text);

        DateTime GetLastCubeUpdate(int connectionId);

        string GetKpiMember(string ConnectionName, string Kpi, int KpiPart, string Caption, FormulaCell caller);

        string GetKpiProp(int ConnectionID, string Kpi, string Prop);

        void AddKpiLookup(FormulaCell caller, int ConnectionID, string KpiName, string KpiPart, string[] Hierarchies, string[] Members);

        LookupReturnTypes TryGetKpiValue(FormulaCell caller, int ConnectionID, string KpiName, string KpiPart, string[] Hierarchies, string[] Members, out double? Value, out string Text);

        void StoreMemberLookup(FormulaCell caller, Connection conn, string hierUN, string memUn, string caption);

        /// <summary>
        /// This event uses the standard EventHandler shape with an object sender. The events below
        /// use the delegates declared at the end of the file, which pass an IQueryOptimiser sender.
        /// </summary>
        event EventHandler<EventArgs<Exception>> FormulaException;

        event LookupQueryExecutionRequiredEvent LookupQueryExecutionRequired;

        event SetQueryExecutionRequiredEvent SetQueryExecutionRequired;

        event RankingQueryExecutionRequiredEvent RankingQueryExecutionRequired;

        event MdxSetQueryExecutionRequiredEvent MdxSetQueryExecutionRequired;

        event MdxQueryExecutionRequiredEvent MdxQueryExecutionRequired;

        /// <summary>
        /// Tabular lookups pair column names with an object array of filter values instead of
        /// hierarchy and member strings, so each value keeps its own type.
        /// </summary>
        void AddTabularLookup(FormulaCell caller, int ConnectionID, string Measure, string[] Columns, object[] Values);

        LookupReturnTypes TryGetValue(FormulaCell caller, int ConnectionID, string Measure, string[] Columns, object[] Values, out double? Value, out string Text);

        event LookupTabularQueryExecutionRequiredEvent LookupTabularQueryExecutionRequired;

        event DaxQueryExecutionRequiredEvent DaxQueryExecutionRequired;

        IEnumerable<LookupTabularQuery> TableQueries
        {
            get;
        }


        bool TryGetWithMember(Connection conn, string Member, out string[] Members);

        bool TryGetWithSet(Connection conn, string Hierarchy, string SetName, out string Mdx);

        /// <summary>
        /// hierUn defaults to null and follows an out parameter, which C# allows, so callers may
        /// omit it. The Point is a System.Drawing integer coordinate pair.
        /// </summary>
        bool TryGetFormulaMember(string sheetName, Point pt, object cellValue, out string member, string hierUn = null);

        IEnumerable<string> GetUsedHierarchies(Connection Conn);

        IEnumerable<string> GetUsedMembers(Connection Conn);

        /// <summary>
        /// isLastComment is a plain bool given when the lookup is added. The matching
        /// TryGetCubeComment returns the comment through an out CubeComment.
        /// </summary>
        void AddCubeCommentLookup(FormulaCell caller, bool isLastComment, int ConnectionID, string[] Hierarchies, string[] Members);

        LookupReturnTypes TryGetCubeComment(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, out CubeComment Comment);

        IEnumerable<CubeCommentQuery> CubeCommentQueries
        {
            get;
        }

        List<string> GetHierarchiesForRole(int connectionID, string role);
    }

    /// <summary>
    /// Working is 0, so a default or uninitialised LookupReturnTypes value reads as Working rather
    /// than Number or Error.
    /// </summary>
    public enum LookupReturnTypes
    {
        Working = 0,
        Number = 1,
        Text = 2,
        Error = 3,
        UniqueName = 4
    }

    /// <summary>
    /// MemberFound is 0, which makes it the default value of this enum.
    /// </summary>
    public enum RankingReturnTypes
    {
        MemberFound = 0,
        NotEnoughMembers = 1,
        Error = 2,
        /// <summary>
        /// String has no explicit value, so C# gives it the previous value plus one: Error is 2, so
        /// String is 3.
        /// </summary>
        String
    }

    /// <summary>
    /// Each delegate declared here types the sender as IQueryOptimiser, so handlers can call back
    /// into the optimiser without casting from object.
    /// </summary>
    public delegate void LookupQueryExecutionRequiredEvent(IQueryOptimiser sender, LookupQueryExecutionRequiredEventArgs e);

    public delegate void SetQueryExecutionRequiredEvent(IQueryOptimiser sender, SetQueryExecutionRequiredEventArgs e);

    public delegate void RankingQueryExecutionRequiredEvent(IQueryOptimiser sender, RankingQueryExecutionRequiredEventArgs e);

    public delegate void MdxSetQueryExecutionRequiredEvent(IQueryOptimiser sender, MdxSetQueryExecutionRequiredEventArgs e);

    public delegate void MdxQueryExecutionRequiredEvent(IQueryOptimiser sender, MdxQueryExecutionRequiredEventArgs e);

    public delegate void LookupTabularQueryExecutionRequiredEvent(IQueryOptimiser sender, LookupTabularQueryExecutionRequiredEventArgs e);
}
