/*
 * An abstract paragraph with alignment, left margin and a sequence of text runs, which the
 * concrete backends implement.
 */
using System.Collections.Generic;

namespace TalmeVio.Model.Document
{
  public abstract class Block
  {
    public enum HorizontalAlignmentEnum
    { Left, Right, Center, Distributed, Justify }

    public abstract IEnumerable<Run> Runs { get; }
    public abstract Run AddRun();

    public abstract HorizontalAlignmentEnum HorizontalAlignment { get; set; }
    public abstract double LeftMargin { get; set; }

    /// <summary>
    /// Copies alignment and margin first, then appends one new run in dest for each source run.
    /// CopyTo itself does not clear runs that dest already has.
    /// </summary>
    public void CopyTo(Block dest)
    {
      dest.HorizontalAlignment = HorizontalAlignment;
      dest.LeftMargin = LeftMargin;
      foreach (Run r in Runs)
      {
        Run newRun = dest.AddRun();
        r.CopyTo(newRun);
      }
    }
  }
}
