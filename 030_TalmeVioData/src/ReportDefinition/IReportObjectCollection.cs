namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// Represents one or more Report objects objects, E.g. Drilled members on an axis
  ///  -On the parent object store the set up object ( eg Member, Set, MeasureFilter or Drilled Member)
  /// </summary>
  /// <typeparam name="T">Type of Report Object</typeparam>
  public interface IReportObjectCollection<T>
  {
    // Defines the Add functionality for use the ReportObject list editor
    void Add(T item);
  }
}
