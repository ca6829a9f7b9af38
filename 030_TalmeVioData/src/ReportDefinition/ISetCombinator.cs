namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// Interface to represent any object that has a combination mode for function call combinations (Union, exclude etc)
  /// </summary>
  public interface ISetCombinator
  {
    /// <summary>
    /// The default value 0 is not a defined mode, because the enum starts at Union = 1.
    /// </summary>
    SetFunctionCombinationModes CombinationMode { get; set; }
  }
}
