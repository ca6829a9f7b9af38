/*
 * Wraps a table query for a view: WhereClauseCount is read through the base class's keyed
 * GetValue, while the custom-text support check and SetCustomQueryText go straight to the held
 * query.
 */
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.Data;

namespace TalmeVio.ViewModel
{
  public class QueryViewModel : ObjectPropertiesBaseViewModel
  {
    public ITableQuery Query;

    public QueryViewModel(ApplicationContext ctx, ITableQuery query)
      :base(ctx, query) 
    {
      Query = query;
    }

    public int WhereClauseCount
    {
      get { return GetValue<int>("WhereClauseCount"); }
    }

    public bool SupportsCustomQueryText
    {
      get { return Query.SupportsCustomQueryText; }
    }

    public void SetCustomQueryText(string query)
    {
      Query.SetCustomQueryText(query);
    }

  }
}
