/*
 * Draws editing handles over one dashboard item and turns mouse drags into grid placement on its
 * view model. A dashed border, a bottom-right resize thumb and a move thumb are the adorner's own
 * visual children, and the code arranges them by hand instead of leaving them to layout. Each drag
 * records its starting state in DragStarted. During DragDelta, SnapToGrid converts pointer
 * movement into whole rows and columns, which are written to the item's DashboardItemViewModel as
 * Row, Column, RowSpan or ColumnSpan. DragCompleted puts the handles back at the element's
 * corners. All grid measurements come from the nearest Grid ancestor of the adorned element.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using TalmeVio.ViewModel;
using System.Windows.Controls;
namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
public class DashboardItemAdorner : Adorner
{
private Thumb _resizer;
private Rectangle _border;
private Thumb _mover;
private VisualCollection visualChildren;
/// <summary>
/// Pixel offset of the item's top-left cell and the pointer position inside DashboardGrid, both
/// captured when a move begins.
/// </summary>
private Point _startDragPosition;
private Point _startDragMousePosition;
/// <summary>
/// Item size when a resize begins; HandleBottomRight adds the drag offset to it.
/// </summary>
private Size _startDragSize;
private Grid DashboardGrid
{
get
{
// Looked up on every read, so each measurement reflects the grid the element currently sits in.
return ((DependencyObject)base.AdornedElement).FindParent<Grid>();
}
}
/// <summary>
/// Initializes a new instance of the <see cref="T:System.Windows.Documents.Adorner"/> class.
/// </summary>
/// <param name="adornedElement">The element being adorned.</param>
/// <exception cref="T:System.ArgumentNullException">If <paramref name="adornedElement"/> is null.</exception>
public DashboardItemAdorner(DashboardItemView adornedElement) : base(adornedElement)
{
this.visualChildren = new VisualCollection(this);
this._resizer = new Thumb();
this._resizer.Cursor = System.Windows.Input.Cursors.SizeNWSE;
this._resizer.Height = 10.0;
this._resizer.Width = 10.0;
this._resizer.Opacity = 0.4;
this._resizer.Background = new SolidColorBrush(Colors.MediumBlue);
this._resizer.DragStarted += this.BottomRight_DragStarted;
this._resizer.DragDelta += this.HandleBottomRight;
this._resizer.DragCompleted += this.BottomRight_DragCompleted;
this._mover = new Thumb();
this._mover.Cursor = System.Windows.Input.Cursors.SizeAll;
this._mover.Style = System.Windows.Application.Current.FindResource("MoveThumb") as Style;
this._mover.DragStarted += this._mover_DragStarted;
this._mover.DragDelta += this._mover_DragDelta;
this._mover.DragCompleted += this._mover_DragCompleted;
this._border = new Rectangle();
this._border.Stroke = new SolidColorBrush(Colors.Black);
this._border.StrokeThickness = 1.0;
this._border.StrokeDashArray = new DoubleCollection
{
4.0,
4.0
};
this._border.Opacity = 0.4;
// The order of adding sets the drawing order: the border is at the bottom and the move thumb is on
// top.
this.visualChildren.Add(this._border);
this.visualChildren.Add(this._resizer);
this.visualChildren.Add(this._mover);
this.SetBottomRightPosition();
}
public void AdornedElement_SizeChanged()
{
Thumb resizer = this._resizer;
// The resizer is transparent only while a resize drag is in progress. Skipping then keeps the
// border at the size HandleBottomRight drew instead of snapping it back to the element.
if (((resizer != null) ? new double?(resizer.Opacity) : null) > 0.0)
{
this.SetBottomRightPosition();
}
}
private void _mover_DragCompleted(object sender, DragCompletedEventArgs e)
{
this.SetBottomRightPosition();
}
private void _mover_DragDelta(object sender, DragDeltaEventArgs e)
{
DashboardItemViewModel dashboardItemViewModel = (base.AdornedElement as DashboardItemView).DataContext as DashboardItemViewModel;
Point position = Mouse.GetPosition(this.DashboardGrid);
// Start offset plus pointer movement: an item that started at 200 with the mouse at 250, with the
// mouse now at 330, gives 280.
double left = this._startDragPosition.X - (this._startDragMousePosition.X - position.X);
double top = this._startDragPosition.Y - (this._startDragMousePosition.Y - position.Y);
// SnapToGrid counts tracks whose start is at or before the offset, so subtracting one gives the
// index of the track containing it. With 100-pixel columns, 150 yields 2 and so column 1, and 0
// yields column 0.
dashboardItemViewModel.Column = Math.Max(0, this.SnapToGrid(left, true, 0, false) - 1);
dashboardItemViewModel.Row = Math.Max(0, this.SnapToGrid(top, false, 0, false) - 1);
// Shifts the dashed border by the offset the thumb reports, so it follows the pointer between
// snaps.
this._border.Arrange(new Rect(e.HorizontalChange, e.VerticalChange, this._border.ActualWidth, this._border.ActualHeight));
}
private double ColumnWidth
{
get
{
// The first column's width stands for every column; with no column definitions the whole grid
// counts as one.
if (this.DashboardGrid.ColumnDefinitions.Count <= 0)
{
return this.DashboardGrid.ActualWidth;
}
return this.DashboardGrid.ColumnDefinitions[0].ActualWidth;
}
}
private double RowHeight
{
get
{
if (this.DashboardGrid.RowDefinitions.Count <= 0)
{
return this.DashboardGrid.ActualHeight;
}
return this.DashboardGrid.RowDefinitions[0].ActualHeight;
}
}
private void _mover_DragStarted(object sender, DragStartedEventArgs e)
{
DashboardItemView dashboardItemView = base.AdornedElement as DashboardItemView;
double left = 0.0;
double top = 0.0;
// Sums the heights of the rows above the item, and below that the widths of the columns to its
// left, to get its pixel position. Row and Column must not exceed the number of definitions, or
// the indexer throws.
for (int i = 0; i < dashboardItemView.ViewModel.Row; i++)
{
top += this.DashboardGrid.RowDefinitions[i].ActualHeight;
}
for (int j = 0; j < dashboardItemView.ViewModel.Column; j++)
{
left += this.DashboardGrid.ColumnDefinitions[j].ActualWidth;
}
this._startDragPosition = new Point(left, top);
this._startDragMousePosition = Mouse.GetPosition(this.DashboardGrid);
}
private void BottomRight_DragStarted(object sender, DragStartedEventArgs e)
{
DashboardItemView dashboardItemView = base.AdornedElement as DashboardItemView;
this._startDragSize = new Size(dashboardItemView.ActualWidth, dashboardItemView.ActualHeight);
// Hiding the resizer marks a resize in progress for AdornedElement_SizeChanged.
this._resizer.Opacity = 0.0;
}
private void BottomRight_DragCompleted(object sender, DragCompletedEventArgs e)
{
this.SetBottomRightPosition();
this._resizer.Opacity = 0.4;
}
private void SetBottomRightPosition()
{
DashboardItemView dashboardItemView = base.AdornedElement as DashboardItemView;
// The resizer sits inside the bottom-right corner and the border covers the element. The move
// thumb is centred on the top-left corner, so half of it lies outside.
this._resizer.Arrange(new Rect(dashboardItemView.ActualWidth - this._resizer.Width, dashboardItemView.ActualHeight - this._resizer.Height, this._resizer.Width, this._resizer.Height));
this._border.Arrange(new Rect(0.0, 0.0, dashboardItemView.ActualWidth, dashboardItemView.ActualHeight));
this._mover.Arrange(new Rect(0.0 - this._mover.Width / 2.0, 0.0 - this._mover.Height / 2.0, this._mover.Width, this._mover.Height));
}
private void HandleBottomRight(object sender, DragDeltaEventArgs args)
{
DashboardItemViewModel dashboardItemViewModel = (base.AdornedElement as DashboardItemView).DataContext as DashboardItemViewModel;
// Negative drags are clamped, so the size never goes below zero.
double width = Math.Max(0.0, this._startDragSize.Width + args.HorizontalChange);
double height = Math.Max(0.0, this._startDragSize.Height + args.VerticalChange);
dashboardItemViewModel.ColumnSpan = this.SnapToGrid(width, true, dashboardItemViewModel.Column, true);
// Clamps the span so it ends at the last column: at Column 3 of 5 columns, a snapped span of 4
// becomes 2.
if (dashboardItemViewModel.Column + dashboardItemViewModel.ColumnSpan > this.DashboardGrid.ColumnDefinitions.Count)
{
dashboardItemViewModel.ColumnSpan = this.DashboardGrid.ColumnDefinitions.Count - dashboardItemViewModel.Column;
}
dashboardItemViewModel.RowSpan = this.SnapToGrid(height, false, dashboardItemViewModel.Row, true);
if (dashboardItemViewModel.Row + dashboardItemViewModel.RowSpan > this.DashboardGrid.RowDefinitions.Count)
{
dashboardItemViewModel.RowSpan = this.DashboardGrid.RowDefinitions.Count - dashboardItemViewModel.Row;
}
// The border follows the unsnapped size, so the user sees the exact drag.
this._border.Arrange(new Rect(0.0, 0.0, width, height));
}
/// <summary>
/// Counts tracks from start for as long as targetval is at least the running total plus a
/// tolerance. For resizing, the tolerance is 20% of the first track, so a span grows only once the
/// drag passes a boundary by that much. With 100-pixel columns, 110 gives 1, 130 gives 2, and
/// anything under 20 gives 0.
/// </summary>
private int SnapToGrid(double targetval, bool columns, int start, bool forResize)
{
double extent = 0.0;
double tolerance = 0.0;
if (forResize)
{
tolerance = (columns ? this.ColumnWidth : this.RowHeight) * 0.2;
}
int result = 0;
for (int i = start; i < (columns ? this.DashboardGrid.ColumnDefinitions.Count : this.DashboardGrid.RowDefinitions.Count); i++)
{
if (targetval < extent + tolerance)
{
break;
}
extent += (columns ? this.DashboardGrid.ColumnDefinitions[i].ActualWidth : this.DashboardGrid.RowDefinitions[i].ActualHeight);
result++;
}
return result;
}
/// <summary>
/// Exposes the three handles to WPF's visual tree so they are rendered and hit-tested.
/// </summary>
protected override int VisualChildrenCount
{
get
{
return this.visualChildren.Count;
}
}
protected override Visual GetVisualChild(int index)
{
return this.visualChildren[index];
}
}
}
