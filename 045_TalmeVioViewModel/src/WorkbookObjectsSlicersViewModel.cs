/*
 * Builds a top-level node captioned with the localized workbook slicers text. It holds the given
 * slicer view models as children that are already loaded.
 */
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
  public class WorkbookObjectsSlicersViewModel : ListItemWithChildrenViewModelBase
  {
    public WorkbookObjectsSlicersViewModel(ApplicationContext ctx, IEnumerable<DimensionSlicerViewModel> slicers) : base(ctx, TextResources.GetString("mnuToggleWorkbookSlicers"), null, true, null)
    {
      // The children are copied into a new collection and flagged as loaded in the constructor.
      Children = new ObservableCollectionEx<ListItemViewModelBase>(slicers);
      ChildrenLoaded = true;
    }
  }
}
