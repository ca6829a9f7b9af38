// Stand-in for the Qlik Sense .NET SDK engine API (Qlik.Engine), which no registry serves. The definition and layout
// structures hold what they are given; IApp, GenericObject and Field are what an engine session hands out. Opening an
// app (Location.App) really connects to the engine's WebSocket, so it fails as the SDK does when the engine can't be
// reached; the stand-in speaks none of the engine's protocol, so where an engine answers it stops there too.
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;

namespace Qlik.Engine
{
	public enum OtherMode { OTHER_OFF, OTHER_COUNTED, OTHER_ABS_LIMITED, OTHER_ABS_ACC_TARGET, OTHER_REL_LIMITED, OTHER_REL_ACC_TARGET }
	public enum OtherSortMode { OTHER_SORT_DEFAULT, OTHER_SORT_DESCENDING, OTHER_SORT_ASCENDING }
	public enum OtherLimitMode { OTHER_GE_LIMIT, OTHER_LE_LIMIT, OTHER_GT_LIMIT, OTHER_LT_LIMIT }
	public enum TotalMode { TOTAL_OFF, TOTAL_EXPR }
	public enum NxHypercubeMode { DATA_MODE_STRAIGHT, DATA_MODE_PIVOT, DATA_MODE_PIVOT_STACK }
	public enum NxDimCellType
	{
		NX_DIM_CELL_VALUE, NX_DIM_CELL_EMPTY, NX_DIM_CELL_NORMAL, NX_DIM_CELL_TOTAL, NX_DIM_CELL_OTHER, NX_DIM_CELL_AGGR,
		NX_DIM_CELL_PSEUDO, NX_DIM_CELL_ROOT, NX_DIM_CELL_NULL, NX_DIM_CELL_GENERATED
	}

	public class ValueExpr
	{
		public string V { get; set; }
		public static implicit operator ValueExpr(string value) { return new ValueExpr { V = value }; }
		public static implicit operator string(ValueExpr value) { return value?.V; }
	}

	public class NxInfo
	{
		public string Id { get; set; }
		public string Type { get; set; }
	}

	/// <summary>A sort key's direction; 0 leaves the key unused.</summary>
	public enum SortDirection { Descending = -1, Ascending = 1 }

	public class SortCriteria
	{
		public int SortByState { get; set; }
		public int SortByFrequency { get; set; }
		public SortDirection SortByNumeric { get; set; }
		public SortDirection SortByAscii { get; set; }
		public int SortByLoadOrder { get; set; }
		public SortDirection SortByExpression { get; set; }
		public ValueExpr Expression { get; set; }
	}

	public class NxInlineDimensionDef
	{
		public string CId { get; set; }
		public bool AutoSort { get; set; }
		public IEnumerable<string> FieldDefs { get; set; }
		public IEnumerable<string> FieldLabels { get; set; }
		public IEnumerable<SortCriteria> SortCriterias { get; set; }
	}

	public class HyperCubeMeasureqDef
	{
		public string CId { get; set; }
		public string Def { get; set; }
		public string Label { get; set; }
	}

	public class OtherTotalSpecProp
	{
		public OtherMode OtherMode { get; set; }
		public ValueExpr OtherCounted { get; set; }
		public ValueExpr OtherLimit { get; set; }
		public OtherLimitMode OtherLimitMode { get; set; }
		public bool SuppressOther { get; set; }
		public OtherSortMode OtherSortMode { get; set; }
		public TotalMode TotalMode { get; set; }
	}

	public class HyperCubeDimensionDef
	{
		public string LibraryId { get; set; }
		public NxInlineDimensionDef Def { get; set; } = new NxInlineDimensionDef();
		public bool NullSuppression { get; set; }
		public OtherTotalSpecProp OtherTotalSpec { get; set; } = new OtherTotalSpecProp();
		public bool ShowTotal { get; set; }
		public string TotalLabel { get; set; }
		public string OtherLabel { get; set; }
	}

	public class HyperCubeMeasureDef
	{
		public string LibraryId { get; set; }
		public HyperCubeMeasureqDef Def { get; set; }
		public SortCriteria SortBy { get; set; }
	}

	public class PositionMark
	{
		public string DimName { get; set; }
		public IEnumerable<int> ElemNo { get; set; }
		public IEnumerable<string> ElemValues { get; set; }
	}

	public class ExpansionData
	{
		public bool Expanded { get; set; }
		public PositionMark Pos { get; set; }
	}

