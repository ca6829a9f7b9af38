/*
 * An abstract document made of blocks, with a copy that can either replace or append.
 */
using System.Collections.Generic;

namespace TalmeVio.Model.Document
{
  public abstract class Document
  {
    public abstract IEnumerable<Block> Blocks { get; }
    public abstract void ClearBlocks();
    public abstract Block AddBlock();

    /// <summary>
    /// If append is false, dest is emptied first; then each source block is copied into a newly
    /// added block.
    /// </summary>
    public void CopyTo(Document dest, bool append = false)
    {
      if (!append)
        dest.ClearBlocks();
      foreach (Block b in Blocks)
      {
        Block newBlock = dest.AddBlock();
        b.CopyTo(newBlock);
      }
    }

  }
}
