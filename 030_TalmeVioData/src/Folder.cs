/*
 * A node in a folder tree: an ID, a caption and child folders.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace TalmeVio.Data
{
  [DebuggerDisplay("{Caption} ({ID})")]
  public class Folder
  {
    public string ID { get; set; }
    public string Caption { get; set; }
    public List<Folder> Folders { get; private set; } = new List<Folder>();
  }
}
