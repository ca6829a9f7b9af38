using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
  public abstract class ReportObject : SerialisableObject, IReportObject
  {
    public IReportObject Parent { get; set; }

    /// <summary>
    /// Starts the search with this object itself, so it returns this when it is already a T.
    /// </summary>
    public T Closest<T>() where T : class
    {
      return Closest<T>(this);
    }

    /// <summary>
    /// Finds the first parent of type T.
    /// </summary>
    /// <typeparam name="T">The type of parent to find up the tree.</typeparam>
    /// <param name="obj">The object to start searching.</param>
    /// <returns>The parent object, otherwise null.</returns>
    public static T Closest<T>(IReportObject obj) where T : class
    {
      // Walks up the Parent links until a T is found or the top is reached.
      while (obj != null)
      {
        if (obj is T)
        {
          return obj as T;
        }
        obj = obj.Parent;
      }
      return null;
    }
  }
}
