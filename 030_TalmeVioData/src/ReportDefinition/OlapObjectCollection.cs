/*
 * Report collections of OLAP objects can be read and written by unique name as well as by
 * position, through a linear search kept in a shared static helper.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.ReportDefinition
{
  public abstract class OlapObjectCollection<T> : ReportObjectCollection<T>
    where T : OlapObject, new()
  {
    public OlapObjectCollection(string XmlNodeName)
      : base(XmlNodeName) { }

    public T this[string UniqueName]
    {
      get
      {
        return OlapObjectCollectionMethods.Get(this, UniqueName);
      }
      set
      {
        OlapObjectCollectionMethods.Set(this, value, UniqueName);
      }
    }
  }

  internal static class OlapObjectCollectionMethods
  {
    public static T Get<T>(IEnumerable<T> items, string UniqueName)
      where T : IOlapObject
    {
      foreach (T item in items)
      {
        if (item.UniqueName == UniqueName)
        {
          return item;
        }
      }
      // With no match the result is default(T), which is null for the OlapObject items used by the
      // indexer.
      return default(T);
    }

    public static void Set<T>(IList<T> items, T item, string UniqueName)
      where T : IOlapObject
    {
      for (int i = 0; i < items.Count; i++)
      {
        if (items[i].UniqueName == UniqueName)
        {
          items[i] = item;
          return;
        }
      }
      // A name with no match appends the item. The match is made on the given name, not on the
      // item's own name.
      items.Add(item);
    }
  }
}
