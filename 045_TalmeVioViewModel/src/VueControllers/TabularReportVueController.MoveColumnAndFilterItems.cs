/*
 * Handles two page requests for a tabular report: moving a column, and replacing the filter items
 * of a column or hierarchy. Each request finds its target from JSON or query values, passes the
 * change to Editor, and then calls OnTableChanged before it replies. A move replies with the
 * tabular definition, while a filter update replies with the JSON string "ok".
 */
namespace TalmeVio.ViewModel.VueControllers
{
  using System;
  using System.Collections.Generic;
  using Newtonsoft.Json;
  using TalmeVio.Data;
  using TalmeVio.Extensions;
  using TalmeVio.Model;
  using TalmeVio.ViewModel.Tabular;

  public partial class TabularReportVueController : VueController
  {

    private string MoveColumn( Dictionary<string, string> query, string coldef )
    {
      dynamic json = JsonConvert.DeserializeObject( coldef );
      // The raw coldef is tried as a measure first, and the table, column and caption fields are
      // used only when no measure matches.
      ColumnViewModel column = FindMeasure( coldef );
      if( column == null )
      {
        column = Editor.ColumnSets.FindColumn( (string)json.table, (string)json.column, (string)json.caption );
      }

      int index;
      // If the index value isn't an integer, for example "abc", -1 is passed on.
      if( !int.TryParse( query[ "index" ], out index ) )
      {
        index = -1;
      }

      Editor.MoveColumn( column, TalmeVio.Enum.ParseEnum<Data.TabularDefinition.ColumnPositions>( query[ "position" ] ), index );
      OnTableChanged();
      return GetTabularDefinition();
    }

    /// <summary>
    /// Reads a filter item back from the xml sent for it (the ValueXml the page was given).
    /// </summary>
    private Data.TabularDefinition.IFilterItem ReadFilterItem( string xml )
    {
      using( var reader = System.Xml.XmlReader.Create( new System.IO.StringReader( xml ) ) )
      {
        reader.MoveToContent();
        return Data.TabularDefinition.FilterItemHelper.ReadNew( null, reader );
      }
    }

    private string AddFilterItems( Dictionary<string, string> query, string selections )
    {
      // Use dynamic to cast new items into a JSON object
      dynamic selectionDefs = JsonConvert.DeserializeObject( selections );
      var items = new List<object>();
      ColumnViewModel column;
      // A "column" key selects a lookup by table, column and caption, and without it the lookup is
      // by table and hierarchy.
      if( query.ContainsKey( "column" ) )
      {
        column = Editor.ColumnSets.FindColumn( query[ "table" ], query[ "column" ], query[ "caption" ] );
      }
      else
      {
        column = Editor.ColumnSets.FindHierarchy( query[ "table" ], query[ "hierarchy" ] );
      }

      foreach( dynamic s in selectionDefs )
      {
        object item;
        // A selection with xml is read back directly, and any other is built from its JSON fields
        // and the column.
        if( !string.IsNullOrEmpty( (string)s.xml ) )
        {
          item = ReadFilterItem( (string)s.xml );
        }
        else
        {
          item = GetFilterItemValueFromJson( query, s, column );
        }

        // Selections that produce null are dropped.
        if( item != null )
        {
          items.Add( item );
        }
      }

      Editor.ReplaceFilterItems( column, items );

      OnTableChanged();
      // Serializing a string gives the quoted JSON text "ok".
      return JsonConvert.SerializeObject( "ok" );
    }
  }
}
