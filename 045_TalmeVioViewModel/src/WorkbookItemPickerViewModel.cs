/*
 * Builds a two-level tree for picking one workbook object: worksheet nodes hold folders of
 * slicers, small multiples, viewports, paged viewports, maps and treemaps. The filter accepts or
 * rejects a whole folder list, not single items. Sheets left without folders are omitted. OK is
 * enabled only while an item is selected, and it closes the view with true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
  public class WorkbookItemPickerViewModel : ViewModelBase
  {
    private Workbook _book;

    public WorkbookItemPickerViewModel(ApplicationContext ctx, Workbook book) : base(ctx)
    {
      _book = book;
      OK = new RelayCommand(_ => CloseView(true), _ => SelectedItem != null);

      // The first build includes every non-empty folder.
      Refresh(i => true);
    }

    public void Refresh(Func<object, bool> includeItem)
    {
      // A new collection replaces the old one instead of being cleared, so bindings depend on the
      // notification at the end of Refresh.
      Sheets = new ObservableCollection<ListItemWithChildrenViewModelBase>();

      foreach (var sheet in _book.Worksheets)
      {
        var sheetNode = new ListItemWithChildrenViewModelBase(_ctx, sheet.Name, null, false, "worksheet");
        // The filter is called with each folder's own item list before that folder is added.
        if (sheet.DimensionSlicers.Count > 0 && includeItem(sheet.DimensionSlicers))
        {
          sheetNode.Children.Add(CreateFolder(sheet.DimensionSlicers, GetString("SlicerPluralCaption"),
            i => new DimensionSlicerViewModel(_ctx, (DimensionSlicer)i)));
        }
        // The Count check short-circuits, so the filter is never called for an empty list. The
        // lambda casts each item to the folder's model type to build its row.
        if (sheet.SmallMultipleCharts.Count > 0 && includeItem(sheet.SmallMultipleCharts))
        {
          sheetNode.Children.Add(CreateFolder(sheet.SmallMultipleCharts, GetString("mnugroupSmallMultiple"),
            i => new SmallMultipleViewModel(_ctx, (SmallMultipleChart)i)));
        }
        if (sheet.Viewports.Count > 0 && includeItem(sheet.Viewports))
        {
          sheetNode.Children.Add(CreateFolder(sheet.Viewports, GetString("viewportPages"),
            i => new ViewportViewModel(_ctx, (Viewport)i)));
        }
        if (sheet.PagedViewports.Count > 0 && includeItem(sheet.PagedViewports))
        {
          sheetNode.Children.Add(CreateFolder(sheet.PagedViewports, GetString("pagedViewports"),
            i => new PagedViewportViewModel(_ctx, (PagedViewport)i)));
        }
        if (sheet.Maps.Count > 0 && includeItem(sheet.Maps))
        {
          sheetNode.Children.Add(CreateFolder(sheet.Maps, GetString("Maps"),
            i => new MapViewModel(_ctx, (Map)i)));
        }
        if (sheet.Treemaps.Count > 0 && includeItem(sheet.Treemaps))
        {
          sheetNode.Children.Add(CreateFolder(sheet.Treemaps, GetString("Treemaps"),
            i => new TreemapViewModel(_ctx, (Treemap)i)));
        }
        // For example, a sheet whose lists are all empty or all rejected by the filter is left
        // out.
        if (sheetNode.Children.Count > 0)
          Sheets.Add(sheetNode);
      }

      OnPropertyChanged(null);
    }

    public ObservableCollection<ListItemWithChildrenViewModelBase> Sheets { get; private set; }

    private ListItemViewModelBase _selectedItem;
    public ListItemViewModelBase SelectedItem
    {
      get { return _selectedItem; }
      set
      {
        // Setting the same reference again raises no notification.
        if (_selectedItem != value)
        {
          _selectedItem = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Creates a folder node and fills it with one view model per item, in list order.
    /// </summary>
    private ListItemWithChildrenViewModelBase CreateFolder(IEnumerable<IGuidObject> itemlist, string caption, Func<IGuidObject, ListItemViewModelBase> newViewModel)
    {
      var child = new ListItemWithChildrenViewModelBase(_ctx, caption, null, false, "folder");
      child.Children.AddRange(itemlist.Select(i => newViewModel(i)).ToList<ListItemViewModelBase>());
      return child;
    }
  }
}
