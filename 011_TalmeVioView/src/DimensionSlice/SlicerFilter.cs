using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.View.Tabular;

namespace TalmeVio.View.DimensionSlice
{
  public class SlicerFilter
  {
    private Workbook _workbook;

    public SlicerFilter(Workbook workbook)
    {
      _workbook = workbook;
    }

    /// <summary>
    /// Gets all slicers from the workbook that match a predicate.
    /// </summary>
    public IEnumerable<DimensionSlicer> GetSlicers(System.Predicate<DimensionSlicer> filter)
    {
      // Workbook-level slicers come first, then every worksheet's slicers; Union drops a slicer
      // reached both ways, so each is yielded once. The query is lazy and rereads the workbook on
      // each enumeration.
      return _workbook.DimensionSlicers.Select(bookslicer => bookslicer.Slicer)
        .Union(_workbook.Worksheets.SelectMany(sheet => sheet.AllDimensionSlicers, (sheet, slicer) => slicer))
        .Where(slicer => filter(slicer));
    }

    /// <summary>
    /// Gets all slicers from the workbook that filter a column.
    /// </summary>
    public IEnumerable<DimensionSlicer> GetColumnSlicers(ITableColumn column)
    {
      return GetColumnSlicers(column, null);
    }

    /// <summary>
    /// Gets all slicers from the workbook that filter a column, excluding a particular slicer.
    /// </summary>
    public IEnumerable<DimensionSlicer> GetColumnSlicers(ITableColumn column, DimensionSlicer excludedSlicer)
    {
      // A slicer matches only when its first select column is a MemberColumn with the same table
      // and column names; later select columns are never looked at.
      return GetSlicers(slicer =>
        slicer.DataSourceType == DataSourceTypes.TableQuery
        && slicer.Query is TabularReport
          && ((TabularReport)slicer.Query).SelectColumns.Any()
          && ((TabularReport)slicer.Query).SelectColumns[0] is MemberColumn
          && ((MemberColumn)((TabularReport)slicer.Query).SelectColumns[0]).TableName == column.TableName
          && ((MemberColumn)((TabularReport)slicer.Query).SelectColumns[0]).ColumnName == column.ColumnName
          && slicer != excludedSlicer
        );
    }

    /// <summary>
    /// Returns all slicers from the workbook that filter a PowerPivot hierarchy.
    /// </summary>
    /// <returns>Slicers that filter a given hierarchy.</returns>
    public IEnumerable<DimensionSlicer> GetHierarchySlicers(IHierarchy hierarchy)
    {
      return GetHierarchySlicers(hierarchy, null);
    }

    /// <summary>
    /// Returns all slicers from the workbook that filter a PowerPivot hierarchy, excluding a given slicer.
    /// </summary>
    /// <param name="excludedSlicer">A slicer to exclude, or null to exclude no slicers.</param>
    /// <returns>Slicers that filter a given hierarchy, excluding a given slicer.</returns>
    public IEnumerable<DimensionSlicer> GetHierarchySlicers(IHierarchy hierarchy, DimensionSlicer excludedSlicer)
    {
      // Same shape as the column match, but the first select column must be a HierarchyColumn with
      // matching table and hierarchy names.
      return GetSlicers(slicer =>
        slicer.DataSourceType == DataSourceTypes.TableQuery
        && slicer.Query is TabularReport
          && ((TabularReport)slicer.Query).SelectColumns.Any()
          && ((TabularReport)slicer.Query).SelectColumns[0] is HierarchyColumn
          && ((TabularReport)slicer.Query).SelectColumns[0].TableName == hierarchy.TableName
          && ((HierarchyColumn)((TabularReport)slicer.Query).SelectColumns[0]).HierarchyName == hierarchy.HierarchyName
          && slicer != excludedSlicer
        );
    }

    /// <summary>
    /// Gets all slicers from the workbook that filter a dimension.
    /// </summary>
    public IEnumerable<DimensionSlicer> GetCubeSlicers(string dimension)
    {
      return GetCubeSlicers(dimension, null);
    }

    /// <summary>
    /// Gets all slicers from the workbook that filter a dimension, excluding a particular slicer.
    /// </summary>
    public IEnumerable<DimensionSlicer> GetCubeSlicers(string dimension, DimensionSlicer excludedSlicer)
    {
      // Two ways to match: an SSAS slicer whose first filter-axis dimension has this unique name,
      // or a relational SqlQuery slicer whose CompatibleHierarchy equals it. The excluded slicer
      // is skipped on both branches.
      return GetSlicers(slicer =>
        (slicer.DataSourceType == DataSourceTypes.Cube
        && slicer.Report.Axes[Axes.Filters].Dimensions.Any()
        && slicer.Report.Axes[Axes.Filters].Dimensions[0].UniqueName == dimension
        && slicer != excludedSlicer)|| 
         (slicer.DataSourceType== DataSourceTypes.TableQuery && slicer.Query is TalmeVio.Data.Relational.SqlQuery && ((TalmeVio.Data.Relational.SqlQuery)slicer.Query).CompatibleHierarchy == dimension && slicer != excludedSlicer)
        );
    }


  }
}
