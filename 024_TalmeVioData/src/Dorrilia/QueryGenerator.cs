/*
 * Builds the request bodies for data fetches, either from a tuple query or from a stored view
 * definition. The tuple path asks the data accessor for each axis's dimensions, members and values
 * flag, optionally validates and rewrites the result, then reorders and prunes the axes that are
 * serialized. Validation rejects unsupported shapes and oversized cellsets and fills empty
 * selections with default members through further accessor lookups against the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Dorrilia
{
   internal class QueryGenerator
   {
      private const string MEASURES_HIERARCHY = "XL3_MEASURES_HIERARCHY_UNIQUE_NAME";
      private readonly DorriliaDataAccessor _dataAccessor;

      public QueryGenerator(DorriliaDataAccessor dataAccessor)
      {
         _dataAccessor = dataAccessor;
      }

      /// <summary>
      /// Only version strings are sent: the view's own and one each for the page, column and row
      /// axes.
      /// </summary>
      public ViewDataRequest MakeViewRequest(ViewDefinitionPrivate viewDef)
      {
         var queryDesc = new ViewDataRequest();
         queryDesc.viewVersion = viewDef.version;
         queryDesc.pageAxisVersion = viewDef.axes.pages.version;
         queryDesc.columnAxisVersion = viewDef.axes.columns.version;
         queryDesc.rowAxisVersion = viewDef.axes.rows.version;

         return queryDesc;
      }

      public QueryDataRequest MakeQueryRequest(TupleQuery<string> tupQry, bool validate)
      {
         var queryDesc = new QueryDataRequest();
         var axes = new List<QueryAxis>();

         // The page axis comes first and the first two query axes follow, giving positions 0, 1
         // and 2.
         Axis pageAxis = tupQry.Axes[Axes.Pages];
         var pages = new QueryAxis();
         pages.dimensions = _dataAccessor.GetDorriliaDimensions(tupQry.Connection, pageAxis);

         pages.members = _dataAccessor.GetDorriliaMembers(pageAxis);

         pages.hasValuesDimension = _dataAccessor.HasValuesDimension(pageAxis);
         axes.Add(pages);

         foreach (Axes q in Axis.QueryAxes.Take(2))
         {
            Axis ax = tupQry.Axes[q];
            var query = new QueryAxis();
            query.dimensions = _dataAccessor.GetDorriliaDimensions(tupQry.Connection, ax);

            query.members = _dataAccessor.GetDorriliaMembers(ax);

            query.hasValuesDimension = _dataAccessor.HasValuesDimension(ax);
            axes.Add(query);
         }
         // Captured before the swap below, so validation sees position order; the QueryAxis
         // objects are shared, so member fills made during validation also reach the axes that are
         // sent.
         queryDesc.axesByAxisPosition = axes.ToArray();

         if (validate)
         {
            ValidateQuery(tupQry.Connection, queryDesc);
         }

         //Dorrilia columns are effectedly the. Rows also need to be swapped.
         IList.Swap(axes, 1, 2);

         //Column / Rows can be removed if there aresn't any dimensions in them
         axes.RemoveAll(ax => ax.dimensions.Length == 0);

         // By now positions 1 and 2 have been swapped and every axis without dimensions, the page
         // axis included, has been removed; for example, an empty page axis with two filled query
         // axes sends just those two, in swapped order.
         queryDesc.axes = axes.ToArray();

         return queryDesc;
      }

      /// <summary>
      /// Throws DataException for shapes it cannot handle, such as more than one member for a page
      /// dimension, then edits the query in place: empty measures and page selections get default
      /// member keys, and page dimensions with no default are dropped.
      /// </summary>
      private void ValidateQuery(Connection conn, QueryDataRequest query)
      {
         // Check for features we can't handle
         if (query.axesByAxisPosition[0].members.Any(mems => mems.Length > 1))
         {
            throw new DataException("You can only select one member on Headers");
         }

         IEnumerable<QueryAxis> axes = query.axesByAxisPosition.Skip(1);
         // An axis flagged as holding the values dimension must list no other dimensions; the page
         // axis is left out of this check and of the size check below.
         if (axes.Any(qa => qa.hasValuesDimension && qa.dimensions.Length != 0))
         {
            throw new DataException("Can not have Values on the same axis as other hierarchies.");
         }

         // Check if our query is going to time out
         int cellsetSize = 1;
         foreach (QueryAxis ax in axes)
         {
            foreach (string[] m in ax.members)
            {
               cellsetSize *= m.Length;
            }
         }
         if (cellsetSize > _dataAccessor.MaxCellsetSize)
         {
            throw new DataException($"Query is too large, it requires {cellsetSize} cells, the maximum is {_dataAccessor.MaxCellsetSize} cells.");
         }

         // Replace default hierarchy members with the actual member name for report queries
         // Note that selected members must be set to an empty list to select the default member

         // Replace measures hierarchy default member if it's not set
         Dictionary<string, string> measureHierProps = _dataAccessor.GetHierProps(conn, _dataAccessor.GetCubeProp(conn, MEASURES_HIERARCHY));
         string measureHierId = measureHierProps["ANA_ID"];

         foreach (QueryAxis ax in query.axesByAxisPosition)
         {
            // Every axis, the page axis included, is checked; an empty selection asks for the
            // default member, so it is replaced by that member's key, and with no default it stays
            // empty.
            int memIndex = Array.IndexOf(ax.dimensions, measureHierId);
            if (memIndex != -1 && ax.members[memIndex].Length == 0)
            {
               string defMemberId = measureHierProps["DEFAULT_MEMBER"];
               if (defMemberId != null)
               {
                  // Get Dorrilia based default member Id
                  string memberKey = _dataAccessor.GetMemberProp(conn, defMemberId, "MEMBER_KEY");
                  ax.members[memIndex] = new[] { memberKey };
               }
            }
         }

         List<Dictionary<string, string>> hierarchies = _dataAccessor.GetHierarchies(conn);

         // Replace filters which can't be defaulted
         var invalidFilters = new bool[query.axesByAxisPosition[0].dimensions.Length];
         for (int i = 0; i < query.axesByAxisPosition[0].dimensions.Length; ++i) // dimension index
         {
            if (query.axesByAxisPosition[0].members[i].Length == 0) // members per dimension
            {
               string dimId = query.axesByAxisPosition[0].dimensions[i];
               // First throws InvalidOperationException if no hierarchy has this id.
               string memberId = hierarchies.First(h => h["ANA_ID"] == dimId)["DEFAULT_MEMBER"];
               if (memberId == null)
               {
                  invalidFilters[i] = true;
               }
               else
               {
                  string memberKey = _dataAccessor.GetMemberProp(conn, memberId, "MEMBER_KEY");
                  query.axesByAxisPosition[0].members[i] = new[] { memberKey };
               }
            }
         }

         // Dimensions and members are filtered by the same index so they stay paired; dimensions
         // A, B, C where B has no default become A, C.
         if (invalidFilters.Any(x => x)) // Remove filters which were invalid
         {
            query.axesByAxisPosition[0].dimensions = query.axesByAxisPosition[0].dimensions.Where((d, idx) => !invalidFilters[idx]).ToArray();
            query.axesByAxisPosition[0].members = query.axesByAxisPosition[0].members.Where((d, idx) => !invalidFilters[idx]).ToArray();
         }
      }

      /// <summary>
      /// Builds from a stored view with no accessor calls, validation, swap or pruning: each page
      /// axis gives its dimension and single selected item, columns and rows send the view's
      /// tuples, and only axesByAxisPosition is filled.
      /// </summary>
      public QueryDataRequest MakeQueryRequest(ViewDefinitionPrivate viewDef)
      {
         var queryDesc = new QueryDataRequest();
         var axes = new List<QueryAxis>();

         var qaPages = new QueryAxis();
         qaPages.dimensions = viewDef.axes.pages.pageAxes.Select(p => p.dimension).ToArray();
         qaPages.members = viewDef.axes.pages.pageAxes.Select(p => new[] { p.selectedItem }).ToArray();
         axes.Add(qaPages);

         var qaCols = new QueryAxis();
         qaCols.dimensions = viewDef.axes.columns.dimensions;
         qaCols.tuples = viewDef.axes.columns.items;
         axes.Add(qaCols);

         var qaRows = new QueryAxis();
         qaRows.dimensions = viewDef.axes.rows.dimensions;
         qaRows.tuples = viewDef.axes.rows.items;
         axes.Add(qaRows);

         queryDesc.axesByAxisPosition = axes.ToArray();

         return queryDesc;
      }
   }
}
