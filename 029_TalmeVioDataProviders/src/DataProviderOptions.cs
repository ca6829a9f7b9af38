namespace TalmeVio.Data.Providers
{
  using System.Collections.Generic;

  using TalmeVio.Data.AnalysisServices.Settings;

  /// <summary>
  /// Allows a number of TalmeVio.Data implementation switches to be set.
  /// </summary>
  public class DataProviderOptions
  {
    /// <summary>
    /// Gets the connection protocol settings.
    /// </summary>
    public ConnectionProtocolSettings Protocols { get; set; }

    /// <summary>
    /// Gets the overrides of connection to internal factory type.
    /// </summary>
    public Dictionary<ConnectionType, XmlaFactoryTypes> FactoryTypes { get; } = new Dictionary<ConnectionType, XmlaFactoryTypes>();
    
    /// <summary>
    /// Gets or sets a value indicating whether the application supports connection to Analysis Services OLAP cubes. This is typically because of licensing restrictions on the user.
    /// </summary>
    public bool CanConnectToCubes { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the application supports connection to tables and queries. This is typically because of licensing restrictions on the user.
    /// </summary>
    public bool CanConnectToTables { get; set; } = true;

    /// <summary>
    /// Updates the factory types to use for the supplied connections.
    /// </summary>
    /// <param name="factoryTypes">The factory types.</param>
    public void UpdateFactoryTypes(IDictionary<ConnectionType, XmlaFactoryTypes> factoryTypes)
    {
      // Entries are merged rather than replacing the whole map, so connection types not in the
      // supplied dictionary keep their current override.
      foreach (KeyValuePair<ConnectionType, XmlaFactoryTypes> kvp in factoryTypes)
      {
        // The indexer overwrites an existing key, so a repeated connection type takes the last
        // value supplied instead of throwing as Add would.
        this.FactoryTypes[kvp.Key] = kvp.Value;
      }
    }
  }
}
