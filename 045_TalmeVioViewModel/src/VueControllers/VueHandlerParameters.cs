/*
 * Bundles a string-to-string parameter map with a raw JSON string in one object.
 */
using System.Collections.Generic;

namespace TalmeVio.ViewModel.VueControllers
{
  public abstract partial class VueController
  {
  }

  public class VueHandlerParameters
  {
    /// <summary>
    /// Both public fields stay null until a caller assigns them.
    /// </summary>
    public Dictionary<string, string> parms;
    public string incomingJson;
  }
}
