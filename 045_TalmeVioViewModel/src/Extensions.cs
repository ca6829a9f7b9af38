using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace TalmeVio.ViewModel
{
  public static class Extensions {
    public static void AddRange<T>(this ObservableCollection<T> coll, IEnumerable<T> items) {
      foreach (T obj in items)
        coll.Add(obj);
    }

    /// <summary>
    /// Items keep their enumeration order because insertAt advances after each insert. Inserting
    /// [a, b] at 2 puts a at 2 and b at 3.
    /// </summary>
    public static void InsertRange<T>(this ObservableCollection<T> coll, int insertAt, IEnumerable<T> items) {
      foreach (T obj in items) {
        coll.Insert(insertAt, obj);
        ++insertAt;
      }
    }

    /// <summary>
    /// Same behaviour as above, for the synced collection type.
    /// </summary>
    public static void AddRange<TModel, TViewModel>(this SyncedObservableCollection<TModel, TViewModel> coll, IEnumerable<TViewModel> items) where TViewModel : ViewModelBase {
      foreach (TViewModel obj in items)
        coll.Add(obj);
    }

    public static void InsertRange<TModel, TViewModel>(this SyncedObservableCollection<TModel, TViewModel> coll, int insertAt, IEnumerable<TViewModel> items) where TViewModel : ViewModelBase {
      foreach (TViewModel obj in items) {
        coll.Insert(insertAt, obj);
        ++insertAt;
      }
    }

    /// <summary>
    /// Index of the first item that matches, or -1, as List.FindIndex.
    /// </summary>
    public static int FindIndex<T>(this IList<T> coll, System.Predicate<T> match) {
      for (int i = 0; i < coll.Count; i++)
        if (match(coll[i]))
          return i;
      return -1;
    }

    /// <summary>
    /// The first item, depth first, that matches, looking below each item through getChildren; null
    /// when none does.
    /// </summary>
    public static T FindRecursive<T>(this IEnumerable<T> items, System.Func<T, bool> match, System.Func<T, IEnumerable<T>> getChildren) where T : class {
      foreach (T item in items) {
        if (match(item))
          return item;
        T found = getChildren(item)?.FindRecursive(match, getChildren);
        if (found != null)
          return found;
      }
      return null;
    }
  }
}
