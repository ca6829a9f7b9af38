/*
 * Presents a worksheet-backed viewport as up to four bitmap panes, dividing its range at the
 * worksheet's split point when the viewport is scrollable, or shows a captured floating object
 * instead. Refresh reads the split point from the worksheet and caches it with the range address.
 * The pane ranges and images are then derived on demand from that cached point. Mouse positions on
 * the image are mapped back to cells to raise click events, record a comment target cell and open
 * a delayed hover-comment popup. Commands open editor dialogs and, when these report a change,
 * refresh the grid and raise RefreshRequiredReports.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using static TalmeVio.Model.CellFormat;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel
{
  public class ViewportViewModel : ResizeableControlViewModel
  {
    /// <summary>
    /// Text for the hover popup; it is set before the timer opens the popup.
    /// </summary>
    private string _hoverComment;
    private bool _hoverCommentEnabled;
    /// <summary>
    /// Pending timer for the hover popup. It is replaced on each move over a commented cell, and
    /// HideCommentPopup stops it and clears it.
    /// </summary>
    private DispatcherTimer _popupTimer;
    /// <summary>
    /// Cell chosen by the last right-click, kept only if it lay in the grid's data area; OnComment
    /// and CanComment read it.
    /// </summary>
    private Range _commentCell;

    public override string HelpUrl => "https://help.docs.example/viewports-04d153ef-70a8-4007-bfce-6e6c529ebb64";

    public ViewportViewModel(ApplicationContext ctx)
      :this(ctx,null)
    {
    }
    
    private Point _splitPoint = Point.Empty; //Note that SplitX and SplitY are NOT necessarily in synch if one direction is set to false and the other true.
    /// <summary>
    /// Full address of the range when the split was last read. Comparing against it lets
    /// Refresh(false) still re-read the split once the range has changed.
    /// </summary>
    private string _lastSplitRangeCheck = "";
    /// <summary>
    /// Builds the commands, initialises the base control from the viewport, and then listens to its
    /// own PropertyChanged so that properties depending on ShowContextMenu follow it.
    /// </summary>
    public ViewportViewModel(ApplicationContext ctx, Viewport viewport) : base(ctx)
    {
      Viewport = viewport;
      Edit = new RelayCommand(_ => OnEdit());
      EditGrid = new RelayCommand(_ => OnEditGrid());
      GridProperties = new RelayCommand(_ => OnGridProperties());
      JumpToGrid = new RelayCommand(_ => OnJumpToGrid());
      RefreshView = new RelayCommand(_ => Refresh());
      Comment = new RelayCommand(_ => OnComment());
      InitControl(viewport);
      PropertyChanged += ViewportViewModel_PropertyChanged;
    }

    private void ViewportViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Properties derived from ShowContextMenu are raised as well, so bindings re-read them.
      if (e.PropertyName == "ShowContextMenu")
      {
        OnPropertyChanged(nameof(CanEditGrid));
        OnPropertyChanged(nameof(CanComment));
        OnPropertyChanged(nameof(ShowViewportContextMenu));
      }
    }

    /// <summary>
    /// Gathers the comment members for the right-clicked cell and opens the comment dialog, using
    /// the newer UI unless Shift is held. The grid and dependent reports are refreshed only when
    /// the dialog reports that comments changed.
    /// </summary>
    private void OnComment()
    {
      CubeCommentController ctrl = new CubeCommentController(DataEngine, Workbook);
      CubeCommentMemberCollection mems = ctrl.GetCellMembers(Grid,_commentCell);
      var blnChanged = false;
      FormExtensions.ShowDialog<ICubeComments,IVueCubeComments>(_ctx.Settings.UseNewGridTaskPane && !(System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift),
        f => f.SetContext(Grid.Report.Connection, mems, Grid.AllowComments, Grid.ShowChildrenComments),
        f => blnChanged = f.CommentsChanged);
      if (blnChanged)
      {
        Workbook.RefreshGrid(Grid);
        OnRefreshRequiredReports();
      }
    }

    public override string Caption {
      get
      {
        // When the caption is empty, UpdateCaption is asked for a default before the base value is
        // returned.
        if (base.Caption.IsNullOrEmpty())
        {
          //Set default caption. Setting the caption to just an empty string looks like it means null
          UpdateCaption();
        }

        return base.Caption;
      }
      set => base.Caption = value;
    }

    private bool UseVueUI
    {
      get {
        // Holding Shift falls back to the older dialog even when the setting selects the newer
        // one.
        return _ctx.Settings.UseNewGridTaskPane && !(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
      }
    }

    private void OnEditGrid()
    {
      // The grid is refreshed only when the editor returns true; a null dialog result counts as
      // false.
      if (Grid != null && FormExtensions.ShowDialog<IGridEditor, IVueGridEditor>(UseVueUI, f => f.Grid = Grid).GetValueOrDefault())
      {
        Workbook.RefreshGrid(Grid);	
        OnRefreshRequiredReports();
      }
    }

    private void OnGridProperties()
    {
      // The properties dialog gets the grid with an empty two-dimensional string array as its
      // context.
      if (Grid != null && FormExtensions.ShowDialog<IGridProperties>(f => f.SetContext(Grid, new string[,] {})).GetValueOrDefault())
      {
        Workbook.RefreshGrid(Grid);	
        OnRefreshRequiredReports();
      }
    }

    private void OnJumpToGrid()
    {
      if (Grid != null)
      {
        // First throws if no worksheet holds the grid. The sheet is unhidden before it is
        // activated, and then the grid's position cell is selected.
        var sheet = Workbook.Worksheets.First(s => s.Grids.Contains(Grid));
        if (sheet.Visible != Worksheet.Visibility.Visible)
        {
          sheet.Visible = Worksheet.Visibility.Visible;
        }
        Workbook.ActiveWorksheet = sheet;
        sheet.Cells[Grid.Position].Activate();
      }
    }

    public event EventHandler RefreshRequiredReports;
    
    private void OnRefreshRequiredReports()
    {
      RefreshRequiredReports?.Invoke(this, new EventArgs());
    }

    public ICommand RefreshView { get; set; }
    public ICommand Comment { get; set; }

    internal override void OnEdit()
    {
      // After a confirmed edit, the viewport is marked edited, the split and images are
      // recomputed, and the control is re-initialised from the possibly changed settings.
      if (FormExtensions.ShowDialog<IViewportEditor, IVueViewportEditor>(UseVueUI,f => f.Viewport = Viewport).GetValueOrDefault())
      {
        OnEdited();
        Refresh();
        InitControl(Viewport);
      }
    }

    
    public Viewport Viewport { get; set; }

    private int SplitColumn
    {
      get
      {
        // A viewport that cannot scroll reports column -1 in place of the cached split column.
        if (!CanScrollHorizontal)
        {
          return -1;
        }

        return SplitLocation.X;
      }
    }
    private int SplitRow
    {
      get
      {
        if (!CanScrollVertical)
        {
          return -1;
        }

        return SplitLocation.Y;
      }
    }
    public ICommand EditGrid { get; private set; }
    public ICommand GridProperties { get; private set; }
    public ICommand JumpToGrid { get; private set; }

    /// <summary>
    /// First grid on the range's worksheet that intersects a rectangle built from the range's first
    /// column and row and its column and row counts; it is null when the range is invalid or no
    /// grid intersects.
    /// </summary>
    private Grid Grid =>
      Range != null && Range.IsValid ? Range.Worksheet.Grids.FirstOrDefault(g => g.Intersects(new Rectangle(Range.FirstCell.Column, Range.FirstCell.Row, Range.ColumnCount, Range.RowCount))) : null;

    /// <summary>
    /// True only when the grid allows or shows comments and a right-click has stored a comment
    /// cell.
    /// </summary>
    public bool CanComment => (Grid?.AllowComments ?? false) || (Grid?.ShowComments ?? false) ? _commentCell != null : false;

    public bool IsGrid => Grid != null;

    /// <summary>
    /// Both scroll directions test only for the Scrollable type, so a scrollable viewport can split
    /// both ways.
    /// </summary>
    public bool CanScrollHorizontal
    {
      get
      {
        var vp = Viewport;
        return (vp != null) && vp.Type == Viewport.Types.Scrollable;
      }
    }
    public bool CanScrollVertical
    {
      get
      {
        var vp = Viewport;
        return (vp != null) && vp.Type == Viewport.Types.Scrollable;
      }
    }
    public Stretch ImageStretching
    {
      get
      {
        // Scrollable panes are drawn at natural size, aspect-locked ones scale uniformly, and
        // every other type, including a missing viewport, fills.
        if (Viewport?.Type == Viewport.Types.Scrollable)
        {
          //However it can't be 'None', because of the issues with doing that to handle overflow
          //If there is overflow then we will have made a 2-area split and end up only taking the minimum required as an image.
          return Stretch.None;
        }
        if (Viewport?.Type == Viewport.Types.AspectLocked)
        {
          return Stretch.Uniform;
        }
        return Stretch.Fill;
      }
    }

    public bool IsSplitHorizonal
    {
      //Are we currently split in the Y direction?
      get {
        if (Viewport == null)
        {
          return false;
        }

        // The split row must lie from the range's first row to its second-to-last row. For a 5-row
        // range starting at row 10, split rows 10 to 13 count, so the lower area keeps at least
        // one row.
        return Viewport.Range != null && Viewport.Range.IsValid && SplitRow.Between(Viewport.Range.Row, Viewport.Range.Row + Viewport.Range.RowCount - 2);
      }
    }
    public bool IsSplitVertical
    {
      //Are we currently split in the X direction?
      get
      {
        if (Viewport == null)
        {
          return false;
        }

        // The same test as the horizontal split, applied to columns and the split column.
        return Viewport.Range != null && Viewport.Range.IsValid && SplitColumn.Between(Viewport.Range.Column, Viewport.Range.Column + Viewport.Range.ColumnCount - 2);
      }
    }
    public float Left
    {
       get { return Viewport?.Left ?? 0; }
       set
       {
         // Writes through to the viewport and raises a change only when the value differs.
         if (Viewport.Left != value)
         {
           Viewport.Left = value;
           OnPropertyChanged(nameof(Left));
         }
       }
    }

    public float Top
    {
       get { return Viewport?.Top ?? 0; }
       set
       {
         if (Viewport.Top != value)
         {
           Viewport.Top = value;
           OnPropertyChanged(nameof(Top));
         }
       }
    }

    /// <summary>
    /// Rows from the range's first row through the split row. With Range.Row 10 and SplitRow 12
    /// this gives 3; it is 0 when there is no split.
    /// </summary>
    private int TopRowCount => IsSplitHorizonal ? SplitRow-Viewport.Range.Row+1 : 0;
    /// <summary>
    /// Columns from the range's first column through the split column, for example 2 for first
    /// column 2 and split column 3; it is 0 with no split.
    /// </summary>
    private int LeftColCount => IsSplitVertical ? SplitColumn-Viewport.Range.Column+1 : 0;

    private Point SplitLocation
    {
      get => _splitPoint;
      set => _splitPoint = value;
    }


    public void Refresh(bool blnUpdateSplitLocation = true, bool canSetFormula = true)
    {
      var recalc = blnUpdateSplitLocation;

      // The existing comment explains the disposable scope; everything that touches worksheet
      // ranges runs inside it.
      using (ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.Interfaces.ISaveActiveWindow>()) //Don't change the user's active cell or range
      {
        if (Viewport != null && Viewport.Type == Viewport.Types.FloatingObject)
        {
          // Floating objects have no range split, so a (-1,-1) point is stored.
          SplitLocation = new Point(-1, -1);
        }
        else if (Range != null)
        {
          // Even without a requested recalculation, the split is re-read when the range's address
          // differs from the one cached at the last read.
          if (!recalc && Range != null && _lastSplitRangeCheck != Range.GetAddress(true,true,true))
          {
            recalc = true;
          }

          if (recalc)
          {
            //We need to do this if (for instance) we resize the sheet.
            SplitLocation = Range.Worksheet.GetSplitInfo();
            _lastSplitRangeCheck = Range.GetAddress(true,true,true);
          }
        }

      }

      // A refresh formula is registered only for viewports with a valid range or a floating
      // object.
      if (canSetFormula && ViewportHasDrivingRange(Viewport))
      {
        Workbook.SetRefreshFormula("viewport", Viewport);
      }
      // A null property name raises a change for every property, so all pane images are fetched
      // again.
      OnPropertyChanged(null);
    }

    internal static bool ViewportHasDrivingRange(Viewport vp)
    {
      // Hacky hacky. The Floating Object type is telling a lie in the element so we should force it over here
      return vp != null && ((vp.Range != null && vp.Range.IsValid) || vp.Type == Viewport.Types.FloatingObject);
    }

    private Range Range
    {
      get
      {
        // A missing or invalid range yields null, so the pane properties need only test for null.
        var r = Viewport?.Range;
        if (r != null && r.IsValid)
        {
          return Viewport?.Range;
        }
        else
        {
          return null;
        }
      }
    }

    private Range BottomRightRange
    {
      get {
        if (Range != null)
        {
          // For a valid range this pane is always present and starts after the top rows and left
          // columns. For rows 10 to 19 and columns 2 to 7 split at row 12 and column 3, it covers
          // rows 13 to 19 and columns 4 to 7.
          return Range.Worksheet.Cells[Range.Row + TopRowCount, Range.Column + LeftColCount,
            Range.Row + Viewport.Range.RowCount - 1, Range.Column + Viewport.Range.ColumnCount - 1];
        }

        return null;
      }
    }

    private Range BottomLeftRange
    {
      get
      {
        // Left columns below the top rows; it exists only with a vertical split.
        return Range != null && IsSplitVertical
          ? Range.Worksheet.Cells[Range.Row + TopRowCount, Range.Column,
              Range.Row + Range.RowCount - 1, Range.Column + LeftColCount - 1]
          : (Range) null;
      }
    }

    private Range TopRightRange
    {
      get
      {
        // Top rows to the right of the left columns; it exists only with a horizontal split.
        return Range != null && IsSplitHorizonal
          ? Range.Worksheet.Cells[Range.Row, Range.Column + LeftColCount,
              Range.Row + TopRowCount - 1, Range.Column + Viewport.Range.ColumnCount - 1]
          : (Range) null;
      }
    }

    private Range TopLeftRange
    {
      get
      {
        // The corner above and left of the split; it needs both splits.
        return Range != null && IsSplitHorizonal && IsSplitVertical
          ? Range.Worksheet.Cells[Range.Row, Range.Column, Range.Row + TopRowCount - 1,
            Range.Column + LeftColCount - 1]
          : (Range) null;
      }
    }

    public Image AddBorders(Image img, bool checkHoriz, bool checkVert)
    {
      //To help highlight the splits I have added the bottom and right rules onto the images

      if (img != null && ((checkHoriz && IsSplitHorizonal) || (checkVert && IsSplitVertical)))
      {
        using (Graphics g = Graphics.FromImage(img))
        {
          if (checkHoriz && IsSplitHorizonal)
          {
            g.DrawLine(Pens.Silver, 0, img.Height-1, img.Width-1, img.Height-1);
          }

          if (checkVert && IsSplitVertical)
          {
            g.DrawLine(Pens.Silver, img.Width-1, 0, img.Width-1, img.Height-1);
          }
        }
      }
                    
      return img;
    }
    
    /// <summary>
    /// While a dashboard loads, every pane image property returns null and no bitmap is taken.
    /// </summary>
    public static bool CanGetBitmaps => !ApplicationContext.LoadingDashboard;

    /// <summary>
    /// Each pane gets rules only on its edges facing the split; the bottom-right pane gets none.
    /// </summary>
    public Image TopLeftImage => CanGetBitmaps ? AddBorders(TopLeftRange?.GetBitmap(), true, true) : null;
    public Image TopRightImage => CanGetBitmaps ? AddBorders(TopRightRange?.GetBitmap(), true, false) : null;
    public Image BottomLeftImage => CanGetBitmaps ? AddBorders(BottomLeftRange?.GetBitmap(), false, true) : null;
    public Image BottomRightImage
    {
      get
      {
        if (!CanGetBitmaps)
        {
          return null;
        }
        else if (Viewport?.Type == Viewport.Types.FloatingObject)
        {
          // Floating objects are captured from the object itself rather than from a range.
          return GetFloatingObjectImage();
        }

        return AddBorders(BottomRightRange?.GetBitmap(), false, false);
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private Image GetFloatingObjectImage()
    {
      //Attempt to copy the object from the worksheet
      try
      {
        IViewportControl control = null;
        SizeF srctSize = new SizeF(Viewport.Width, Viewport.Height);
        switch (Viewport.FloatingObjectType)
        {
          case FloatingObjectTypes.SmallMultipleChart:
            {
              Guid guid = new Guid(Viewport.FloatingObjectID);
              control = Workbook.GetOleObject<ISmallMultipleChart>(c => (c.Guid == guid));
              break;
            }
          case FloatingObjectTypes.Treemap:
            {
              Guid guid = new Guid(Viewport.FloatingObjectID);
              control = Workbook.GetOleObject<ITreemap>(c => (c.Guid == guid));
              break;
            }
          case FloatingObjectTypes.SpreadsheetChart:
          case FloatingObjectTypes.Image:
            return Workbook.GetImage(Viewport.FloatingObjectType, Viewport.FloatingObjectSheetName, Viewport.FloatingObjectID, srctSize);
          default:
            return null;
        }

        if (control != null)
        {
          //Remember the original size
          SizeF usrSize = control.SizeinPoints;
          bool blnVisible = control.InteractionControlsVisible;
          try
          {
            //Use the image in the viewport rather than the original
            control.SizeinPoints = srctSize;
            control.InteractionControlsVisible = false;

            return control.GetBitmap();
          }
          finally
          {
            //Change back to what it was
            control.SizeinPoints = usrSize;
            control.InteractionControlsVisible = blnVisible;
          }
        }
      }
      catch
      {
        //Nothing we can do. Something disappeared off the sheet.
      }
      return null;
    }

    /// <summary>
    /// Floating-object viewports need a fresh capture after resizing, because their image is taken
    /// at the viewport size.
    /// </summary>
    public bool RefreshAfterResize => Viewport?.Type == Viewport.Types.FloatingObject; // Then get a new image

    public void SetViewport(Viewport vp)
    {
      Viewport = vp;
      // A null name raises every property, since the whole viewport was swapped.
      OnPropertyChanged(null); //All properties have changed
    }

    public System.Drawing.Color? BorderColor => Viewport?.BorderColor;
    public int? BorderWidth => Viewport?.BorderWidth;

    /// <summary>
    /// Uses the viewport's own colour when set, otherwise the worksheet cells' colour, and null
    /// when there is no valid range.
    /// </summary>
    public System.Drawing.Color? BackgroundColor => Viewport != null && Viewport.BackColor != System.Drawing.Color.Empty
      ? Viewport.BackColor
      : Range?.Worksheet.Cells.BackColor;

    public HorizontalAlignments? ViewportHorizontalAlignment => Viewport?.HorizontalAlignment;
    public VerticalAlignments? ViewportVerticalAlignment => Viewport?.VerticalAlignment;

    /// <summary>
    /// Offset of the range image inside the viewport. For width 300 and range width 200 it is 100
    /// when right-aligned, 50 when centred and 0 otherwise; each width is truncated to int first.
    /// </summary>
    public int ViewportOffsetX => ViewportHorizontalAlignment == HorizontalAlignments.Right
        ? (int)Viewport.Width - (int)Viewport.Range.Width
        : ViewportHorizontalAlignment == HorizontalAlignments.Center
        ? ((int)Viewport.Width - (int)Viewport.Range.Width) / 2 : 0;

    public int ViewportOffsetY => ViewportVerticalAlignment == VerticalAlignments.Bottom
      ? (int)Viewport.Height - (int)Viewport.Range.Height
      : ViewportVerticalAlignment == VerticalAlignments.Center
        ? ((int)Viewport.Height - (int)Viewport.Range.Height) / 2 : 0;

    public event EventHandler<EventArgs<Range>> CellDoubleClick;
    public event EventHandler<EventArgs<Tuple<Range, Rectangle>>> CellClick;

    private void OnCellDoubleClick(Range range)
    {
      CellDoubleClick?.Invoke(this, new EventArgs<Range>(range));
    }
    private void OnCellClick(Range range, Rectangle area)
    {
      CellClick?.Invoke(this, new EventArgs<Tuple<Range, Rectangle>>(new Tuple<Range, Rectangle>(range, area)));
    }

    private Range GetViewportMouseCell(Point testlocation, double xscale, double yscale, out Rectangle position)
    {
      if (Viewport?.Range?.IsValid != true)
      {
        position = Rectangle.Empty;
        return null;
      }

      // The point is shifted by the alignment offsets so that it is relative to the range image
      // before the cell is looked up.
      return GetRangeMouseCell(Viewport.Range, new Point(testlocation.X - ViewportOffsetX, testlocation.Y - ViewportOffsetY) , xscale, yscale, out position);
    }

    /// <summary>
    /// Walks down from the range's first cell, adding each merge area's height divided by yscale
    /// until Y falls in the current band, then walks across columns the same way. It returns that
    /// merge area and its scaled rectangle. With yscale 2 and rows 20 high, bands are 10 apart, so
    /// Y=25 lands in the third row. Negative coordinates and COM failures return null with an empty
    /// position.
    /// </summary>
    public static Range GetRangeMouseCell(Range rng, Point testlocation, double xscale, double yscale, out Rectangle position)
    {
      if (testlocation.Y < 0 || testlocation.X < 0)
      {
        position = Rectangle.Empty;
        return null;
      }

      //Turn the x and y into a cell position within that image
      double colStartX = 0;
      double rowStartY = 0;

      try
      {
        var rangecell = rng[new Point(0, 0)];
        while (rangecell != null
               && !testlocation.Y.Between((int)rowStartY, (int)(rowStartY + (rangecell.MergeArea.Height / yscale))))
        {
          rowStartY += rangecell.MergeArea.Height / yscale;
          rangecell = rangecell.Offset(1, 0);
        }

        while (rangecell != null
               && !testlocation.X.Between((int)colStartX, (int)(colStartX + (rangecell.MergeArea.Width / xscale))))
        {
          colStartX += rangecell.MergeArea.Width / xscale;
          rangecell = rangecell.Offset(0, 1);
        }

        position = new Rectangle((int)colStartX, (int)rowStartY, (int)(rangecell.MergeArea.Width / xscale), (int)(rangecell.MergeArea.Height / yscale));

        return rangecell.MergeArea;
      }
      catch (System.Runtime.InteropServices.COMException)
      {
        position = Rectangle.Empty;
        return null;
      }
    }

    /// <summary>
    /// Cells whose formulas contain the text (partial match, searched by rows), as rectangles
    /// relative to the range's top-left corner.
    /// </summary>
    public static IEnumerable<RectangleF> FindCells(Range rng, string formula)
    {
      var top = rng.Top;
      var left = rng.Left;
      return rng.FindAll(formula, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByRows).Select(cell => new RectangleF((float)(cell.Left - left), (float)(cell.Top - top), (float)cell.Width, (float)cell.Height));
    }

    public void ImageDoubleClicked(Point pos, double xscale, double yscale)
    {
      // Only a hit on a cell raises the double-click event; the cell's rectangle is not needed.
      var r = GetViewportMouseCell(pos, xscale, yscale, out _);
      if (r != null)
      {
        OnCellDoubleClick(r);
      }
    }
    public void ImageClicked(Point pos, double xscale, double yscale)
    {
      // The click event carries the cell together with its scaled rectangle within the image.
      var r = GetViewportMouseCell(pos, xscale, yscale, out var area);
      if (r != null)
      {
        OnCellClick(r, area);
      }
    }

    public string HoverComment
    {
      get => _hoverComment;
      set
      {
        if (_hoverComment != value)
        {
          _hoverComment = value;
          OnPropertyChanged(nameof(HoverComment));
        }
      }
    }

    public bool HoverCommentOpen
    {
      get => _hoverCommentEnabled;
      set
      {
        if (_hoverCommentEnabled != value)
        {
          _hoverCommentEnabled = value;
          OnPropertyChanged(nameof(HoverCommentOpen));
        }
      }
    }

    public void ImageMouseLeave()
    {
      HideCommentPopup();
    }

    public void ImageRightClicked(Point pos, double xscale, double yscale)
    {
      // Clearing the cell first means a right-click outside a grid's data area disables
      // commenting.
      _commentCell = null; //Always reset comment cell
      var r = GetViewportMouseCell(pos, xscale, yscale, out _);
      if (IsGrid && r != null)
      {
        var area = Grid.GetDataArea();

        //Only accept the comment cell if we can
        if (area.Contains(r.Location))
        {
          _commentCell = r;
        }
      }

      //Trigger event to recheck if menu is enabled
      OnPropertyChanged(nameof(CanComment));

    }

    public void ImageMove(Point pos, double xscale, double yscale)
    {
      HideCommentPopup();
      var rng = GetViewportMouseCell(pos, xscale, yscale, out _);
      // Every move hides the popup and drops the timer, so the popup opens only after the pointer
      // rests for one second on a cell with comment text.
      if (rng != null && !string.IsNullOrEmpty(rng.Comment.Text))
      {
        HoverComment = rng.Comment.Text;
        // delay opened to prevent flashing.
        _popupTimer = new DispatcherTimer(DispatcherPriority.Normal);
        _popupTimer.Interval = TimeSpan.FromSeconds(1);
        _popupTimer.Tick += (obj, e) => { HoverCommentOpen = true; };
        _popupTimer.Start();
      }
    }

    public bool CanEditGrid => IsGrid && ShowContextMenu;
    /// <summary>
    /// The runtime menu appears only when commenting is possible; the design-time menu appears
    /// whenever it is enabled.
    /// </summary>
    public bool ShowViewportContextMenu => ShowContextMenu || (ShowRuntimeContextMenu && CanComment);

    private void HideCommentPopup()
    {
      if (_popupTimer != null)
      {
        _popupTimer.Stop();
        _popupTimer = null;
      }
      HoverCommentOpen = false;
    }
  }
}
