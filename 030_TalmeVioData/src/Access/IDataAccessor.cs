using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Serilog;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using CalculatedMember = TalmeVio.Data.ReportDefinition.CalculatedMember;
using Member = TalmeVio.Data.ReportDefinition.Member;

namespace TalmeVio.Data.Access;

/// <summary>
/// Contract for reading metadata, running queries and writing values back against one kind of
/// connection. Every connection-taking member works on the connection it is given, so one accessor
/// can serve several connections of the same type.
/// </summary>
public interface IDataAccessor : IRawDataAccessor
{
    CultureInfo CurrentCulture { get; }

    /// <summary>
    /// Numeric language identifier that goes with CurrentCulture.
    /// </summary>
    int LangID { get; }

    IConnectionAliasCollection Aliases { get; }

    /// <summary>
    /// Must be called before the alias-dependent members are used. It supplies the per-user cache
    /// and the connection alias collection that Aliases later returns.
    /// </summary>
    void Initialise(IUserCache UserCache, IConnectionAliasCollection Aliases);

    /// <summary>
    /// Call this after a connection has been renamed, so that state held under the old name follows
    /// the connection.
    /// </summary>
    void UpdateRenamedConnection(Connection Conn);

    /// <summary>
    /// Call this after the sign-in settings on a connection change, so that later requests use the
    /// new credentials.
    /// </summary>
    void UpdateAuthenticationProperties(Connection conn);

    /// <summary>
    /// Checks that the connection can reach its server. How a failure is reported depends on the
    /// implementation.
    /// </summary>
    void TestConnectivity(Connection conn);

    /// <summary>
    /// Builds an empty report that can be populated using the <see cref="Report.Query"/> method of the returned <see cref="Report"/> object.
    /// </summary>
    /// <param name="Conn">The connection on which to load the Cube.</param>
    /// <returns></returns>
    Report BuildReport(Connection Conn);

    /// <summary>
    /// Build a Report while obtaining the required Cube from the Cube View
    /// that has the supplied name. If LinkToView = True, then the Report is
    /// tied to the Cube View so that modifications are stored therein.
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="View"></param>
    /// <param name="LinkToView"></param>
    /// <returns></returns>
    Report BuildReport(Connection Conn, string View, bool LinkToView);

    /// <summary>
    /// Checks the open connections and closes those that meet the implementation's close condition.
    /// CloseConnections below closes all of them unconditionally.
    /// </summary>
    void CheckAndCloseConnections();

    void CloseConnections();

    /// <summary>
    /// Closes the sessions held on the server side, as opposed to only the local connection
    /// objects.
    /// </summary>
    void CloseConnectionsOnServer();

    void CloseConnection( Connection Conn );

    /// <summary>
    /// Ends one server session, identified by its session id.
    /// </summary>
    void CloseSession(string SessionID);

    void ClearCache();

    /// <summary>
    /// Clears cached metadata for a single connection only; the overload with no parameters clears
    /// everything.
    /// </summary>
    void ClearCache(Connection Conn);

    /// <summary>
    /// Resets server-side state, such as session calculations registered through the Register*
    /// members.
    /// </summary>
    void ResetServerStates();

    /// <summary>
    /// Call this when the impersonated identity changes, so that cached or pooled state tied to the
    /// previous identity is not reused.
    /// </summary>
    void ImpersonationChanged();

    /// <summary>
    /// Settings object specific to the provider. Its shape depends on the implementation, so
    /// callers must cast it to the type they expect.
    /// </summary>
    object Settings
    {
        get;
        set;
    }

    /// <summary>
    /// Tells a member unique name apart from plain text, such as a caption. The Fix* members below
    /// normalise names into the form the provider expects.
    /// </summary>
    bool IsMemberUniqueName(string Text);
    string FixHierarchyName(string Hierarchy);
    string FixMemberName(string Member, string Dimension);
    string FixMemberName(string Member);
    string FixMemberNameForQuery(Connection Conn, string Member, string Dimension);
    string FixLevelName(string Level, string Dimension);
    string FixSetName(string SetName);
    string FixAttributeName(string Attribute, string Dimension);

    /// <summary>
    /// Derives a hierarchy unique name from a member or level unique name. It is only a guess and
    /// is not checked against the server.
    /// </summary>
    string GuessHierarchyUniqueName(string UniqueName);

    CustomInstruction CreateInstruction(string InstructionText);

    /// <summary>
    /// Requests cancellation of the query currently running. It is meant to be called from a thread
    /// other than the one executing the query.
    /// </summary>
    void Cancel();

    RowsetSchema GetColumns(Report Report);

    /// <summary>
    /// When MaxRows is null, no row limit is passed to the drillthrough.
    /// </summary>
    void ExecuteDrillthroughReader(Report Report, int? MaxRows, RowsetReaderHandler Handler);
    void ExecuteQueryReader(Report Report, RowsetReaderHandler Handler);