	public class NxPage
	{
		public int Left { get; set; }
		public int Top { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public class HyperCubeDef
	{
		public int SortbyYValue { get; set; }
		public NxHypercubeMode Mode { get; set; }
		public IEnumerable<HyperCubeDimensionDef> Dimensions { get; set; }
		public IEnumerable<HyperCubeMeasureDef> Measures { get; set; }
		public IEnumerable<int> InterColumnSortOrder { get; set; }
		public int NoOfLeftDims { get; set; }
		public bool SuppressMissing { get; set; }
		public bool SuppressZero { get; set; }
		public bool ShowTotalsAbove { get; set; }
		public bool IndentMode { get; set; }
		public int PseudoDimPos { get; set; }
		public IEnumerable<ExpansionData> ExpansionState { get; set; }
		public IEnumerable<NxPage> InitialDataFetch { get; set; }
	}

	public class Size
	{
		public int cx { get; set; }
		public int cy { get; set; }
	}

	/// <summary>A hypercube dimension's fields (several for a drill-down group) and the one it shows.</summary>
	public class NxDimensionInfo
	{
		public IEnumerable<string> GroupFieldDefs { get; set; }
		public int GroupPos { get; set; }
	}

	public class HyperCube
	{
		public Size Size { get; set; }
		public IEnumerable<NxDimensionInfo> DimensionInfo { get; set; }
	}

	/// <summary>One of a field's values: its element number, text and number (NaN for text only).</summary>
	public class NxCell
	{
		public int ElemNumber { get; set; }
		public string Text { get; set; }
		public double Num { get; set; }
	}

	public class FieldInTableData
	{
		public string Name { get; set; }
		public IEnumerable<string> Tags { get; set; }
	}

	/// <summary>A table of the app's data model and its fields.</summary>
	public class TableRecord
	{
		public string Name { get; set; }
		public IEnumerable<FieldInTableData> Fields { get; set; }
	}

	/// <summary>A master measure of the app's library.</summary>
	public class MasterMeasure
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string Def { get; set; }
		public string FormatString { get; set; }
	}

	/// <summary>A master dimension of the app's library: one field, or a drill-down group of several.</summary>
	public class MasterDimension
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public IEnumerable<string> FieldDefs { get; set; }
		public IEnumerable<string> FieldLabels { get; set; }
	}

	public class Rect
	{
		public int Left { get; set; }
		public int Top { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public class NxPivotDimensionCell
	{
		public string Text { get; set; }
		public int ElemNo { get; set; }
		public double Value { get; set; }
		public bool CanExpand { get; set; }
		public bool CanCollapse { get; set; }
		public NxDimCellType Type { get; set; }
		public IEnumerable<NxPivotDimensionCell> SubNodes { get; set; } = new NxPivotDimensionCell[0];
	}

	public class NxPivotValuePoint
	{
		public string Text { get; set; }
		public double Num { get; set; }
	}

	public class NxPivotPage
	{
		public IEnumerable<NxPivotDimensionCell> Left { get; set; }
		public IEnumerable<NxPivotDimensionCell> Top { get; set; }
		public IEnumerable<IEnumerable<NxPivotValuePoint>> Data { get; set; }
		public Rect Area { get; set; }
	}

	public class GenericObjectProperties
	{
		public NxInfo Info { get; set; }
	}

	public class GenericObject : IDisposable
	{
		public string Id { get; protected set; }
		public virtual void Dispose() { }
	}

	public interface Field : IDisposable
	{
		bool LowLevelSelect(IEnumerable<int> values, bool toggleMode, bool softLock = false);
		bool Clear();
		IEnumerable<NxCell> GetValues();
	}

	public interface IApp : IDisposable
	{
		GenericObject CreateGenericSessionObject(GenericObjectProperties properties);
		bool DestroyGenericSessionObject(string id);
		Field GetField(string fieldName, string stateName = null);
		IEnumerable<TableRecord> GetTablesAndKeys();
		IEnumerable<MasterMeasure> GetMasterMeasures();
		IEnumerable<MasterDimension> GetMasterDimensions();
	}

	/// <summary>Where an engine is: its address and the HTTP headers (e.g. a bearer token) its connection sends.</summary>
	public interface ILocation
	{
		IDictionary<string, string> CustomHttpHeaders { get; }
		IApp App(string appId);
	}

	public static class Location
	{
		public static ILocation FromUri(Uri uri)
		{
			return new EngineLocation(uri);
		}

		private class EngineLocation : ILocation
		{
			private readonly Uri _uri;

			internal EngineLocation(Uri uri)
			{
				_uri = uri;
			}

			public IDictionary<string, string> CustomHttpHeaders { get; } = new Dictionary<string, string>();

			/// <summary>
			/// Opens the engine's WebSocket for the app (/app/{id}, ws or wss as the address is http or https); an engine
			/// that can't be reached throws the socket's error.
			/// </summary>
			public IApp App(string appId)
			{
				var uri = new UriBuilder(_uri) { Scheme = _uri.Scheme == "https" || _uri.Scheme == "wss" ? "wss" : "ws", Path = "/app/" + Uri.EscapeDataString(appId ?? "") }.Uri;
				using (var socket = new ClientWebSocket())
				{
					foreach (var header in CustomHttpHeaders)
						socket.Options.SetRequestHeader(header.Key, header.Value);
					socket.ConnectAsync(uri, CancellationToken.None).GetAwaiter().GetResult();
					socket.Abort();
				}
				throw new NotSupportedException("The Qlik engine at " + uri + " answered, but this stand-in for the engine API speaks none of its protocol.");
			}
		}
	}
}
