/*
 * Provides two tree node types. The group node receives its children at construction and flags
 * them as loaded. The item node carries one workbook object and has no children.
 */
using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
  public class WorksheetObjectsViewModel : ListItemWithChildrenViewModelBase
  {
    public WorksheetObjectsViewModel(ApplicationContext ctx, string nodename, IEnumerable<ListItemViewModelBase> children) : base(ctx, nodename, null, true, null)
    {
      Children = new ObservableCollectionEx<ListItemViewModelBase>(children);
      ChildrenLoaded = true;
    }
  }

  public class WorksheetObjectsItemViewModel : ListItemWithChildrenViewModelBase
  {
    public IGuidObject Item { get; private set; }

    public WorksheetObjectsItemViewModel(ApplicationContext ctx, string nodename, IGuidObject item) : base(ctx, nodename, null, true, null)
    {
      // Children is null while ChildrenLoaded is true, so this node is a leaf identified by Item.
      Children = null;
      ChildrenLoaded = true;
      Item = item;
    }
  }
}
