#pragma warning disable CA1307
#pragma warning disable CA1310
#pragma warning disable CA2100
using System;
using Tuple = System.Tuple;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Principal;

using TalmeVio.Data.Access;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.AnalysisServices.Dax;
using TalmeVio.Xml;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// This is the High level base class for SSAS data accessors
	/// </summary>
	public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor
	{
		#region Connections

		/// <summary>
		/// Execute multiple queries at once
		/// </summary>
		/// <param name="multiQuery">A query with multiple sub-queries, the result of each handled by a different <see cref="RowsetReaderHandler"/></param>
		/// <param name="multiHander">A handler of a set of resultsets</param>
		protected virtual void ExecuteMultiQueryReader(MultitpleResultsetQuery multiQuery, MultipleRowsetReaderHandler multiHander)
		{
			// A single query skips the concatenation below and goes through the ordinary
			// single-query path with its own handler.
			if (multiQuery.Queries.Length == 1)
			{
				// If only one query then execute it directly
				ExecuteQueryReader(multiQuery.Queries[0], multiHander.Handlers[0]);
				return;
			}

			StringBuilder daxQuery = new StringBuilder(1024);
			RowsetReaderHandler[] newHandlers = new RowsetReaderHandler[multiQuery.Queries.Length];

			for (int i = 0; i < multiQuery.Queries.Length; ++i)
			{
				TabularReport query = (TabularReport)multiQuery.Queries[i];
				RowsetReaderHandler subHandler = multiHander.Handlers[i];

				// The generator may replace the handler passed by ref, so the handler stored for
				// each query is the one it returns, not the original.
				string dax = DaxGenerator.GenerateDax(this, query, ref subHandler);

				// Each query is followed by a blank line so the sub-queries reach the server as
				// one batch in the same order as the handlers.
				daxQuery.Append(dax + Environment.NewLine + Environment.NewLine);
				newHandlers[i] = subHandler;
			}

			MultipleRowsetReaderHandler newHander = new MultipleRowsetReaderHandler(newHandlers);

			// The whole batch runs on the first query's connection, so every query in a
			// multi-query is expected to share that connection.
			ExecuteQueryReader(multiQuery.Queries[0].Connection, daxQuery.ToString(), newHander);
		}
		#endregion

		#region Metadata


		/// <summary>
		/// Rebuild the given report from its connection
		/// </summary>
		/// <param name="Report"></param>
		public void RebuildReport(TabularReport Report)
		{
			foreach (ColumnCollection cols in Report.ColumnSets)
			{
				// Walks backwards so that removing a column whose metadata no longer exists does
				// not shift the indexes of columns still to be visited.
				for (int i = cols.Count - 1; i >= 0; i--)
				{
					try
					{
						RebuildColumn(Report.Connection, cols[i]);
					}
					catch (MetadataException)
					{
						// A column that cannot be rebuilt from the server is dropped from the
						// report rather than failing the whole rebuild; any other exception still
						// propagates.
						cols.RemoveAt(i);
					}
				}
			}
		}



		/// <summary>
		/// Create a new column with all metadata elements filled in
		/// </summary>
		public HierarchyColumn InitTableHierarchyColumn(Connection Conn, string TableName, string Hierarchy)
		{
			HierarchyColumn result = new HierarchyColumn(TableName, Hierarchy);

			// Levels are sorted numerically by level number before being added, so drill levels
			// run top to bottom; sorting the text would put level 10 before level 2.
			foreach (Dictionary<string, string> lvl in GetTableHierarchyLevels(Conn, TableName, Hierarchy).OrderBy(lvl => int.Parse(lvl["CALROTIA_TABLEHIERLVL_NUMBER"])))
			{
				HierarchyColumn.HierarchyLevel pullLevel = InitTableHierarchyColumnDrilledLevel(Conn, TableName, Hierarchy, lvl["CALROTIA_TABLEHIERLVL_NAME"]);
				result.DrillLevels.Add(pullLevel);
			}

			// Rebuilding the hierarchy also rebuilds every drill level just added, so the levels'
			// caption and type are refreshed a second time here.
			RebuildColumn(Conn, result);
			return result;
		}

		/// <summary>
		/// Create a new level with all metadata elements filled in
		/// </summary>
		public LevelColumn InitTableLevelColumn(Connection Conn, string TableName, string Hierarchy, string LevelName)
		{
			LevelColumn Level = new LevelColumn(TableName, Hierarchy, LevelName);

			RebuildColumn(Conn, Level);

			return Level;
		}

		/// <summary>
		/// Create a new level with all metadata elements filled in, with suitable data type set and drilldown to enable
		/// </summary>
		public HierarchyColumn.HierarchyLevel InitTableHierarchyColumnDrilledLevel(Connection Conn, string TableName, string Hierarchy, string Level)
		{
			LevelColumn Lvl = InitTableLevelColumn(Conn, TableName, Hierarchy, Level);
			Dictionary<string, string> lvlProps = GetTableHierarchyLevel(Conn, TableName, Hierarchy, Level);
			
			// The level's data type comes from the underlying column the level is built on, not
			// from the level row itself.
			HierarchyColumn.HierarchyLevel result = new HierarchyColumn.HierarchyLevel(TalmeVio.Data.Properties.Column.GetDataType(GetTableColumnProp(Conn,TableName, lvlProps["CALROTIA_TABLEHIERLVL_COLUMN"], "CALROTIA_COLUMN_DATATYPE")), Lvl);
			
			return result;
		}

		/// <summary>
		/// Rebuild the KpiPart part of the column
		/// </summary>
		public KpiPart InitTableKpiPart(Connection Conn, string TableName, string ColumnName, KpiParts Part)
		{
			// KPI parts are matched on the enum's integer value as text, because the metadata rows
			// hold every property as a string.
			string strPart = ((int)Part).ToString();
			Dictionary<string, string> partProps = GetTableKpiParts(Conn, TableName, ColumnName).FirstOrDefault(part => part["CALROTIA_TABLEKPI_PART"] == strPart);
			if (partProps == null)
				throw new MetadataException("Could not find kpi part " + TableName + "-" + ColumnName + "-" + Part.ToString());
			// The matching row names the table and column that actually hold this part, which may
			// differ from the KPI's own table and column.
			return InitTableKpiPart(Conn, partProps["CALROTIA_TABLEKPI_TABLENAME"], partProps["CALROTIA_TABLEKPI_COLUMNNAME"]);
		}

		/// <summary>
		/// Rebuild the KpiPart part of the column
		/// </summary>
		public KpiPart InitTableKpiPart(Connection Conn, string TableName, string ColumnName)
		{
			KpiPart Kpi = new KpiPart(TableName, ColumnName);

			RebuildColumn(Conn, Kpi);

			return Kpi;
		}


		/// <summary>
		/// Retrieve a column and intialise it with values from the cube metadata
		/// </summary>
		/// <param name="Conn">Where to get the metadata from</param>
		/// <param name="TableName">The table the column is from</param>
		/// <param name="ColumnName">The column name from the metadata</param>
		/// <returns></returns>
		public Column InitTableColumn(Connection Conn, string TableName, string ColumnName)
		{
			Dictionary<string, string> col = GetTableColumn(Conn, TableName, ColumnName);

			return InitTableColumn(Conn, col);
		}

		/// <summary>
		/// Retrieve a column and intialise it with values from the cube metadata
		/// </summary>
		/// <param name="Conn">Where to get the metadata from</param>
		/// <param name="TableAndColumnName">The combined table and column name from the metadata</param>
		/// <returns></returns>
		public Column InitTableColumn(Connection Conn, string TableAndColumnName)
		{
			Dictionary<string, string> col = GetTableColumn(Conn, TableAndColumnName);

			return InitTableColumn(Conn, col);
		}
		#endregion

		#region Metadata rebuilding
		/// <summary>
		/// Chooses the column class from the usage code in the metadata row; a usage other than
		/// attribute, measure or KPI throws NotImplementedException.
		/// </summary>
		protected virtual Column InitTableColumn(Connection Conn, Dictionary<string, string> col)
		{
			Column Result;
			switch ((TableColumnTypes)Int32.Parse(col["CALROTIA_COLUMN_USAGE"]))
			{
				case TableColumnTypes.Standard:
					Result = new TableColumn(col["CALROTIA_TABLE_NAME"], col["CALROTIA_COLUMN_NAME"]);
					break;
				case TableColumnTypes.Measure:
					Result = new Measure(col["CALROTIA_TABLE_NAME"], col["CALROTIA_COLUMN_NAME"]);
					break;
				case TableColumnTypes.Kpi:
					Result = new KpiPart(col["CALROTIA_TABLE_NAME"], col["CALROTIA_COLUMN_NAME"]);
					break;
				default:
					throw new NotImplementedException();
			}

			RebuildColumn(Conn, Result);

			return Result;
		}

		/// <summary>
		/// Rebuild the given column from its connection
		/// </summary>
		/// <param name="Conn"></param>
		/// <param name="col"></param>
		public void RebuildColumn(Connection Conn, Column col)
		{
			// The order of these type checks matters if any of these classes derive from one
			// another, since the first matching branch wins and the rest are skipped.
			if (col is TableColumn)
			{
				TableColumn TableColumn = (TableColumn)col;
				Dictionary<string, string> Props = GetTableColumn(Conn, TableColumn.TableName, TableColumn.ColumnName);
				TableColumn.Caption = Props["CALROTIA_COLUMN_CAPTION"];
				TableColumn.DisplayFolder = Props["CALROTIA_COLUMN_DISPLAYFOLDER"];
				TableColumn.DataType = TalmeVio.Data.Properties.Column.GetDataType(Props);
				TableColumn.Index = int.Parse(Props["CALROTIA_COLUMN_INDEX"]);
			}
			else if (col is LevelColumn)
			{
				LevelColumn Level = (LevelColumn)col;
				Dictionary<string, string> Props = GetTableHierarchyLevel(Conn, Level.TableName, Level.HierarchyName, Level.LevelName);
				Level.ColumnName = Props["CALROTIA_TABLEHIERLVL_COLUMN"];
				Level.Caption = Props["CALROTIA_TABLEHIERLVL_CAPTION"];
				Level.LevelNumber = int.Parse(Props["CALROTIA_TABLEHIERLVL_NUMBER"]);
				// A level's sort index is its level number, not the column index, so levels keep
				// their place in the hierarchy.
				Level.Index = Level.LevelNumber;

				Dictionary<string, string> colprops = GetTableColumn(Conn, Level.TableName, Level.ColumnName);
				Level.DataType = TalmeVio.Data.Properties.Column.GetDataType(colprops);
			}
			else if (col is HierarchyColumn)
			{
				HierarchyColumn HQC = (HierarchyColumn)col;
				Dictionary<string, string> Props = GetTableHierarchy(Conn, HQC.TableName, HQC.HierarchyName);
				HQC.Caption = Props["CALROTIA_TABLEHIER_CAPTION"];
				HQC.DisplayFolder = Props["CALROTIA_TABLEHIER_DISPLAYFOLDER"];
				// A hierarchy spans several columns, so it has no single data type of its own.
				HQC.DataType = DataTypes.Other;
				HQC.Index = int.Parse(Props["CALROTIA_TABLEHIER_INDEX"]);

				foreach (var ld in HQC.DrillLevels)
				{
					RebuildColumn(Conn, ld.Column);
				}
			}
			else if (col is Measure)
			{
				Measure mc = (Measure)col;
				// A measure restored with only a caption has its column name looked up by matching
				// that caption among the table's measures; if no caption matches, a
				// MetadataException is raised.
				if (mc.ColumnName == null && mc.Caption != null)
				{
					// Convert from the stored encoding to the server encoding
					var measureProps = GetMeasureProps(Conn, FixMemberName(mc.Caption, GetCubeProp(Conn, "CALROTIA_MEASURES_HIERARCHY_UNIQUE_NAME")));

					// Get the real column name eg [Measures].[Sales] -> Sales
					var realMeasure = this.GetTableColumns(Conn, mc.TableName, true, TableColumnTypes.Measure).FirstOrDefault(c => c["CALROTIA_COLUMN_CAPTION"] == mc.Caption);
					if (realMeasure == null)
						throw new MetadataException("Could not find the measure " + mc.Caption);

					mc.ColumnName = realMeasure["CALROTIA_COLUMN_NAME"];

				}

				Dictionary<string, string> Props = GetTableColumn(Conn, mc.TableName, mc.ColumnName);
				mc.Caption = Props["CALROTIA_COLUMN_CAPTION"];
				mc.DisplayFolder = Props["CALROTIA_COLUMN_DISPLAYFOLDER"];
				mc.DataType = TalmeVio.Data.Properties.Column.GetDataType(Props);
				mc.Index = int.Parse(Props["CALROTIA_COLUMN_INDEX"]);
			}
			else if (col is MetricColumn)
			{
				MetricColumn mc = (MetricColumn)col;
				Dictionary<string, string> Props = GetTableColumn(Conn, mc.TableName, mc.ColumnName);

				// The metadata row is turned into a fresh column only to copy its aggregation
				// settings; the cast throws if that column is not a metric column.
				MetricColumn source = (MetricColumn)this.InitTableColumn(Conn, Props);

				mc.DefaultAggregation = source.DefaultAggregation;
				mc.SupportedAggregations = source.SupportedAggregations;

				mc.DisplayFolder = Props["CALROTIA_COLUMN_DISPLAYFOLDER"];
				// Metric and aggregation values are always reported as floating point, whatever
				// the source column's type.
				mc.DataType = DataTypes.Numeric;
				mc.Index = int.Parse(Props["CALROTIA_COLUMN_INDEX"]);
			}
			else if (col is ColumnAggregation)
			{
				ColumnAggregation mc = (ColumnAggregation)col;
				Dictionary<string, string> Props = GetTableColumn(Conn, mc.TableName, mc.ColumnName);

				// Aggregation is held in report

				col.DisplayFolder = Props["CALROTIA_COLUMN_DISPLAYFOLDER"];
				col.DataType = DataTypes.Numeric;
				col.Index = int.Parse(Props["CALROTIA_COLUMN_INDEX"]);

			}
			else if (col is KpiPart)
			{
				KpiPart kpi = (KpiPart)col;

				// The KPI part is found by scanning every KPI part of the model for a matching
				// table and column pair.
				Dictionary<string, string> partProps = GetKpiParts(Conn).FirstOrDefault(part => part["CALROTIA_TABLEKPI_TABLENAME"] == kpi.TableName && part["CALROTIA_TABLEKPI_COLUMNNAME"] == kpi.ColumnName);
				if (partProps == null)
					throw new MetadataException("Could not find Kpi " + kpi.TableName + "-" + kpi.ColumnName);

				kpi.Part = (KpiParts)Int32.Parse(partProps["CALROTIA_TABLEKPI_PART"]);
				kpi.Caption = partProps["CALROTIA_TABLEKPI_CAPTION"];
				kpi.DisplayFolder = partProps["CALROTIA_TABLEKPI_DISPLAYFOLDER"];
				kpi.DataType = DataTypes.Numeric;
			}
		}
		#endregion

		#region OlapMetadata
		protected XmlDocument GetCsdlMetadata(Connection Conn)
		{
			XmlDocument Result;

			PolicyItem policy = GetCachePolicy(Conn, Schemas.Csdl);
			// CSDL metadata is cached per connection under the user cache and the cache policy for
			// that schema; only a cache miss goes to the server.
			if (!_UserCache.TryGetValues(Conn, Schemas.Csdl, policy, out Result))
			{
				var restrictions = new List<Tuple<string, object>>();
				restrictions.Add(Tuple.Create<string, object>("CATALOG_NAME", Conn.Database.Value));  // we need a database
				// The perspective restriction is added only when the cube has a base cube name,
				// meaning the named cube is a perspective rather than the model itself.
				if (!StringExtensions.IsNullOrEmpty(Conn.Cube.Value))
				{
					string value = null;
					if (GetCubeProps(Conn).TryGetValue("BASE_CUBE_NAME", out value) && !StringExtensions.IsNullOrEmpty(value))
						restrictions.Add(Tuple.Create<string, object>("PERSPECTIVE_NAME", Conn.Cube.Value));  // but a cube is ideal
				}

				var serverVersion = GetServerVersion(Conn);

				// Newer servers are asked for a newer CSDL version; older than both thresholds
				// sends no version restriction at all.
				if (serverVersion >= SqlServer2014)
				{
					restrictions.Add(Tuple.Create<string, object>("VERSION", "2.0"));
				}
				else if (serverVersion >= SqlServer2012SP1)
				{
					restrictions.Add(Tuple.Create<string, object>("VERSION", "1.1"));
				}

				string orig = RetrieveOlapRowset(Conn, "DISCOVER_CSDL_METADATA", restrictions.ToArray())[0]["METADATA"];
				// The raw metadata text is passed through the unicode fixer before XML parsing,
				// since LoadXml throws on characters it cannot accept.
				string xml = Validation.FixUnicode(orig);

				Result = new XmlDocument();
				Result.LoadXml(xml);

				base.TryCacheOlapRowset(Conn, Schemas.Csdl, Result);
			}
			return Result;
		}
		#endregion

		#region Dax functions
		/// <summary>
		/// Convert the value (double, int, string or Date) to a valid Dax text string
		/// </summary>
		/// <param name="value"></param>
		/// <param name="dt"></param>
		/// <returns></returns>
		public static string ToDaxString(object value, DataTypes dt)
		{
			if (value == null)
				return "Blank()";

			// The value is cast directly to the type the data type implies, so a mismatched value
			// such as an int with Float throws InvalidCastException.
			switch (dt)
			{
				case DataTypes.Numeric:
					return ToDaxString((double)value);
				case DataTypes.DateTime:
					return ToDaxString((DateTime)value);
				case DataTypes.Boolean:
					return ToDaxString((bool)value);
				default:
					return ToDaxString((string)value);
			}
		}

		/// <summary>
		/// Convert the value (double, int, string or Date) to a valid Dax text string
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToDaxString(object value)
		{
			if (value == null)
				return "Blank()";
			if (value is string)
				return ToDaxString((string)value);
			if (value is double)
				return ToDaxString((double)value);
			if (value is int)
				return ToDaxString((int)value);
			if (value is DateTime)
				return ToDaxString((DateTime)value);
			if (value is bool)
				return ToDaxString((bool)value);

			// Any other type is written as a quoted string of its ToString result.
			return ToDaxString(value.ToString());
		}

		/// <summary>
		/// Make a valid DAX string literal from the given string, using double quotes
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToDaxString(string value)
		{
			if (value == null)
				return "Blank()";
			// DAX escapes a double quote inside a string by doubling it, for example He said "hi"
			// becomes "He said ""hi""".
			return "\"" + value.Replace("\"", "\"\"") + "\"";
		}

		public static string ToDaxString(int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static string ToDaxString(double value)
		{
			// Invariant culture keeps the decimal point as a dot, for example 1234.5 stays 1234.5
			// rather than 1234,5 under some cultures.
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static string ToDaxString(bool value)
		{
			// This yields True or False, which DAX accepts as boolean literals.
			return value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Make a valid DAX DateTime literal from the given DateTime
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToDaxString(DateTime value)
		{
			string result = "Date(" + value.Year.ToString(CultureInfo.InvariantCulture)
				+ "," + value.Month.ToString(CultureInfo.InvariantCulture)
				+ "," + value.Day.ToString(CultureInfo.InvariantCulture) + ")";
			// The time part is added only when non-zero, for example 2020-03-05 14:30:00 becomes
			// Date(2020,3,5) + Time(14,30,0); milliseconds are always dropped.
			if (value.Hour != 0 || value.Minute != 0 || value.Second != 0)
				result += " + Time(" + value.Hour.ToString(CultureInfo.InvariantCulture) + "," + value.Minute.ToString(CultureInfo.InvariantCulture) + "," + value.Second.ToString(CultureInfo.InvariantCulture) + ")";
			return result;
		}

		#region Nullables
		/// <summary>
		/// Convert a nullable integer into DAX format
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToDaxString(int? value)
		{
			return value == null ? "Blank()" : ToDaxString(value.Value);
		}

		/// <summary>
		/// Convert a nullable double into DAX format
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToDaxString(double? value)
		{
			return value == null ? "Blank()" : ToDaxString(value.Value);
		}

		/// <summary>
		/// Convert a nullable bool into DAX format
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToDaxString(bool? value)
		{
			return value == null ? "Blank()" : ToDaxString(value.Value);
		}

		/// <summary>
		/// Convert a nullable DateTime into DAX format
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string ToDaxString(DateTime? value)
		{
			return value == null ? "Blank()" : ToDaxString(value.Value);
		}

		#endregion
		#endregion

		#region Expression handling
		/// <summary>
		/// Take a string that came from an MdxCaption and turn it back into a value. Required for filtering
		/// </summary>
		/// <param name="partValue"></param>
		/// <param name="dt"></param>
		/// <param name="throwOnException"></param>
		/// <returns></returns>
		public static object FromDaxCaption(string partValue, DataTypes dt, bool throwOnException = true)
		{
			try
			{
				if (partValue == null)
					return null;

				switch (dt)
				{
					case DataTypes.Numeric:
						// An empty caption for a number, date or boolean means no value; for any
						// other type the empty string is returned unchanged.
						if (partValue == "")
							return null;
						return double.Parse(partValue, CultureInfo.InvariantCulture);
					case DataTypes.DateTime:
						if (partValue == "")
							return null;

						DateTime result;
						// The exact ISO-like pattern is tried first, then a general
						// invariant-culture parse as a fallback.
						if (!DateTime.TryParseExact(partValue, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) && !DateTime.TryParse(partValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
						{
							throw new ArgumentException("Could not parse " + partValue + " as a DateTime");
						}
						return result;
					case DataTypes.Boolean:
						if (partValue == "")
							return null;
						return bool.Parse(partValue);
					default:
						return partValue;
				}
			}
			catch
			{
				// With throwOnException false any parse failure yields null, so callers cannot
				// tell a bad caption from a missing value.
				if (throwOnException)
					throw;
				return null;
			}
		}

		/// <summary>
		/// implement MdxObjConversion.ToMdxCaption
		/// </summary>
		/// <param name="value"></param>
		/// <param name="dt"></param>
		/// <returns></returns>
		public String ToMdxCaption(object value, DataTypes dt)
		{
			if (value == null)
				return null;

			switch (dt)
			{
				case DataTypes.Numeric:
					var f = value as IFormattable;
					if (f == null)
						return value.ToString();
					// Captions use the accessor's current culture, unlike the DAX literals which
					// are always invariant, so the two formats can differ.
					return f.ToString(null, CurrentCulture);
				case DataTypes.DateTime:
					DateTime d;
					if (value is DateTime)
					{
						d = (DateTime)value;
					}
					else if (value is Double)
					{
						var dbl = (double)value;
						// A double for a date column is read as an OLE Automation date, where 1.0
						// is 31 December 1899.
						d = DateTime.FromOADate(dbl);
					}
					else if (value is string)
						return (string)value;
					else
						throw new NotImplementedException("Unknown DateTime data format");

					// Only the short date pattern is used, so any time of day is left out of the
					// caption.
					return d.ToString(CurrentCulture.DateTimeFormat.ShortDatePattern, CurrentCulture);
				case DataTypes.Boolean:
					bool b;
					if (value is bool)
					{
						b = (bool)value;
					}
					else
						return value.ToString();

					return b.ToString(CurrentCulture);
				default:
					return value.ToString();
			}
		}


		#endregion

		#region Session Calculation Handling

		/// <summary>
		/// Register the given session level measure (SessionDaxMeasure) into the server. Throws an error if the object already exists (compare to alter object)
		/// </summary>
		/// <param name="Conn">The connection</param>
		/// <param name="Measure">The Measure to be sent to the server</param>
		public void RegisterCalcDaxMeasure(Connection Conn, SessionDaxMeasure Measure)
		{
			RegisterCalcDaxMeasure(Conn, Measure, false, false);
		}

		/// <summary>
		/// Register the given session level measure (SessionDaxMeasure) into the server. Drops the object first if it has already been created and DropIfExists is set, using the given IgnoreDropErrors to control error checking
		/// </summary>
		/// <param name="Conn">The connection</param>
		/// <param name="Measure">The Measure to be sent to the server</param>
		/// <param name="DropIfExists">Whether to drop the object before creating it</param>
		/// <param name="IgnoreDropErrors">Whether to suppress errors when dropping calc object (which could alternatively be caused by the create instruction itself)</param>
		protected void RegisterCalcDaxMeasure(Connection Conn, SessionDaxMeasure Measure, bool DropIfExists, bool IgnoreDropErrors)
		{
			string ColumnName = GetMeasureColumnName(Conn, Measure);

			// The formula is appended directly after the name, so it is expected to begin with the
			// separator and expression, such as " = SUM(...)".
			MdxInstruction RegisterInstruction = new MdxInstruction("Create Session Measure " + ColumnName + Measure.Formula);

			MdxInstruction DropInstruction = DropIfExists ? new MdxInstruction("Drop Measure " + ColumnName) : null;

			RegisterCalcObject(Conn, ColumnName, RegisterInstruction, DropInstruction, DropIfExists, IgnoreDropErrors, MdxObjectTypes.DaxMeasure, Measure);
		}

		/// <summary>
		/// Unregister the given session level measure (SessionDaxMeasure) from the server.
		/// </summary>
		/// <param name="Conn">The connection</param>
		/// <param name="Measure">The Measure to be sent to the server</param>
		/// <param name="IgnoreErrors">Whether to suppress errors when dropping calc object</param>
		public void UnregisterCalcDaxMeasure(Connection Conn, SessionDaxMeasure Measure, bool IgnoreErrors)
		{
			string ColumnName = GetMeasureColumnName(Conn, Measure);

			MdxInstruction DropInstruction = new MdxInstruction("Drop Measure " + ColumnName);

			UnregisterCalcObject(Conn, ColumnName, DropInstruction, IgnoreErrors, MdxObjectTypes.DaxMeasure);
		}

		protected string GetMeasureColumnName(Connection Conn, SessionDaxMeasure Measure)
		{
			string table = GetTableProp(Conn, Measure.Table, "CALROTIA_TABLE_QUERY_NAME_UD");
			// The name is qualified by the cube in brackets, for example [Model].[Sales], so
			// create and drop refer to the same object.
			return "[" + Conn.Cube?.ToString() + "]." + GetColumnQueryName(table, Measure.Caption, TableColumnTypes.Measure);
		}

		#endregion

		#region IDataAccessor Implementation
		Action<Dimension> IDataAccessor.OnInvalidDimension { get => base.OnInvalidDimension; set => base.OnInvalidDimension = value; }
		Action<Member> IDataAccessor.OnInvalidMember { get => base.OnInvalidMember; set => base.OnInvalidMember = value; }
		Action<Level> IDataAccessor.OnInvalidLevel { get => base.OnInvalidLevel; set => base.OnInvalidLevel = value; }
		Action<Kpi> IDataAccessor.OnInvalidKpi { get => base.OnInvalidKpi; set => base.OnInvalidKpi = value; }
		event EventHandler<EventArgsWithReturnValue<QueryReaderHandler, QueryReaderHandler>> IDataAccessor.BeforeMultidimensionalQueryConvertedToRelational
		{
			add => base.BeforeMultidimensionalQueryConvertedToRelational += value;
			remove => base.BeforeMultidimensionalQueryConvertedToRelational -= value;
		}
		event EventHandler<EventArgs<List<List<MemberInfoList>>>> IDataAccessor.AfterMultidimensionalQueryConvertedToRelational
		{
			add => base.AfterMultidimensionalQueryConvertedToRelational += value;
			remove => base.AfterMultidimensionalQueryConvertedToRelational -= value;
		}


		#endregion

		#region Utility Structures
		/// <summary>
		/// Hold a lock on an object, impersonating the given identity while locked if it differs from the current user
		/// </summary>
		private struct ConnectionLocker : IDisposable
		{
			private readonly bool _taken;
			private readonly object _lockable;
			private readonly WindowsImpersonationScope _ctx;

			internal ConnectionLocker(object lockable, WindowsIdentity ident)
			{
				_taken = false;
				_lockable = lockable;
				Monitor.Enter(_lockable, ref _taken);
				try
				{
				bool isCurrentUser;
				if (ident == null)
				{
					isCurrentUser = true;
				}
				else
				{
					using (WindowsIdentity current = WindowsIdentity.GetCurrent())
					{
						// Users are compared by security identifier; a null identity means stay as
						// the current user.
						isCurrentUser = current.User == ident.User;
					}
				}

				if (!isCurrentUser)
				{
					_ctx = WindowsImpersonationScope.Impersonate(ident);
					return;
				}
				_ctx = null;
				}
				catch
				{
					if (_taken)
						Monitor.Exit(_lockable);
					throw;
				}
			}

			public void Dispose()
			{
				_ctx?.Dispose();
				if (_taken)
					Monitor.Exit(_lockable);
			}
		}

		/// <summary>
		/// Represent a connection to the OLAP server 
		/// </summary>
		protected internal partial class LessSpecificConnection : IDisposable
		{
			protected DataAccessorBase _da;
			protected Connection _originalConnection;
			protected string _originalUsage;

			/// <summary>
			/// The new connection object
			/// </summary>
			public Connection Connection { get; private set; }

			/// <summary>
			/// Create a strip-mined connection from the given connection removing database, cube or both
			/// </summary>
			/// <param name="da"></param>
			/// <param name="conn">The connection to strip-mine</param>
			/// <param name="clearDatabase">Whether to clear the database name</param>
			/// <param name="clearCube">Whether to clear the cube name</param>
			/// <param name="newSession">Whether to use a new session id</param>
			public LessSpecificConnection(DataAccessorBase da, Connection conn, bool clearDatabase, bool clearCube, bool newSession)
			{
				_da = da;
				_originalConnection = conn;

				Connection = CreateLessSpecificConnection(conn, clearDatabase, clearCube, newSession);
				// The connection's previous usage marker is kept before it is overwritten.
				Connection.Properties.TryGetValue("CALROTIA_USAGE", out _originalUsage);
				Connection.Properties["CALROTIA_USAGE"] = "LessSpecificConnection"; //  Good to signal that the connection no longer refers to the cube etc
			}

			/// <summary>
			/// Create a new connection from the given connection removing database, cube or both
			/// </summary>
			/// <param name="Conn">The existing connection</param>
			/// <param name="clearDatabase">Whether to clear the database name</param>
			/// <param name="clearCube">Whether to clear the cube name</param>
			/// <param name="newSession">Whether to use a new session id</param>
			/// <returns></returns>
			private Connection CreateLessSpecificConnection(Connection Conn, bool clearDatabase, bool clearCube, bool newSession)
			{
				Connection NewConnection = new Connection();
				// Copying first and then setting only the cleared fields keeps every other
				// connection setting unchanged.
				NewConnection.CopyFrom(Conn);

				if (clearDatabase)
					NewConnection.Database = new StringVariable((string)null);
				if (clearCube)
					NewConnection.Cube = new StringVariable((string)null);

				NewConnection.UserID = Conn.UserID;
				NewConnection.Password = Conn.Password;

				// Use unique session ids per connection, if required
				NewConnection.SessionID = (newSession) ? Guid.NewGuid().ToString() : Conn.SessionID;

				_da.CopyLessSpecificConnectionSettings(Conn, NewConnection);

				return NewConnection;
			}
		}
		#endregion
	}
}