    /// <summary>
    /// Executes the given instruction with no results.
    /// </summary>
    void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, RowsetReaderHandler Handler);

    /// <summary>
    /// Executes the given instruction with no results and no result streaming.
    /// Used when the result will never be sensibly tabular.
    /// </summary>
    object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction);

    /// <summary>
    /// Returns true if the current cube used in the connection is available on the server.
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns></returns>
    bool CheckCubeIsAvailable(Connection Conn);

    /// <summary>
    /// Same as the rowset overload, but the results are delivered as a multidimensional cell set
    /// through QueryReaderHandler.
    /// </summary>
    void ExecuteQueryReader(Report Report, QueryReaderHandler Handler);

    /// <summary>
    /// Executes the given instruction with results.
    /// </summary>
    void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, QueryReaderHandler Handler);

    /// <summary>
    /// Returns, for each filter hierarchy in the report, the unique names of the members selected
    /// on it.
    /// </summary>
    List<(string hierarchy, List<string> members)> GetFilterHierarchiesAndMembers(Report Report);

    /// <summary>
    /// Returns the query text that would be executed, without running it. It is useful for logging
    /// and diagnostics.
    /// </summary>
    string GetCommandText(Report Report);
    string GetCommandText(Connection Conn, Axis Axis);
    string GetCommandText(Connection Conn, Dimension Hierarchy);
    string GetCommandText(Connection Conn, CustomInstruction Instr);
    string GetCommandText(Connection Conn, CalculatedMember Calculation);

    /// <summary>
    /// HasCellsetContext tells whether the writeback comes from a cell in a query result. The
    /// methods offered can differ depending on it.
    /// </summary>
    List<string> GetWritebackAllocationMethods(Connection Conn, bool HasCellsetContext);

    /// <summary>
    /// Writes the given tuples back in one call. The string returned holds the provider's result
    /// for the operation.
    /// </summary>
    string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instruction, WritebackOptions options);

    void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instruction);

    void ExecuteValueReader(Connection Conn, ValueTuple Tuple, QueryReaderHandler Handler);

    /// <summary>
    /// Asynchronous form of ExecuteWriteback. Callers observe completion through the returned
    /// IAsyncResult.
    /// </summary>
    IAsyncResult ExecuteWritebackAsync(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options);

    IAsyncResult ExecuteWritebackAsync(Connection Conn, IEnumerable<CustomInstruction> Instructions);

    /// <summary>
    /// Values maps property names to new values for the given member.
    /// </summary>
    void WritebackMemberProperties(Connection Conn, string Member, Dictionary<string, object> Values);

    /// <summary>
    /// Coordinate is read according to CoordinateType, for example as a cell, member or cube
    /// coordinate.
    /// </summary>
    List<Dictionary<string, string>> GetActions(Connection Conn, CoordinateTypes CoordinateType, string Coordinate);
    /// <summary>
    /// Retrieves the schemas that are viewable
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns>
    /// A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - CUBE_NAME
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetCatalogs(Connection Conn, string FolderPath = null);

    /// <summary>
    /// FolderPath limits the result to one folder. When it is null the folders are listed from the
    /// root.
    /// </summary>
    List<Folder> GetCatalogFolders(Connection Conn, string FolderPath = null);

    /// <summary>
    /// Retrieves catalog properties
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns></returns>
    Dictionary<string, string> GetCatalogProps(Connection Conn);

    Dictionary<string, string> GetCatalogCubeMetadataProps(Connection Conn);

    /// <summary>
    /// Retrieves a specific property for the current cube.
    /// </summary>
    /// <param name="Conn">The connection to retrieve the information from.</param>
    /// <param name="Prop">The name of the property to retrieve.</param>
    /// <returns>A string containing the current cube property</returns>
    string GetCubeProp(Connection Conn, string Prop);

    /// <summary>
    /// Retrieves properties for the current cube
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns></returns>
    Dictionary<string, string> GetCubeProps(Connection Conn);

    /// <summary>
    /// Retrieves the list of cubes hosted on the server
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns>
    /// A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - CUBE_NAME
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetCubes(Connection Conn);

    /// <summary>
    /// Retrieves returns a list of unbounded dimensions ( * ) that are visible
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - DIMENSION_UNIQUE_NAME
    ///   - DIMENSION_CAPTION
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetDimensions(Connection Conn);

    /// <summary>
    /// Returns a list of dimensions for a given measure group ( * ) that are not Measures
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="MeasureGroup">The measure group to return for</param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - DIMENSION_UNIQUE_NAME
    ///   - DIMENSION_CAPTION
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetDimensions(Connection Conn, string MeasureGroup);

    /// <summary>
    /// Returns the hierarchies of the dimension named by UniqueName.
    /// </summary>
    List<Dictionary<string, string>> GetDimHiers(Connection Conn, string UniqueName);

    /// <summary>
    /// Reads one property from the dictionary that GetDimProps returns.
    /// </summary>
    string GetDimProp(Connection Conn, string UniqueName, string Prop);

    Dictionary<string, string> GetDimProps(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves all hierarchies that are visible
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - HIERARCHY_NAME
    ///   - HIERARCHY_UNIQUE_NAME
    ///   - DIMENSION_UNIQUE_NAME
    ///   - CUBE_NAME
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetHierarchies(Connection Conn);

    /// <summary>
    /// Returns the levels of the hierarchy named by UniqueName.
    /// </summary>
    List<Dictionary<string, string>> GetHierLevels(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves all levels that are visible
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - LEVEL_NAME
    ///   - LEVEL_UNIQUE_NAME
    ///   - LEVEL_CAPTION
    ///   - DIMENSION_UNIQUE_NAME
    ///   - HIERARCHY_UNIQUE_NAME
    ///   - LEVEL_NUMBER
    ///   - CUBE_NAME
    ///   - LEVEL_ORIGIN
    ///   - LEVEL_TYPE
    ///   - Key1
    ///   - Name1
    ///   - Key2
    ///   - Name2
    ///   - CHILDREN_CARDINALITY
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetLevels(Connection Conn);

    string GetHierProp(Connection Conn, string UniqueName, string Prop);

    Dictionary<string, string> GetHierProps(Connection Conn, string UniqueName);

    /// <summary>
    /// Returns the alias entries defined for a hierarchy, which are used to resolve members by
    /// alias.
    /// </summary>
    List<Dictionary<string, string>> GetHierAliases(Connection Conn, string UniqueName);

    List<Dictionary<string, string>> GetVariables(Connection Conn);

    Dictionary<string, string> GetVariable(Connection Conn, string Name);

    /// <summary>
    /// Returns the default values of a variable; GetVariableCurrentValues returns the values
    /// currently in effect.
    /// </summary>
    List<VariableValue> GetVariableDefaultValues(Connection Conn, string Name);

    List<VariableValue> GetVariableCurrentValues(Connection Conn, string Name);

    HierOrigin GetHierOrigin(Connection Conn, string UniqueName);

    DimensionTypes GetHierType(Connection Conn, string UniqueName);

    DimensionTypes GetDimType(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves the members below the specified level
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - MEMBER_UNIQUE_NAME
    ///   - MEMBER_CAPTION
    ///   - MEMBER_NAME
    ///   - MEMBER_KEY
    ///   - MEMBER_TYPE
    ///   - PARENT_LEVEL
    ///   - PARENT_UNIQUE_NAME
    ///   - PARENT_COUNT
    ///   - CHILDREN_CARDINALITY
    ///   - LEVEL_NAME
    ///   - LEVEL_UNIQUE_NAME
    ///   - LEVEL_NUMBER
    ///   - HIERARCHY_UNIQUE_NAME
    ///   - DIMENSION_UNIQUE_NAME
    ///   - HIERARCHIZED_SOURCE (TUPLE ONLY)
    ///   - CELL_ORDINAL
    /// </returns>
    List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName);

    /// <summary>
    /// Paged form of GetLevelMembers: start is the offset of the first member and count is the page
    /// size.
    /// </summary>
    List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName, long start, long count);

    /// <summary>
    /// Identifies the level by its hierarchy and level number instead of by level unique name.
    /// </summary>
    List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string Hierarchy, int LevelNumber);

    string GetLevelProp(Connection Conn, string UniqueName, string Prop);

    string GetLevelProp(Connection Conn, string Hierarchy, int LevelNumber, string Prop);

    Dictionary<string, string> GetLevelProps(Connection Conn, string UniqueName);

    Dictionary<string, string> GetLevelProps(Connection Conn, string Hierarchy, int LevelNumber);

    /// <summary>
    /// Retrieves a list of visible measure groups, or fact table names.
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - MEASUREGROUP_NAME
    ///   - MEASUREGROUP_CAPTION
    ///   - MEASUREGROUP_CARDINALITY
    ///   - MEASUREGROUP_TYPE
    ///   - AGGREGATION_TYPE
    ///   - CUBE_NAME
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetMeasureGroups(Connection Conn);

    /// <summary>
    /// Retrieves the measure groups visible for a given dimension
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="Dimension"></param>
    /// <returns>
    /// A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - CUBE_NAME
    ///   - DESCRIPTION
    ///   - MEASUREGROUP_CARDINALITY
    ///   - MEASUREGROUP_NAME
    ///   - MEASUREGROUP_CAPTION
    ///   - MEASUREGROUP_TYPE
    /// </returns>
    List<Dictionary<string, string>> GetMeasureGroups(Connection Conn, string Dimension);

    /// <summary>
    /// Retrieves a list of measures for a given measure group
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="MeasureGroup">Measure group unique name</param>
    /// <returns>
    /// A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) that at least contains:
    ///   - MEASURE_UNIQUE_NAME
    ///   - CUBE_NAME
    ///   - MEASURE_AGGREGATOR
    ///   - DATA_TYPE
    ///   - NUMERIC_PRECISION
    ///   - NUMERIC_SCALE
    ///   - MEASURE_IS_VISIBLE
    ///   - MEASURE_NAME
    ///   - MEASURE_CAPTION
    ///   - DISPLAY_FOLDER
    ///   - DEFAULT_FORMAT_STRING
    ///   - MEASUREGROUP_NAME
    ///   - FORMAT_STRING
    ///   - MEASURE_EXPRESSION
    ///   - MEASURE_GUID
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetMeasureGroupMeasures(Connection Conn, string MeasureGroup);

    /// <summary>
    /// Retrieves a specific property from a measure
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <param name="Prop"></param>
    /// <returns>
    /// A string containing the retrieved value.
    /// </returns>
    string GetMeasureProp(Connection Conn, string UniqueName, string Prop);

    /// <summary>
    /// Retrieves the properties for a measure
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <returns>
    /// A <see cref="Dictionary"/> of measure properties, that contains at least the following properties:
    ///   - MEASURE_UNIQUE_NAME
    ///   - CUBE_NAME
    ///   - MEASURE_AGGREGATOR
    ///   - DATA_TYPE
    ///   - NUMERIC_PRECISION
    ///   - NUMERIC_SCALE
    ///   - MEASURE_IS_VISIBLE
    ///   - MEASURE_NAME
    ///   - MEASURE_CAPTION
    ///   - DISPLAY_FOLDER
    ///   - DEFAULT_FORMAT_STRING
    ///   - MEASUREGROUP_NAME
    ///   - FORMAT_STRING
    ///   - MEASURE_EXPRESSION
    ///   - MEASURE_GUID
    ///   - DESCRIPTION
    /// </returns>
    Dictionary<string, string> GetMeasureProps(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves the values of a number of member properties for a given hierarchy
    /// </summary>
    /// <param name="connection">The connection against which to retrieve member property values</param>
    /// <param name="displaySystemProperties">true to include system generated member properties</param>
    /// <param name="displayHidden">true to also retrieve hidden properties</param>
    /// <returns>A list of dictionaries containg the retrieved propert details</returns>
    List<Dictionary<string, string>> GetMemberProperties(Connection connection, bool displaySystemProperties, bool displayHidden);

    /// <summary>
    /// Gets member properties for a hierarchy
    /// </summary>
    /// <param name="connection">The connection against which to retrieve member array values</param>
    /// <param name="uniqueName">The unique name of the hierarchy</param>
    /// <param name="displaySystemProperties">true to include system generated member properties</param>
    /// <param name="displayHidden">true to also retrieve hidden properties</param>
    /// <returns>A list of dictionaries containg the retrieved propert details</returns>
    List<Dictionary<string, string>> GetMemberPropertiesByHierarchy(Connection connection, string uniqueName, bool displaySystemProperties, bool displayHidden);

    /// <summary>
    /// Gets member properties for a hierarchy for any member properties set to show
    /// </summary>
    /// <param name="connection">The connection against which to retrieve member array values</param>
    /// <param name="uniqueName">The unique name of the hierarchy</param>
    /// <param name="displaySystemProperties">true to include system generated member properties</param>
    /// <param name="displayHidden">true to also retrieve hidden properties</param>
    /// <returns>A list of dictionaries containg the retrieved propert details</returns>
    List<Dictionary<string, string>> GetMemberPropertiesByHierarchyForAllLevels(Connection connection, string uniqueName, bool displaySystemProperties, bool displayHidden);

    /// <summary>
    /// Retrieves the values of a number of member properties for a given level
    /// </summary>
    /// <param name="connection">The connection against which to retrieve member array values</param>
    /// <param name="uniqueName">The base level to retrieve</param>
    /// <param name="displaySystemProperties">true to include system generated member properties</param>
    /// <param name="displayHidden">true to also retrieve hidden properties</param>
    /// <returns>A list of dictionaries containg the retrieved propert details</returns>
    List<Dictionary<string, string>> GetMemberPropertiesByLevel(Connection connection, string uniqueName, bool displaySystemProperties, bool displayHidden);

    /// <summary>
    /// Gets a list of 'intrinsic' Member Properties, (Parent Unique Name, Level Unique Name etc) that are handled internally by TalmeVio
    /// </summary>
    /// <param name="connection">The connection against which to retrieve member properties</param>
    /// <returns>A list of propert names</returns>
    List<string> GetMemberPropertiesIntrinsic(Connection connection);

    /// <summary>
    /// Retrieves a specific member property property
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="LevelUniqueName"></param>
    /// <param name="PropName"></param>
    /// <param name="Prop"></param>
    /// <returns>A string representing the value of the requested property</returns>
    string GetMemberPropertyProp(Connection Conn, string PropUniqueName, string Prop);
    /// <summary>
    /// Overload that names the property by level unique name plus property name instead of by the
    /// property's unique name.
    /// </summary>
    string GetMemberPropertyProp(Connection Conn, string LevelUniqueName, string PropName, string Prop);

    /// <summary>
    /// Retreives property information for a named member property
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="LevelUniqueName"></param>
    /// <param name="PropName"></param>
    /// <returns>A dictionary of the property definitions for the named property</returns>
    Dictionary<string, string> GetMemberPropertyProps(Connection Conn, string PropUniqueName);
    /// <summary>
    /// Same choice of identification as the GetMemberPropertyProp overload above.
    /// </summary>
    Dictionary<string, string> GetMemberPropertyProps(Connection Conn, string LevelUniqueName, string PropName);

    /// <summary>
    /// Retrieves a member property unique name from a Member Property name and Dimensions unique name
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="dimension">The dimensions unique name</param>
    /// <param name="memberprop">The Member Property name</param>
    /// <returns>The property unique name used for internal references</returns>
    string GetMemberPropertyUniqueName(Connection connection, string dimension, MemberProperty memberprop);

    /// <summary>
    /// Overload that takes the level unique name and the property name as plain strings.
    /// </summary>
    string GetMemberPropertyUniqueName(Connection conn, string level, string mempropname);

    /// <summary>
    /// Retrieves the KPIs defined in the current cube.
    /// </summary>
    /// <param name="Conn">The connection to retrieve the list from</param>
    /// <returns>
    /// A <see cref="List"/> of <see cref="Dictionary"/> of populated kpi properties containing at least the following:
    /// - KPI_GOAL
    /// - KPI_CURRENT_TIME_MEMBER
    /// - KPI_DIRECTION
    /// - KPI_DISPLAY_FOLDER
    /// - KPI_GLOBE
    /// - KPI_KPIASSOCIATEDMEASUREGROUPID
    /// - KPI_NAME
    /// - KPI_ORIGIN_CUBE_NAME
    /// - KPI_ORIGIN_KPI_NAME
    /// - KPI_ORIGIN_MEASURE_GROUP_NAME
    /// - KPI_STATUS
    /// - KPI_STATUS_GRAPHIC
    /// - KPI_STATUS_METADATA
    /// - KPI_TREND
    /// - KPI_TREND_GRAPHIC
    /// - KPI_TREND_METADATA
    /// - KPI_UNIQUE_NAME
    /// - KPI_VALUE
    /// - KPI_VALUE_METADATA
    /// - KPI_WEIGHT
    /// </returns>
    List<Dictionary<string, string>> GetKpis(Connection Conn);

    /// <summary>
    /// Reads one property from the dictionary that GetKpiProps returns.
    /// </summary>
    string GetKpiProp(Connection Conn, string UniqueName, string Prop);

    Dictionary<string, string> GetKpiProps(Connection Conn, string UniqueName);

    /// <summary>
    /// Builds a Kpi object from the KPI metadata that the connection finds for the unique name.
    /// </summary>
    Kpi InitKpi(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves the named sets defined in the current cube.
    /// </summary>
    /// <param name="Conn">The connection to retrieve the list from</param>
    /// <returns>
    /// A <see cref="List"/> of <see cref="Dictionary"/> of populated named set properties containing at least the following:
    /// - SET_NAME
    /// - SET_CAPTION
    /// - SET_UNIQUE_NAME
    /// - DIMENSIONS
    /// - SET_NAME_SQL_COLUMN_NAME
    /// - DATA_TYPE
    /// - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetNamedSets(Connection Conn);

    /// <summary>
    /// Returns only the named sets on the given hierarchy.
    /// </summary>
    List<Dictionary<string, string>> GetNamedSets(Connection Conn, string HierarchyUniqueName);

    /// <summary>
    /// Retrieves the properties for the named set 
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <returns>
    /// A <see cref="Dictionary"/> of named set properties, containing at least the following properties:
    /// - SET_NAME
    /// - SET_CAPTION
    /// - SET_UNIQUE_NAME
    /// - DIMENSIONS
    /// - SET_NAME_SQL_COLUMN_NAME
    /// - DATA_TYPE
    /// - DESCRIPTION
    /// </returns>
    Dictionary<string, string> GetNamedSetProps(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves a specific named set property
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <param name="Prop"></param>
    /// <returns>A string representing the value of the requested property</returns>
    string GetNamedSetProp(Connection Conn, string UniqueName, string Prop);

    /// <summary>
    /// Retrieves the applied dimensionality for a set.
    /// </summary>
    /// <param name="Conn">The connection on which to apply the query.</param>
    /// <param name="Item">The set item to query.</param>
    /// <returns>An array of the set dimensions identified by unique name</returns>
    string[] GetSetDimensionality(Connection Conn, SelectionItem Item);

    /// <summary>
    /// Retrieves the applied dimensionality for a set.
    /// </summary>
    /// <param name="Conn">The connection on which to apply the query.</param>
    /// <param name="SetUniqueName">The unique name of the set to query, [<i>DIM</i>].[<i>ID</i>]</param>
    /// <returns>An array of the set dimensions identified by unique name</returns>
    string[] GetSetDimensionality(Connection Conn, string SetUniqueName);

    /// <summary>
    /// Retrieves all the measures in all measure groups.
    /// </summary>
    /// <param name="Conn">The connection to retrieve the list from</param>
    /// <returns>
    /// A <see cref="List"/> of <see cref="Dictionary"/> of populated measures properties containing at least the following:
    /// - MEASURE_NAME
    /// - MEASURE_UNIQUE_NAME
    /// - MEASURE_CAPTION
    /// - MEASUREGROUP_NAME
    /// - DIMENSION_UNIQUE_NAME
    /// - DEFAULT_FORMAT_STRING
    /// - MEASURE_VALUE_TYPE
    /// - MEASURE_AGGREGATOR
    /// - MEASURE_IS_VISIBLE
    /// - MEASURE_DbOLE_TYPE
    /// - NUMERIC_PRECISION
    /// - DESCRIPTION
    /// </returns>
    [Obsolete]
    List<Dictionary<string, string>> GetMeasures(Connection Conn);

    /// <summary>
    /// Retrieves the members below the specified member
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - MEMBER_UNIQUE_NAME
    ///   - MEMBER_CAPTION
    ///   - MEMBER_NAME
    ///   - MEMBER_KEY
    ///   - MEMBER_TYPE
    ///   - PARENT_LEVEL
    ///   - PARENT_UNIQUE_NAME
    ///   - PARENT_COUNT
    ///   - CHILDREN_CARDINALITY
    ///   - LEVEL_NAME
    ///   - LEVEL_UNIQUE_NAME
    ///   - LEVEL_NUMBER
    ///   - HIERARCHIZED_SOURCE (TUPLE ONLY)
    ///   - CELL_ORDINAL
    /// </returns>
    List<Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName, long start, long count);

    /// <summary>
    /// Returns all children with no paging; the overload above pages them.
    /// </summary>
    List<Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName);

    /// <summary>
    /// Returns the ancestors of the member. Whether this is just the direct parent or the whole
    /// chain depends on the implementation.
    /// </summary>
    List<Dictionary<string, string>> GetMemberParents(Connection Conn, string UniqueName);

    Dictionary<string, string> GetMemberCustomProperties(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves the value of a requested property
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <returns>A string containing the value of the requested property</returns>
    string GetMemberProp(Connection Conn, string UniqueName, string Prop);

    /// <summary>
    /// Retrieves the values of a number of member properties
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="UniqueName"></param>
    /// <returns>
    /// A <see cref="Dictionary"/> of named member properties, containing at least the following properties:
    ///   - MEMBER_VALUE
    ///   - MEMBER_KEY
    ///   - MEMBER_UNIQUE_NAME
    ///   - MEMBER_CAPTION
    ///   - MEMBER_NAME
    ///   - MEMBER_TYPE
    ///   - PARENT_UNIQUE_NAME
    ///   - PARENT_LEVEL
    ///   - PARENT_COUNT
    ///   - LEVEL_UNIQUE_NAME
    ///   - LEVEL_NAME
    ///   - LEVEL_NUMBER
    ///   - DESCRIPTION
    /// </returns>
    Dictionary<string, string> GetMemberProps(Connection Conn, string UniqueName);

    /// <summary>
    /// Retrieves the properties of an edge in the hierarchy database between 2 given members,
    /// For example, the set [From] -> [To] is defined by the hierarchy table:
    /// From | To | Weighting | Cost
    /// X    | Y  | 1         | 5
    /// 
    /// A call to GetEdgeProps( "X", "Y" ) will return the following Dictionary:
    /// Weighting: 1
    /// Cost: 5
    /// 
    /// </summary>
    /// <param name="HierarchyUniqueName">The Hierarchy table GUID (Visible as HIERARCHY_UNIQUE_NAME from MD_Hierarchies)</param>
    /// <param name="Hierarchy">The Hierarchy to retrieve the edge from</param>
    /// <param name="ParentName">The Parent or "From" of the edge</param>
    /// <param name="ChildName">The Child or "To" of the edge</param>
    /// <returns>A Dictionary where the Key is the Column Name, and the Value is the Value</returns>
    Dictionary<string, string> GetEdgeProps(Connection Conn, string HierarchyUniqueName, string ParentName, string ChildName);

    /// <summary>
    /// Checks a caption against dimension dim under the given member mode and returns the resolved
    /// result.
    /// </summary>
    string ValidateCaption(Connection conn, string dim, string cap, CustomSelectionItem.MemberModes mode);

    /// <summary>
    /// Resolves CaptionOrKey to a member unique name by trying both the caption and the key within
    /// the hierarchy.
    /// </summary>
    string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey);

    /// <summary>
    /// Non-throwing lookup that resolves through the hierarchy aliases. It returns false when
    /// Caption does not match.
    /// </summary>
    bool TryGetUniqueNameFromAlias(Connection Conn, string Hierarchy, string Caption, out string UniqueName);

    /// <summary>
    /// Reports whether the provider supports the named property; GetProviderProp returns its value.
    /// </summary>
    bool GetProviderSupportsProp(Connection Conn, string Prop);

    string GetProviderProp(Connection Conn, string Prop);

    /// <summary>
    /// Reports support for a property at the level of the connection rather than the provider.
    /// </summary>
    bool GetConnectionSupportsProp(Connection Conn, string Prop);

    /// <summary>
    /// The endpoint and resource used when obtaining security tokens for this connection.
    /// </summary>
    string GetSecurityTokenEndpoint(Connection Conn);

    string GetSecurityTokenResource(Connection Conn);

    IOAuthConfiguration GetOAuthConfig(Connection Conn);

    /// <summary>
    /// Returns the OpenID Connect configuration for the connection, such as its endpoints and
    /// signing keys.
    /// </summary>
    OpenIdConnectConfiguration GetOidcConfig(Connection Conn);

    UserInformation GetUserInformation(Connection Conn);

    UserAuthenticationConfiguration GetUserAuthenticationConfig(Connection Conn);

    Dimension InitDimension(Connection Conn, string UniqueName);

    Member InitMember(Connection Conn, string UniqueName);

    /// <summary>
    /// Non-throwing form of InitMember. The result is valid only when the method returns true.
    /// </summary>
    bool TryInitMember(Connection conn, string uniquename, out Member result);

    Level InitLevel(Connection Conn, string UniqueName);

    /// <summary>
    /// Resolves the KPI that owns the given measure unique name.
    /// </summary>
    Kpi InitKpiFromMeasureUniqueName(Connection Conn, string UniqueName);

    /// <summary>
    /// Returns a measure or a KPI, depending on what the unique name refers to.
    /// </summary>
    SelectionItem InitMeasureOrKpi(Connection Conn, string UniqueName);

    /// <summary>
    /// Builds an aggregate measure over a column, identified by hierarchy name or by table and
    /// column.
    /// </summary>
    TabularAggregateMeasure InitTabularAggregateMeasure(Connection Conn, string hierarchy);

    TabularAggregateMeasure InitTabularAggregateMeasure(Connection Conn, string table, string column);

    /// <summary>
    /// Checks writeback permission for a member within one measure group; the overload below checks
    /// it without naming a measure group.
    /// </summary>
    bool IsMemberWriteable(Connection Conn, string UniqueName, string MeasureGroup);

    bool IsMemberWriteable(Connection Conn, string UniqueName);

    /// <summary>
    /// Refreshes the structure of the given object against the current server metadata, for example
    /// after the cube has changed.
    /// </summary>
    void RebuildDimension(Connection conn, Dimension Dim);

    void RebuildReport(Report Rep);

    /// <summary>
    /// Returns false when the tuple cannot be rebuilt, instead of throwing.
    /// </summary>
    bool TryRebuildTuple(Connection conn, ReportDefinition.Tuple tuple);

    void RebuildSet(Connection Conn, SetFunction Set);

    void RebuildMemberSet(Connection Conn, MemberSet Set);

    void RebuildMemberSelections(Connection Conn, MemberSelectionCollection Selections);

    /// <summary>
    /// Settings registered here govern the session calculations that are registered later on the
    /// same connection.
    /// </summary>
    void RegisterCalcSettings(Connection Conn, SessionCalculationSettings settings);

    void RegisterCalcMember(Connection Conn, SessionMember Member);

    void RegisterCalcSet(Connection Conn, SessionSet Set);

    void RegisterCalcScript(Connection Conn, SessionScript Script);

    /// <summary>
    /// When IgnoreErrors is true, failures during unregistration are suppressed, such as a
    /// calculation that is no longer present.
    /// </summary>
    void UnregisterCalcMember(Connection Conn, SessionMember Member, bool IgnoreErrors);

    void UnregisterCalcSet(Connection Conn, SessionSet Set, bool IgnoreErrors);

    SessionCalculationSettings GetSessionCalculationSettings(Connection Conn);

    IReadOnlyList<ISessionCalculation> GetSessionCalculations(Connection Conn);

    /// <summary>
    /// inReportContext and allowTimeShortcutFunctions narrow the set of templates offered.
    /// </summary>
    List<MdxCalculationTemplate> GetMdxCalculationTemplates(Connection Conn, SessionCalculationSettings calcSettings, bool inReportContext, bool allowTimeShortcutFunctions);

    /// <summary>
    /// Fills the template with Args and returns the resulting calculation text for Rep.
    /// </summary>
    string ResolveMdxCalculationTemplate(Report Rep, MdxCalculationTemplate Template, MdxCalculationTemplateArguments Args);

    /// <summary>
    /// AdditionalProperties lists extra member properties to return with each match.
    /// </summary>
    List<Dictionary<string, string>> SearchMembers(Connection Conn, string Hierarchy, MemberSearchParameters parameters, MemberProperty[] AdditionalProperties);

    /// <summary>
    /// When true, metadata dictionary keys are compared case-sensitively.
    /// </summary>
    bool UseCaseSensitiveMetadataKeys
    {
        get;
        set;
    }

    /// <summary>
    /// When true, cached entries can be read without checking that they are still valid.
    /// </summary>
    bool AllowUncheckedCacheAccess
    {
        get;
        set;
    }

    /// <summary>
    /// When true, impersonation is suspended while data is being read or written.
    /// </summary>
    bool StopImpersonatingDuringDataAccess
    {
        get;
        set;
    }

    Dictionary<string, string> GetServerProps(Connection Conn);

    string GetServerProp(Connection Conn, string Prop);

    Version GetServerVersion(Connection Conn);

    /// <summary>
    /// Called for each dimension found to be invalid during a rebuild. The OnInvalid* callbacks
    /// below follow the same pattern for members, levels and KPIs.
    /// </summary>
    Action<Dimension> OnInvalidDimension
    {
        get;
        set;
    }

    Action<Member> OnInvalidMember
    {
        get;
        set;
    }

    Action<Level> OnInvalidLevel
    {
        get;
        set;
    }

    Action<Kpi> OnInvalidKpi
    {
        get;
        set;
    }

    /// <summary>
    /// Raised before a multidimensional query is turned into a relational one. A handler can return
    /// a replacement QueryReaderHandler.
    /// </summary>
    event EventHandler<EventArgsWithReturnValue<QueryReaderHandler, QueryReaderHandler>> BeforeMultidimensionalQueryConvertedToRelational;

    /// <summary>
    /// Raised after the conversion, carrying the member lists of the converted result.
    /// </summary>
    event EventHandler<EventArgs<List<List<MemberInfoList>>>> AfterMultidimensionalQueryConvertedToRelational;

    event EventHandler<CalculationsCreatedEventArgs> CalculationsCreated;

    /// <summary>
    /// Raised to ask whether a running operation should be cancelled. Setting Cancel on the
    /// arguments requests the cancellation.
    /// </summary>
    event CancelEventHandler PromptForCancel;

    [Obsolete]
    ///<summary>
    /// Generates script that will define many <Member>s defined as <see cref="MemberSelection"/>s. 
    /// This is ideal for use with <see cref="BuildReport ( Connection )"/> to construct data such as a preset pivot view report definition.
    ///  <para>Generated <Member> script commands will add
    /// any knowledge of the referenced <Member> to the result set metadata. </para>
    /// <para>If MemberSelection mode is Caption then <see cref="MemberSelectionCollection.SetText( string, int, string )" /> 
    /// will be used to conjure a unique name.  </para>
    /// <para>Generated <Member> script commands will reference dimension keys where possible, emphasising speed and accuracy. </para>
    /// </summary>
    /// <param name="Conn">Estabilished <see cref="Connection" /> to use for readonly operations.</param>
    /// <param name="Selections"> User-defined <see cref="MemberSelectionCollection" /> representing actions desired to build a related data set</param>
    /// <returns>A <see cref="String"/> containing a valid <see cref="SsasAdapter.GenerateMemberSetString( string, MemberSelectionCollection )"/> for use in report definition l</returns>
    string GenerateMemberSetString(Connection Conn, string Hierarchy, MemberSelectionCollection Selections);

    /// <summary>
    /// Generates script that will define many <Member>s defined as <see cref="IEnumerable<IEnumerable<MemberInfo>>" />.
    /// This is ideal for use with <see cref="ReportDefinition.Report.AddTupleCalculation(Address)" /> to construct data such as a preset pivot view report definition.
    ///  <para>Generated <Member> script commands will add
    /// any knowledge of the referenced <Member> to the result set metadata. </para>
    /// <para>Generated <Member> script commands will reference dimension keys where possible, emphasising speed and accuracy. </para>
    /// </summary>
    /// <param name="Conn">Estabilished <see cref="Connection" /> to use for readonly operations.</param>
    /// <param name="Members">The set of Members to add to the report.</param>
    /// <returns>A <see cref="String"/> containing a valid <see cref="Adapter.GenerateMemberSetString( string, IEnumerable<IEnumerable<MemberInfo>> )"/> for use in report definition l</returns>
    string GenerateMemberSetString(Connection Conn, IEnumerable<IEnumerable<MemberInfo>> Members);

    /// <summary>
    /// Generates script that will define many <Member>s defined as <see cref="Axis" />. 
    /// This is ideal for use with <see cref="ReportDefinition.Report.Query( Axis )"/> to construct data such as a preset pivot view report definition.
    ///  <para>Generated <Member> script commands will add
    /// any knowledge of the referenced <Member> to the result set metadata. </para>
    /// <para>Generated <Member> script commands will reference dimension keys where possible, emphasising speed and accuracy. </para>
    /// </summary>
    /// <param name="Conn">Estabilished <see cref="Connection" /> to use for readonly operations.</param>
    /// <param name="Axis">The <see cref="Axis" /> object from which the set should be derived. Note: The result will not actually be an axis in itself without modification, it will merely be an enumerable.</param>
    /// <returns>A <see cref="String"/> containing a valid <see cref="Adapter.GenerateMemberSetString( string, Axis )"/> for use in report definition l</returns>
    string GenerateMemberSetString(Connection Conn, Axis Axis);

    /// <summary>
    /// Member properties already listed in writtenMemberProperties are left out of the generated
    /// text.
    /// </summary>
    string GenerateMemberPropertiesForAliases(Connection Conn, List<string> hierarchies, ICollection<string> writtenMemberProperties);

    /// <summary>
    /// Returns the relational connection that stands behind this connection, for tabular or
    /// relational access.
    /// </summary>
    RelationalConnection GetRelationalConnection(Connection conn);

    void RebuildReport(TabularReport Rep);

    void RebuildColumn(Connection Conn, Column Column);

    HierarchyColumn InitTableHierarchyColumn(Connection Conn, string TableName, string Hierarchy);

    /// <summary>
    /// Level names the drilled level within the table hierarchy.
    /// </summary>
    HierarchyColumn.HierarchyLevel InitTableHierarchyColumnDrilledLevel(Connection Conn, string TableName, string Hierarchy, string Level);

    LevelColumn InitTableLevelColumn(Connection Conn, string TableName, string Hierarchy, string LevelName);

    Column InitTableColumn(Connection Conn, string TableName, string ColumnName);

    /// <summary>
    /// TableAndColumnName holds the table and the column in a single combined reference.
    /// </summary>
    Column InitTableColumn(Connection Conn, string TableAndColumnName);

    KpiPart InitTableKpiPart(Connection Conn, string TableName, string ColumnName, KpiParts Part);

    /// <summary>
    /// The overload without Part picks the part from the column metadata.
    /// </summary>
    KpiPart InitTableKpiPart(Connection Conn, string TableName, string ColumnName);

    /// <summary>
    /// Returns the query kinds that can run on this connection, such as multidimensional or
    /// tabular.
    /// </summary>
    QueryTypes GetUsableQueryTypes(Connection Conn);

    /// <summary>
    /// Retrieves the list of tabular tables that can be 
    /// </summary>
    /// <param name="Conn"></param>
    /// <returns></returns>
    List<Dictionary<string, string>> GetTables(Connection Conn, bool includeHidden = false);
    /// <summary>
    /// GetTable returns a table's metadata; GetTableProp reads one property from it.
    /// </summary>
    Dictionary<string, string> GetTable(Connection Conn, string Table);
    string GetTableProp(Connection Conn, string Table, string Prop);

    /// <summary>
    /// Retrieves a list of all the columns in a given user table (including hierarchies).
    /// </summary>
    /// <param name="Conn">The connection on which to retrieve the list</param>
    /// <param name="TableName">The name of the user table</param>
    /// <returns>
    /// A <see cref="List"/> of <see cref="Dictionary"/>s containing column information. Properties include:
    ///  - TableName (c.f. physical table name)
    ///  - ColumnName
    ///  - DataType
    /// </returns>
    List<Dictionary<string, string>> GetTableColumns(Connection Conn, string TableName, bool includeHidden = false);

    /// <summary>
    /// Retrieves a list of measures for a given table
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="MeasureGroup">Measure group unique name</param>
    /// <returns>
    /// A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) that at least contains:
    ///   - MEASURE_UNIQUE_NAME
    ///   - MEASURE_CAPTION
    ///   - MEASURE_AGGREGATOR
    ///   - MEASUREGROUP_NAME
    ///   - MEASURE_NAME (Also known as column name)
    ///   - TABLE_NAME
    ///   - DATA_TYPE
    ///   - NUMERIC_PRECISION
    ///   - NUMERIC_SCALE
    ///   - MEASURE_IS_VISIBLE
    ///   - DISPLAY_FOLDER
    ///   - DEFAULT_FORMAT_STRING
    ///   - FORMAT_STRING
    ///   - MEASURE_EXPRESSION
    ///   - DESCRIPTION
    ///   - DISPLAY_ORDINAL
    /// </returns>
    List<Dictionary<string, string>> GetTableMeasures(Connection Conn, string TableName, bool includeHidden = false);

    /// <summary>
    /// Retrieves a list of KPIs for a given table.
    /// </summary>
    List<Dictionary<string, string>> GetTableKpis(Connection Conn, string TableName, bool includeHidden = false);
    /// <summary>
    /// Returns the parts (value, goal, status, trend) of a KPI column.
    /// </summary>
    List<Dictionary<string, string>> GetTableKpiParts(Connection Conn, string TableName, string ColumnName);
    List<Dictionary<string, string>> GetTableMetrics(Connection Conn, string TableName, bool includeHidden = false);
    /// <summary>
    /// Maps a hierarchy unique name back to the table column behind it.
    /// </summary>
    Dictionary<string, string> GetTableColumnForHierarchy(Connection Conn, string HierarchyUniqueName);
    [Obsolete]
    Dictionary<string, string> GetTableHierarchyLevelForLevel( Connection Conn, string LevelUniqueName );
    [Obsolete]
    Dictionary<string, string> GetTableColumnForAttributeHierarchyLevel( Connection Conn, string LevelUniqueName );
    /// <summary>
    /// Returns the column metadata behind a tabular aggregate measure.
    /// </summary>
    Dictionary<string, string> GetColumnForTabularAggregateMeasure(Connection Conn, TabularAggregateMeasure calc);
    
    Dictionary<string, string> GetTableColumn(Connection Conn, string TableName, string ColumnName);
    Dictionary<string, string> GetTableColumn(Connection Conn, string TableAndColumnName);

    /// <summary>
    /// Succeeds only when the name matches exactly one column, so an ambiguous or missing name
    /// returns false.
    /// </summary>
    bool TryGetOnlyColumnCalled(Connection conn, string colName, out Dictionary<string, string> colMeta);
    /// <summary>
    /// Same single-match rule as above, applied to table measures.
    /// </summary>
    bool TryGetOnlyTableMeasureCalled(Connection conn, string colName, out Dictionary<string, string> colMeta);

    string GetTableColumnProp(Connection Conn, string TableName, string ColumnName, string Prop);
    string GetTableColumnProp(Connection Conn, string TableAndColumnName, string Prop);

    /// <summary>
    /// Returns the metadata of the model's date column.
    /// </summary>
    Dictionary<string, string> GetDateColumn(Connection conn);

    /// <summary>
    /// Retrieves a list Hierarchies defined directly in a user table
    /// </summary>
    List<Dictionary<string, string>> GetTableHierarchies(Connection Conn);

    /// <summary>
    /// Retrieves a list Hierarchies defined directly in a user table
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="TableName">The name of the user table</param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - TABLE_NAME
    ///   - HIERARCHY_NAME
    ///   - HIERARCHY_UNIQUE_KEY
    ///   - HIERARCHY_UNIQUE_NAME
    ///   - HIERARCHY_CAPTION
    ///   - HIERARCHY_ORIGIN
    ///   - STRUCTURE
    ///   - INSTANCE_SELECTION
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetTableHierarchies(Connection Conn, string TableName);

    /// <summary>
    /// Retrieves a list of the hierarchy levels in the cube
    /// </summary>
    List<Dictionary<string, string>> GetTableHierarchyLevels(Connection Conn);

    /// <summary>
    /// Retrieves a list of columns in a user hierarchy
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="TableName">The name of the user table</param>
    /// <param name="Hierarchy">The name of the hierarchy to describe</param>
    /// <returns>A <see cref="List"/> of (<see cref="Dictionary"/> of (<see cref="String"/>, <see cref="String"/>)) keyed by:
    ///   - TABLE_NAME
    ///   - HIERARCHY_NAME
    ///   - LEVEL_NAME
    ///   - COLUMN_NAME
    ///   - LEVEL_NUMBER
    ///   - DESCRIPTION
    /// </returns>
    List<Dictionary<string, string>> GetTableHierarchyLevels(Connection Conn, string TableName, string Hierarchy);

    /// <summary>
    /// Retrieves a dictionary of hierarchy (hierarchy class) properties related to a user hierarchy
    /// </summary>
    Dictionary<string, string> GetTableHierarchy(Connection Conn, string TableName, string Hierarchy);
    string GetTableHierarchyProp(Connection Conn, string TableName, string Hierarchy, string Prop);

    Dictionary<string, string> GetTableHierarchyLevel(Connection Conn, string TableName, string Hierarchy, string LevelName);
    string GetTableHierarchyLevelProp(Connection Conn, string TableName, string Hierarchy, string LevelName, string Prop);


    List<Dictionary<string, string>> GetRelationships(Connection conn);

    /// <summary>
    /// direction picks the relationship cardinality that is followed from the given tables.
    /// </summary>
    List<Dictionary<string, string>> GetRelatedTables(Connection Conn, string[] Tables, Properties.Relationship.RelationshipCardinality direction);

    int GetTableRowCount(Connection Conn, string Table);
    /// <summary>
    /// Returns the distinct member count for each column of the table, keyed by column name.
    /// </summary>
    Dictionary<string, int> GetColumnMemberCounts(Connection Conn, string Table);
    /// <summary>
    /// Restrictions filter the members by column value; Start and Count page the result.
    /// </summary>
    List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, Dictionary<string, object> Restrictions, int Start, int Count);

    void ExecuteQueryReader(TabularReport Report, RowsetReaderHandler Handler);

    string GetCommandText(TabularReport Report);

    
    /// <summary>
    /// Reports whether the table is a fact table.
    /// </summary>
    bool IsFactTable(Connection Conn, string TableName);
    List<Dictionary<string, string>> GetFactTables(Connection Conn);
    /// <summary>
    /// Returns the fact tables related to the given table.
    /// </summary>
    List<Dictionary<string, string>> GetRelatedFactTables(Connection Conn, string TableName);

    /// <summary>
    /// Each result pairs a column name with the matching values found in it. The overload below
    /// adds a limit, Count.
    /// </summary>
    IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchTableMembers(Connection Conn, string TableName, string Value, SearchStringTypes SearchType, bool IgnoreCase);

    IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchTableMembers(Connection Conn, string TableName, string Value, SearchStringTypes SearchType, bool IgnoreCase, int Count);

    IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchHierarchyMembers(Connection Conn, string TableName, string HierarchyName, string Value, SearchStringTypes SearchType, bool IgnoreCase);

    IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchHierarchyMembers(Connection Conn, string TableName, string HierarchyName, string Value, SearchStringTypes SearchType, bool IgnoreCase, int Count);

    
    /// <summary>
    /// Searches the members of a single column. The overload below limits the number of results to
    /// Count.
    /// </summary>
    IEnumerable<object> SearchColumnMembers(Connection Conn, string TableName, string ColumnName, string Value, SearchStringTypes SearchType, bool IgnoreCase);

    
    IEnumerable<object> SearchColumnMembers(Connection Conn, string TableName, string ColumnName, string Value, SearchStringTypes SearchType, bool IgnoreCase, int Count);

    /// <summary>
    /// Registers a session-scoped DAX measure. UnregisterCalcDaxMeasure removes it, with the same
    /// IgnoreErrors rule as the other Unregister members.
    /// </summary>
    void RegisterCalcDaxMeasure(Connection Conn, SessionDaxMeasure Measure);

    void UnregisterCalcDaxMeasure(Connection Conn, SessionDaxMeasure Measure, bool IgnoreErrors);

    /// <summary>
    /// Generates Dax filter from restrictions
    /// </summary>
    /// <param name="Conn"></param>
    /// <param name="Table"></param>
    /// <param name="Restrictions"></param>
    /// <returns></returns>
    string GenerateDaxFilter(Connection Conn, string Table, Dictionary<string, object> Restrictions);

    /// <summary>
    /// Builds the combined text form of a filter. IsDaxColonFilter parses that form back into its
    /// two parts.
    /// </summary>
    string CreateDaxColonFilter(string tableOrColumn, string filter);

    /// <summary>
    /// Builds the combined text form of a measure. IsDaxColonMeasure parses it back into caption
    /// and DAX.
    /// </summary>
    string CreateDaxColonMeasure(string caption, string dax);

    bool IsDaxColonFilter(string text, out string tableOrColumn, out string filter);

    bool IsDaxColonMeasure(string text, out string caption, out string dax);

    /// <summary>
    /// Returns false when the filter text cannot be parsed into restrictions, instead of throwing.
    /// </summary>
    bool TryParseDaxFilter(Connection Conn, string Filter, out Dictionary<string, object> Restrictions);

    bool TryGetPivotDataDefinition(Connection Conn, out PivotDefinition.Database Db);

    /// <summary>
    /// Associates the database with the session id. UnregisterDatabase takes the same pair to
    /// remove it.
    /// </summary>
    void RegisterDatabase(PivotDefinition.Database Db, string SessionID);

    void UnregisterDatabase(PivotDefinition.Database Db, string SessionID);

    bool TryGetDatabase(Connection Conn, out PivotDefinition.Database Db);

    /// <summary>
    /// Writes the cube out as a database file that can be used offline.
    /// </summary>
    void CreateDatabaseFile(Connection conn, OfflineCubeExport.Cube cube);

    List<Dictionary<string, string>> GetExecutableScripts(Connection Conn);

    /// <summary>
    /// Returns the parameters of the named executable script.
    /// </summary>
    List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName);

    List<Dictionary<string, string>> GetViews(Connection Conn);

    List<string> GetDefaultMemberTypes(Connection Conn);

    /// <summary>
    /// DefaultMemberType must be one of the values returned by GetDefaultMemberTypes.
    /// </summary>
    string GetDefaultMember(Connection Conn, string Hierarchy, string DefaultMemberType);

    string GetGlobalVariableValue(Connection Conn, string variable);

    /// <summary>
    /// cellMembers gives the axes and members that identify the cell, and cellOrdinal gives its
    /// position.
    /// </summary>
    List<object> GetPicklistValues(Connection conn, string serverResourceID, int cellOrdinal, (Axes[] Axes, string[] MemberExpressions, string[] HierarchyExpressions) cellMembers);

    string GetMemberFromAlias(Connection conn, string hier, string un);

    /// <summary>
    /// Reports whether ex was caused by the given cause, as the provider interprets its own
    /// exceptions.
    /// </summary>
    bool ExceptionHasCause(Connection conn, Exception ex, ExceptionCauses cause);

    List<Dictionary<string, string>> GetTagMembers(Connection conn, string hierarchy, string tag);

    object GetObject(Connection Conn, object[] Parameters);

    /// <summary>
    /// langOverride picks a language other than the current culture for the lookup.
    /// </summary>
    string GetTranslation(Connection conn, string dictionary, string value, string langOverride);

    /// <summary>
    /// Cell history over a span of time that ends now; the overload below takes explicit start and
    /// end times.
    /// </summary>
    CellHistory GetCellHistory(Connection Conn, string[] tuple, TimeSpan duration);

    CellHistory GetCellHistory(Connection Conn, string[] tuple, DateTimeOffset from, DateTimeOffset to);

    FormulaDrilldownResult GetFormulaDrilldown(Connection Conn, string[] tuple);

    /// <summary>
    /// Stores member information in the cache for the dimension. The Try prefix indicates it does
    /// not throw if caching is not possible.
    /// </summary>
    void TryCacheMemberInfo(Connection connection, string dimUN, MemberInfo oMem);

    /// <summary>
    /// Maps property values to member unique names. PropCaption names the property to match; when
    /// it is null, the implementation picks it.
    /// </summary>
    Dictionary<string, string> GetUniqueNamesForPropertyValues(Connection Conn, string Hierarchy, IEnumerable<string> PropValues, string PropCaption = null);

    /// <summary>
    /// Renews the connection's access token and returns the new token.
    /// </summary>
    string RefreshToken(Connection conn);

    DatabaseStatus GetDatabaseStatus(Connection Conn);

    /// <summary>
    /// Starts the data source behind the connection. GetDatabaseStatus reports its current state.
    /// </summary>
    void StartDataSource(Connection Conn);
}
public interface IDataAccessorRegistrar
{
    /// <summary>
    /// Each key in keys maps to the same factory, so one accessor implementation can serve several
    /// connection types. When settingsKey is given, its settings are used for all of these keys.
    /// </summary>
    void Register(IReadOnlyList<ConnectionType> keys, Func<IDataAccessorContext, IDataAccessor> factory, ConnectionType? settingsKey = null);

