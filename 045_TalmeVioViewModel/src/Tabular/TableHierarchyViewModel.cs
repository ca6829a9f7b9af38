/*
 * Wraps a tabular hierarchy column, loading its level list when constructed and its top-level
 * member nodes on demand. The constructor reads the hierarchy's level rows, sorts them by level
 * number and builds a drilled-level object for each level name. The DrillLevels setter rebuilds
 * the column's drill levels the same way, from the names of the given levels. Nodes stays null
 * until Init runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.ViewModel.Tabular
{
  public class TableHierarchyViewModel : ColumnViewModel
  {
    public TableHierarchyViewModel(ApplicationContext ctx, HierarchyColumn hier, Connection conn):base(ctx, hier)
    {
      HierarchyColumn = hier;
      Connection = conn;
      HierarchyName = hier.HierarchyName;
      Caption = hier.Caption;

      var levels = DataEngine.GetTableHierarchyLevels(conn, hier.TableName, hier.HierarchyName);
      // The level number is parsed as an integer so "10" sorts after "2"; a non-numeric value
      // makes Int32.Parse throw.
      var dlrLevels = levels.OrderBy(lvl => Int32.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"]))
        .Select(lvl => DataEngine.InitTableHierarchyColumnDrilledLevel(conn, 
                  hier.TableName, hier.HierarchyName, lvl["XL3_TABLEHIERLVL_NAME"]));

      Levels = dlrLevels.ToList();
    }

    public override OlapObjectImageType ImageType
    {
      get => OlapObjectImageType.TabularHierarchy;
    }
    public HierarchyColumn HierarchyColumn { get; private set; }
    public string HierarchyName { get; private set; }
    public Connection Connection { get; private set; }

    public List<HierarchyColumn.HierarchyLevel> Levels { get; private set; }

    public List<HierarchyColumn.HierarchyLevel> DrillLevels
    {
      get => HierarchyColumn.DrillLevels.AsList();
      set
      {
        // The previous drill levels are discarded first, so assigning an empty list leaves the
        // column with none.
        HierarchyColumn.DrillLevels.Clear();
        foreach (HierarchyColumn.HierarchyLevel lev in value)
        {
          var drillType = lev.Column.ColumnName;
          // Level columns are identified by their level name; other columns fall back to their
          // column name.
          if (lev.Column is LevelColumn lc)
            drillType = lc.LevelName;
          var drillLevel = DataEngine.InitTableHierarchyColumnDrilledLevel(Connection,
            HierarchyColumn.TableName, HierarchyColumn.HierarchyName, drillType);
          HierarchyColumn.DrillLevels.Add(drillLevel);
        }
      }
    }

    List<OlapNodeViewModel> nodes;
    public List<OlapNodeViewModel> Nodes
    {
      get => nodes;
      private set => nodes = value;
    }

    public OlapNodeOptions CreateNodeOptions()
    {
      return new OlapNodeOptions(_ctx.Workbook.LangID);
    }

    /// <summary>
    /// Each call replaces Nodes with a new list built from members of the first level only, so the
    /// hierarchy needs at least one level.
    /// </summary>
    public void Init()
    {
      nodes = new List<OlapNodeViewModel>();
      List<object> members; 

      members = (List<object>)_ctx.DataEngine.GetColumnMembers(Connection, HierarchyColumn.TableName, Levels[0].Column.ColumnName, 0,
              _ctx.Settings.ColumnMemberRetrieveCount);

      foreach (var mem in members)
      {
        TabularMemberNode node = new TabularMemberNode(_ctx.DataEngine, Connection, CreateNodeOptions(), HierarchyColumn, mem, 0);

        // Every member becomes a root node with no parent view model.
        OlapNodeViewModel parent = new OlapNodeViewModel(_ctx, node, null);
        nodes.Add(parent);
      }
    }
  }
}
