/*
 * Adapts the ADOMD accessor to the Power BI XMLA provider. The connection string carries the
 * database ID as Catalog and the security token as Password. When a connection opens with a cube,
 * the unique name of its measures hierarchy is cached in the connection properties. Member fixups
 * and query execution read that cached name to recognise measures: empty member captions take
 * MEMBER_NAME, and empty axis captions take MEASURE_CAPTION.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	/// <summary>
	/// Accessors for the Power BI (ADOMD) XMLA provider.
	/// This is only (so far) used to access the enterprise gateway tokens.
	/// </summary>
	public class PowerBIDataAccessor : AdomdDataAccessor
	{
		public PowerBIDataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

		#region Overrides
		/// <summary>
		/// Override this to return the required resource identifier for your AAD instance.
		/// </summary>
		public override string GetSecurityTokenResource(Connection Conn)
		{
			return "https://analysis.windows.net/powerbi/api";
		}

		public override string GetAdomdConnectionString(Connection Conn)
		{
			//XL3-1098 The PowerBI provider expects the DatabaseID and not the name for the Catalog property
			string? catalog = null;

			// The original Catalog is saved first. If a database is set, its ID is looked up once
			// through GetCatalogProps, cached under XL3_DATABASE_ID and placed in Catalog while
			// the base builds the string. For example, Catalog "Sales" with ID "X" yields
			// Catalog=X, and afterwards the property reads "Sales" again when it existed before.
			try
			{
				Conn.Properties.TryGetValue("Catalog", out catalog);
				if (!Conn.Database.Value.IsNullOrEmpty())
				{
					if (!Conn.Properties.TryGetValue("XL3_DATABASE_ID", out string? id))
					{
						Conn.Properties["XL3_DATABASE_ID"] = id = GetCatalogProps(Conn)["DATABASE_ID"];
					}
					Conn.Properties["Catalog"] = id;
				}

				return base.GetAdomdConnectionString(Conn);
			}
			finally
			{
				if (catalog != null)
				{
					Conn.Properties["Catalog"] = catalog;
				}
			}
		}

		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			//Adds the security token and disables Windows integration.
			if (Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string? token))
			{
				TryAddPropToConnectionString(Conn, sb, "Password", token);
				TryAddPropToConnectionString(Conn, sb, "Persist Security Info", "True");
				TryAddPropToConnectionString(Conn, sb, "Impersonation Level", "Impersonate");
			}
			base.AddStandardConnectionProperties(Conn, sb);
		}

		const string MeasuresHierUniqueNameProp = "XL3PowerBIMeasuresHierUN";

		protected override void OnConnectionOpened(Connection Conn, bool newServerSession)
		{
			base.OnConnectionOpened(Conn, newServerSession);

			// The value is set only when a cube is named, and the measure fixups look it up from
			// the properties.
			if (!Conn.Cube.Value.IsNullOrEmpty())
			{
				Conn.Properties[MeasuresHierUniqueNameProp] = GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			}
		}
		#endregion

		#region Fixups for missing columns in schema rowsets

		//Missing Measure CAPTION Fixup.
		protected override string GetFieldCaption(string fieldName)
		{
			// Turns a bracketed name into its last bracket content, e.g. "[Measures].[Sales]"
			// gives "Measures].[Sales" only if the first bracket is used; here LastIndexOf finds the
			// last '[' so it gives "Sales".
			if (fieldName.EndsWith("]"))
			{
				// The substring drops the last '[' and the closing ']'. For "[Measures].[Sales]",
				// Length is 18 and Index is 11, so Substring(12, 5) gives "Sales". Names without a
				// trailing ']' or any '[' go to the base.
				int Index = fieldName.LastIndexOf('[');
				if (Index != -1)
				{
					return fieldName.Substring(Index + 1, fieldName.Length - Index - 2);
				}
			}
			return base.GetFieldCaption(fieldName);
		}

		#endregion

		#region Metadata Fixups

		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			// The base fixups run before the member caption fixup.
			base.FixMetadata(Conn, Schema, Rowset);

			if (Schema == Schemas.Members)
			{
				FixMetadataList(Conn, Rowset, FixMemberMetadata);
			}
		}

		protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
		{
			base.FixMetadata(Conn, Schema, Row);

			if (Schema == Schemas.Members)
			{
				FixMemberMetadata(Conn, Row);
			}
		}

		protected void FixMemberMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			// A caption is filled only for a row of the measures hierarchy whose MEMBER_CAPTION is
			// empty and whose MEMBER_NAME exists and is not empty.
			if (Row["HIERARCHY_UNIQUE_NAME"] == Conn.Properties[MeasuresHierUniqueNameProp]
				&& string.IsNullOrEmpty(Row["MEMBER_CAPTION"])
				&& Row.TryGetValue("MEMBER_NAME", out string? Name)
				&& !string.IsNullOrEmpty(Name))
			{
				Row["MEMBER_CAPTION"] = Name;
			}
		}

		#endregion

		#region Implementation of Measure Captions fixup.

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection? commandProperties = null)
		{
			string? MeasuresLevelUniqueName = null;
			Dictionary<string, string>? MeasureCaptions = null;

			// If any measures exist, the level unique name is taken from the first level of the
			// measures hierarchy, and captions are keyed by measure unique name. ToDictionary
			// throws if two measures share a unique name.
			var Measures = GetMeasures(Conn);
			if (Measures.Any())
			{
				MeasuresLevelUniqueName = GetHierLevels(Conn, Conn.Properties[MeasuresHierUniqueNameProp])[0]["LEVEL_UNIQUE_NAME"];
				MeasureCaptions = Measures.ToDictionary(m => m["MEASURE_UNIQUE_NAME"], m => m["MEASURE_CAPTION"]);
			}

			var measureCaptionReplacingHandler = new MeasureCaptionReplacingQueryReaderHandler(Handler, MeasuresLevelUniqueName, MeasureCaptions);
			base.ExecuteQueryReader(Conn, Mdx, measureCaptionReplacingHandler, commandProperties);
		}

		/// <summary>
		/// Forwards every callback and property to the wrapped handler unchanged, except OnAxes.
		/// </summary>
		private class MeasureCaptionReplacingQueryReaderHandler : QueryReaderHandler
		{
			private QueryReaderHandler _originalHandler;
			private string _measuresLevelUniqueName;
			private Dictionary<string, string> _measureCaptions;

			internal MeasureCaptionReplacingQueryReaderHandler(QueryReaderHandler originalHandler, string measuresLevelUniqueName,
				Dictionary<string, string> measureCaptions)
			{
				_originalHandler = originalHandler;
				_measuresLevelUniqueName = measuresLevelUniqueName;
				_measureCaptions = measureCaptions;
			}

			public override bool ReadAxesInfo => _originalHandler.ReadAxesInfo;

			public override bool ReadAxes => _originalHandler.ReadAxes;

			public override bool ReadAxesFilters => _originalHandler.ReadAxesFilters;

			public override bool ReadCellData => _originalHandler.ReadCellData;

			public override void Cancel()
			{
				_originalHandler.Cancel();
			}

			public override void OnBegin()
			{
				_originalHandler.OnBegin();
			}

			public override void OnFilterAxes(int DimensionIndex, string? UniqueName)
			{
				_originalHandler.OnFilterAxes(DimensionIndex, UniqueName);
			}

			public override void OnBeforeAxesInfo()
			{
				_originalHandler.OnBeforeAxesInfo();
			}

			public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
			{
				_originalHandler.OnAxesInfo(Axis, UniqueName, Properties);
			}

			public override void OnAfterAxesInfo()
			{
				_originalHandler.OnAfterAxesInfo();
			}

			public override void OnBeforeAxes()
			{
				_originalHandler.OnBeforeAxes();
			}

			public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
			{
				// The caption is replaced only when the member is on the measures level, its
				// caption is empty and the map gives a non-empty caption. For example,
				// "[Measures].[Sales]" with an empty caption and a mapped "Total Sales" is
				// forwarded as "Total Sales".
				if (LevelName == _measuresLevelUniqueName
					&& string.IsNullOrEmpty(Caption)
					&& _measureCaptions.TryGetValue(UniqueName, out string? measureCaption)
					&& !string.IsNullOrEmpty(measureCaption))
				{
					Caption = measureCaption;
				}

				_originalHandler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
			}

			public override void OnAfterAxes()
			{
				_originalHandler.OnAfterAxes();
			}

			public override void OnFormatInfo(string defaultFormat, Dictionary<string, string>? measureFormats)
			{
				_originalHandler.OnFormatInfo(defaultFormat, measureFormats);
			}

			public override void OnBeforeCells()
			{
				_originalHandler.OnBeforeCells();
			}

			public override void OnCell(int CellIndex, double? Value, string? FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
			{
				_originalHandler.OnCell(CellIndex, Value, FormatString, Properties);
			}

			public override void OnCell(int CellIndex, string Text, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
			{
				_originalHandler.OnCell(CellIndex, Text, Properties);
			}

			public override void OnCell(int CellIndex, long ErrorNumber, string? ErrorDescription, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
			{
				_originalHandler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
			}

			public override void OnAfterCells()
			{
				_originalHandler.OnAfterCells();
			}

			public override void OnEnd()
			{
				_originalHandler.OnEnd();
			}
		}
		#endregion
	}
}