    /// <summary>
    /// Relational counterpart of the registration above: the factory builds a relational accessor,
    /// and settingsKey names the relational type whose settings are shared.
    /// </summary>
    void Register(IReadOnlyList<RelationalConnectionType> keys, Func<IDataAccessorContext, IRelationalAccessor> factory, RelationalConnectionType? settingsKey = null);

    /// <summary>
    /// Create a shortcut so that users have to configure <paramref name="type"/>, but TalmeVio is
    /// going to try to use the driver and DataAccessor registered for <paramref name="target"/>.
    /// </summary>
    void RegisterRelationalAlias(RelationalConnectionType type, ConnectionType target);
}
/// <summary>
/// Looks up the accessor that serves a given connection.
/// </summary>
public interface IDataAccessorProvider
{
    /// <summary>
    /// Returns the accessor registered for the type of the given connection.
    /// </summary>
    IDataAccessor GetAccessor(Connection Conn);
}
/// <summary>
/// Passed to every registered factory. It gives the factory the culture, logger, HTTP client and
/// table query handlers it needs, and the means to resolve other accessors.
/// </summary>
public interface IDataAccessorContext :
    IDataAccessorProvider
{
    /// <summary>
    /// Lookup by connection type rather than by connection, so a factory can reach an accessor for
    /// another type while it is building its own.
    /// </summary>
    IDataAccessor GetAccessor(ConnectionType type);

    CultureInfo Culture { get; }

    ITalmeVioLogger Logger { get; }

    IHttpClient HttpClient { get; }

    ITableQueryHandlers TableQueries { get; }
}
