namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// Used by TalmeVioMDXFunction to describe how the MDX generator should handle specific cases when a named
  /// named member is missing (with that MDX function)
  /// </summary>
  public enum MdxMissingMemberModes
  {
    /// <summary>
    /// For this MDX function, use the server's default behaviour when the member doesn't exist (The key value already exists on the server)
    /// </summary>
    Default,
    /// <summary>
    /// Return an error when rendering the report if a specific to override (The value is unique to the workbook)
    /// </summary>
    Error,
    /// <summary>
    /// If the key value does not exist, the mdx is regenerated without the function (The value is unique and does not exist on the server)
    /// </summary>
    Ignore
  }
}
