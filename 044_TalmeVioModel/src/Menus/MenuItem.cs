/*
 * Describes one menu entry and its child entries, which together form a menu tree.
 */
using System.Collections.Generic;
using System.Linq;
namespace TalmeVio.Model.Menus
{
  public class MenuItem
  {
    #region Public Constructors

    public MenuItem()
      : this(new List<MenuItem>())
    {
    }

    public MenuItem(IEnumerable<MenuItem> childItems)
    {
      // ToList copies the items into a new list, so the caller's sequence and ChildItems change
      // independently; a null argument throws.
      ChildItems = childItems.ToList();
    }

    #endregion Public Constructors

    #region Public Properties

    public string Key { get; set; }

    public string Caption { get; set; }

    public bool Enabled { get; set; }

    public string ImageKey { get; set; }

    public bool IsMenu { get; set; }

    public bool IsSeparator { get; set; }

    public List<MenuItem> ChildItems { get; private set; }

    #endregion Public Properties
  }
}
