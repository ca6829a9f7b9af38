/*
 * Britevio-specific overrides of three shared lookup executors change how fields, columns and
 * measures are resolved. The two tabular executors start from the base class's flags for fields
 * common to every cell. When every flag is set, they force one field back onto the rows, and the
 * tabular one also keeps fields referenced inside toDate formulas on the rows. The tuple-set
 * executor collects DAX colon measures in OnBeginExecuteReader and reuses that map when it builds
 * each selection item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Britevio.QueryExecutors
{
   /// <summary>
   /// Britevio tabular-report lookup that keeps at least one row field and maps columns and measures
   /// to Britevio column types.
   /// </summary>
   internal class LookupQueryExecutorByTabularReport : Common.QueryExecutors.LookupQueryExecutorByTabularReport
   {
      public LookupQueryExecutorByTabularReport(LookupQuery query) : base(query) { }

      /// <summary>
      /// If every flag is true, the first hierarchy that is not the measures hierarchy is set to
      /// false, so hierarchies [Measures, Product] flagged [true, true] become [true, false]. Empty
      /// arrays, and arrays that already hold a false, are returned unchanged. If every hierarchy
      /// is the measures hierarchy, ArgumentException is thrown.
      /// </summary>
      protected override bool[] IdentifyCommonMembers(DataEngine de, Connection conn)
      {
         bool[] commonMems = base.IdentifyCommonMembers(de, conn);

         if (commonMems.Length != 0)
         {
            if (commonMems.All(b => b))
            {
               var measHier = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
               var rowHierIndex = Array.FindIndex(query.Hierarchies, h => h != measHier); // Two Axis will only ever give a columns tuple and a rows tuple.
               if (rowHierIndex == -1) { throw new ArgumentException("Could not find non-measures hierarchy."); }
               commonMems[rowHierIndex] = false;
            }
         }

         return commonMems;
      }

      /// <summary>
      /// Any XL3_COLUMN_USAGE other than 1 yields a plain TableColumn built from the table and
      /// column names, and only usage 1 reaches the base. int.Parse throws when the value is not an
      /// invariant-culture integer.
      /// </summary>
      protected override Column CreateTableColumn(DataEngine dataEngine, Connection conn, Dictionary<string, string> col)
      {
         if (int.Parse(col["XL3_COLUMN_USAGE"], CultureInfo.InvariantCulture) != 1)
         {
            return new TableColumn(col["XL3_TABLE_NAME"], col["XL3_COLUMN_NAME"]);
         }

         return base.CreateTableColumn(dataEngine, conn, col);
      }

      /// <summary>
      /// A with-member whose unique name equals the measure and whose Mdx is set becomes a
      /// calculated measure built from that MDX and caption. Otherwise the table and column names
      /// are read from the measure's properties.
      /// </summary>
      protected override MeasureColumn CreateMeasureColumn(DataEngine dataEngine, Connection conn, Dictionary<string, string>[] measCols, string measure, List<WithMember> measWithMems)
      {
         var withMem = measWithMems?.FirstOrDefault(m => m.UniqueName == measure) ?? default;
         if (withMem.Mdx != null) { return new CalculatedMeasure(null, withMem.Mdx, withMem.Caption); }

         var measureProps = dataEngine.GetMeasureProps(conn, measure);
         return new Measure(measureProps["XL3_TABLE_NAME"], measureProps["XL3_COLUMN_NAME"]);
      }

      /// <summary>
      /// An empty caption maps to null. Numeric captions parse with the invariant culture and any
      /// number style, so "1,234.5" becomes 1234.5, and date captions parse as invariant-culture
      /// dates. A caption that fails its parse, or has any other data type, is left to the base.
      /// </summary>
      protected override object MemberCaptionToObject(string memName, DataTypes dt)
      {
         if (memName == "") { return null; }

         switch (dt)
         {
            case DataTypes.Numeric:
               if (double.TryParse(memName, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) { return d; }
               break;
            case DataTypes.DateTime:
               if (DateTime.TryParse(memName, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) { return date; }
               break;
         }

         return base.MemberCaptionToObject(memName, dt);
      }
   }

   /// <summary>
   /// Tuple-set lookup that always requests non-empty rows, accepts multiple filter selections and
   /// turns recognised DAX colon members into server calculated members.
   /// </summary>
   internal class LookupQueryExecutorByTupleSet : Common.QueryExecutors.LookupQueryExecutorByUnorderedTupleSet
   {
      /// <summary>
      /// Maps each DAX colon measure's fixed unique name to its caption and DAX text. It stays null
      /// when the query has no colon with-members, and then CreateSelectionItem sends every name to
      /// the base.
      /// </summary>
      private Dictionary<string, (string, string)> _sqlColonMembers;

      public LookupQueryExecutorByTupleSet(LookupQuery query) : base(query) { }
      protected override bool NonEmptyRows => true;
      protected override bool SupportsMultipleFilterSelections => true;

      protected override void OnBeginExecuteReader(DataEngine dataEngine, Connection conn)
      {
         if (query.MdxColonWithMembers != null && query.MdxColonWithMembers.Count > 0)
         {
            _sqlColonMembers = new Dictionary<string, (string, string)>();
            var measHier = dataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            foreach (var daxColon in query.MdxColonWithMembers)
            {
               if (dataEngine.IsDaxColonMeasure(conn, daxColon, out var cap, out string dax))
               {
                  var capUn = dataEngine.FixMemberName(conn, cap, measHier);
                  _sqlColonMembers[capUn] = (cap, dax);
               }
            }
         }
      }

      /// <summary>
      /// A unique name found in the colon map becomes a server calculated member carrying the
      /// stored caption, with the DAX text placed in Mdx and the query type marked as DAX. Any
      /// other name goes to the base.
      /// </summary>
      protected override SelectionItem CreateSelectionItem(DataEngine dataEngine, Connection conn, string uniqueName, List<WithMember> withMems)
      {
         if (_sqlColonMembers != null && _sqlColonMembers.TryGetValue(uniqueName, out (string, string) v))
         {
            return new ServerCalculatedMember()
            {
               UniqueName = uniqueName,
               Caption = v.Item1,
               QueryType = QueryTypes.Dax,
               Mdx = v.Item2
            };
         }
         else
         {
            return base.CreateSelectionItem(dataEngine, conn, uniqueName, withMems);
         }
      }
   }

   internal class LookupTabularQueryExecutor : Common.QueryExecutors.LookupTabularQueryExecutor
   {
      internal LookupTabularQueryExecutor(LookupTabularQuery lq) : base(lq) { }

      /// <summary>
      /// Formula-referenced columns are cleared first. If every flag is still true afterwards,
      /// column 0 is cleared so the result keeps a row field; for example, three columns all common
      /// become [false, true, true].
      /// </summary>
      protected override bool[] IdentifyCommonMembers(DataEngine de, Connection conn)
      {
         var colArrayCount = base.IdentifyCommonMembers(de, conn);

         MakeFormulaeNonCommon(de, conn, colArrayCount);

         if (colArrayCount.Length !=0)
         {
            if (colArrayCount.All(b => b))
            {
               colArrayCount[0] = false;
            }
         }

         return colArrayCount;
      }

      /// <summary>
      /// Formulae sometimes have secret requirements to include a higher level field on the row.
      /// Force this by making them non common.
      /// 
      /// E.g. toDate([Month]) means [Year] is needed too.
      /// </summary>
      private void MakeFormulaeNonCommon(DataEngine de, Connection conn, bool[] commonMems)
      {
         // Only measures recognised as DAX colon measures are inspected. Each query column is
         // compared through its expression: a calculated column's XL3_COLUMN_SUMMARY DAX,
         // otherwise its name. Any referenced field contained in that text, ignoring case, clears
         // the column's flag, so a measure using toDate([Month]) clears a column named [Month].
         foreach (var col in _measures)
         {
            if (de.IsDaxColonMeasure(conn, col, out _, out var dax))
            {
               var referencedFields = GetReferencedFields(dax);
               if (referencedFields.Count > 0)
               {
                  for (int i = 0;i < LookupTabularQuery.ColumnNames.Length; i++)
                  {
                     var column = LookupTabularQuery.ColumnNames[i];
                     var colExpr = TwoPassQueryOptimiser.TryGetCalulatedColumnFromName(de, conn, column, out var colMeta) ? colMeta["XL3_COLUMN_SUMMARY"] : column;
                     if(referencedFields.Any(field => colExpr.Contains(field, StringComparison.OrdinalIgnoreCase)))
                     {
                        commonMems[i] = false;
                     }
                  }
               }
            }
         }
      }

      private IEnumerable<string> FunctionsRequiringFieldOnRows
      {
         get
         {
            yield return "toDate";
         }
      }
      /// <summary>
      /// For each listed function, every regex match of the name followed by a bracketed run with
      /// no closing bracket inside is split by ParseFormulaArguments, trimmed and filtered through
      /// IsField. For toDate([Month], 2), a number such as 2 or a quoted string is dropped and a
      /// reference such as [Month] is kept. The set ignores case, so [month] and [Month] count
      /// once.
      /// </summary>
      private HashSet<string> GetReferencedFields(string expr)
      {
         var ssc = new SpreadsheetCommon(CultureInfo.InvariantCulture);
         var col = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
         foreach (var func in FunctionsRequiringFieldOnRows)
         {
            var matches = System.Text.RegularExpressions.Regex.Matches(expr, func + @"\([^\)]*\)", RegexOptions.IgnoreCase);
            col.UnionWith(
               matches
                  .Cast<Match>()
                  .Select(match => match.Value.Trim())
                  .SelectMany(funcCall => ssc.ParseFormulaArguments(funcCall, func))
                  .Select(arg => arg.Trim())
                  .Where(arg => IsField(arg))
            );
         }
         return col;
      }

      /// <summary>
      /// The empty check runs first, so IsString never indexes an empty argument. Quoted text and
      /// invariant-culture floats are not fields.
      /// </summary>
      private bool IsField(string arg) => !IsEmpty(arg) && !IsString(arg) && !IsNumber(arg);

      private bool IsEmpty(string arg) => arg.IsNullOrEmpty();

      private bool IsString(string arg) => arg[0] == '\"' && arg[arg.Length - 1] == '\"';

      private bool IsNumber(string arg) => double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var n);

      protected override Column CreateMemberColumn(DataEngine de, Connection conn, string colName)
      {
         if (TwoPassQueryOptimiser.TryGetCalulatedColumnFromName(de, conn, colName, out var colMeta))
         {
            return new TalmeVio.Data.TabularDefinition.CalculatedMember(colMeta["XL3_COLUMN_SUMMARY"], colMeta["XL3_COLUMN_CAPTION"]);
         }

         return base.CreateMemberColumn(de, conn, colName);
      }

      protected override Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName)
      {
         return TwoPassQueryOptimiser.GetColumnFromName(de, conn, colName);
      }

      /// <summary>
      /// A name resolves in this order: a DAX colon measure, then the only table measure with that
      /// name, then the only column with that name. The last two become calculated measures whose
      /// expression is the table-and-column query name, and a name matching none of them raises
      /// MetadataException.
      /// </summary>
      protected override MeasureColumn GetMeasureColumn(DataEngine de, Connection conn, string colName)
      {
         // Calculated Measure - prefix and column is already constructed for us
         if (de.IsDaxColonMeasure(conn, colName, out var cap, out var dax))
         {
            return new CalculatedMeasure(null, dax, cap);
         }

         // Check if the measure is a simple aggregation - return that as a calculated measure
         if (de.TryGetOnlyTableMeasureCalled(conn, colName, out var meta))
         {
            var tableAndColumn = meta["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
            var cap2 = meta["XL3_COLUMN_CAPTION"];
            return new CalculatedMeasure(null, tableAndColumn, cap2);
         }

         if (de.TryGetOnlyColumnCalled(conn, colName, out meta))
         {
            var tableAndColumn = meta["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
            var cap2 = meta["XL3_COLUMN_CAPTION"];
            return new CalculatedMeasure(null, tableAndColumn, cap2);
         }

         throw new TalmeVio.Data.Access.MetadataException($"Could not find measure {colName}");
      }
   }
}
