/*
 * Shows a rendered image of an annotated viewport's active slide and lays an editable selection
 * rectangle, a line overlay and adorners over it so shapes can be moved, resized and measured.
 * When the DataContext is set, the control subscribes to the view model and to its
 * additional-selection collection, and creates an AnnotatedViewSerialiser that produces the image
 * in Refresh. Mouse clicks are converted with DUIToPoints and passed to the view model, which
 * picks the selection. Its HasSelection change makes UpdateSelection rebuild the adorners. Drags
 * and arrow keys move the canvas elements first, and the new layout is sent back in points only
 * when the drag or key press ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using GemBox.Presentation;
using System.Windows.Threading;
using TalmeVio.View;
using TalmeVio.View.Charting;
using TalmeVio.Resources;
using TalmeVio.Excel.Model;
using TalmeVio.Controller;
using TalmeVio.View.Charting.Json.RenderedObjects;
using System.Drawing;
using TalmeVio.View.Charting.Json;
using Newtonsoft.Json;
using System.Windows.Markup;
using TalmeVio.Model;
using TalmeVio.Data;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Windows.Point;
using System.Windows.Ink;
using TalmeVio.Excel.Controller;
using System.Threading.Tasks;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
	public partial class AnnotatedViewportView : ExcelResizeableControl, IAnnotatedViewport
	{
		private ApplicationContext _ctx;
		private AnnotatedViewportSelectionAdorner _selectionsAdorner;
		private AnnotatedViewSerialiser _serialiser;
		/// <summary>
		/// Adorner for rectangular selections; replaced on every UpdateSelection and null when
		/// nothing, or only a line, is selected.
		/// </summary>
		AnnotatedViewportAdorner _adorner = null;
        /// <summary>
        /// Adorner for line selections, attached to _lineSelection; at most one of it or _adorner
        /// exists after UpdateSelection.
        /// </summary>
        AnnotatedViewportAdorner _lineadorner = null;
        bool _inDrawSelection = false;
		PointF _drawSelectionAnchor;
        /// <summary>
        /// Set by arrow-key nudges and cleared on key up, so repeated moves while a key is held are
        /// reported to the view model once.
        /// </summary>
        bool _hasPendingShapeMove = false;

        public AnnotatedViewportView(ApplicationContext ctx, WorkbookSet wbs)
		{
			InitializeComponent();
			this._ctx = ctx;
			this._wbs = wbs;
			// Subscribed before any view model is assigned, so setting Viewport or DataContext
			// later runs the wiring in the handler.
			this.DataContextChanged += AnnotatedViewportView_DataContextChanged;
		}

        void AnnotatedViewportView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
			// Handlers are removed from the outgoing view model so a replaced view model no longer
			// drives this control.
			if (e.OldValue is AnnotatedViewportViewModel oldvm)
			{
				oldvm.PropertyChanged -= Vm_PropertyChanged;
				if (_serialiser != null)
				{
					_serialiser.GetDynamicChartOjects -= Serialiser_GetDynamicChartOjects;
					oldvm.AdditionalSelections.CollectionChanged -= AdditionalSelections_CollectionChanged;
				}
			}
			if (e.NewValue is AnnotatedViewportViewModel vm)
			{
				vm.PropertyChanged += Vm_PropertyChanged;
				vm.AdditionalSelections.CollectionChanged += AdditionalSelections_CollectionChanged;

				// A new serialiser is built for each view model's viewport, and Refresh(false)
				// renders the first image without creating a slide.
				_serialiser = new AnnotatedViewSerialiser(vm.Viewport);
				_serialiser.GetDynamicChartOjects += Serialiser_GetDynamicChartOjects;
				Refresh(false);
			}
		}

		private void AdditionalSelections_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// The selection adorner is created lazily on the image's adorner layer the first time
			// the collection changes, then reused.
			if (_selectionsAdorner == null)
			{
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(_image);
				_selectionsAdorner = new AnnotatedViewportSelectionAdorner(_image, ViewModel.Controller);
				adornerLayer.Add(_selectionsAdorner);
			}
			// A snapshot list is passed, so the adorner does not hold the live collection.
			_selectionsAdorner.UpdateSelections(ViewModel.AdditionalSelections.ToList());
		}

		private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			// An empty property name means every property may have changed, so the whole image is
			// re-rendered.
			if (string.IsNullOrEmpty(e.PropertyName))
			{
				Refresh(false);
			}
			if (e.PropertyName == nameof(AnnotatedViewportViewModel.HasSelection) || e.PropertyName == nameof(AnnotatedViewportViewModel.IsSelectionMeasureFlipped))
			{
				UpdateSelection();
			}
			// Only an existing adorner is updated here; a new adorner reads SnapToGuides when
			// UpdateSelection creates it.
			if (e.PropertyName == nameof(AnnotatedViewportViewModel.SnapToGuides))
            {
                if (_adorner != null)
                {
                    _adorner.SnapToGuides = ViewModel.SnapToGuides;
                }
            }
		}

		private void UpdateSelection()
		{
			AdornerLayer layer = AdornerLayer.GetAdornerLayer(_selection);
            AdornerLayer linelayer = AdornerLayer.GetAdornerLayer(_lineSelection);

			// Old adorners are removed and their handlers unhooked before new ones are made, so
			// completed adjustments are never reported twice.
			if (_adorner != null)
			{
				layer.Remove(_adorner);
				_adorner.AdjustmentCompleted -= _adorner_AdjustmentCompleted;
				_adorner = null;
			}

            if (_lineadorner != null)
            {
                linelayer.Remove(_lineadorner);
				_lineadorner.AdjustmentCompleted -= _newadorner_MoveCompleted;
                _lineadorner = null;
            }

            if (ViewModel.HasSelection)
			{
				// The selection element is sized, rotated and positioned first, so the new adorner
				// attaches to its current bounds.
				UpdateSelectionLocation();

                if (ViewModel.HasLineSelection)
                {
                    _lineadorner = new AnnotatedViewportAdorner(AnnotatedViewportAdorner.AdornerTypes.Line, _lineSelection, true, null);
                    _lineadorner.SelectionItem = _selection;
                    _lineadorner.AdjustmentCompleted += _newadorner_MoveCompleted;
                    linelayer.Add(_lineadorner);
                    _selection.Cursor = Cursors.SizeAll;
                }
                else
                {
                    // Selections that are not source ranges are passed as constrained; they also
                    // get the SizeAll cursor below.
                    bool isConstrained = !ViewModel.IsSelectionSourceRange;
                    List<RectangleF> allOtherRects = null;
                    // Rectangles of the other shapes, converted from points, are given only for a
                    // single ungrouped selection; otherwise the adorner gets null.
                    if (!ViewModel.IsSelectionInGroup && !ViewModel.HasAdditionalSelections)
                    {
                        allOtherRects = ViewModel.GetAllOtherRects().Select(r => new RectangleF((float)r.Left.PointsToDUI(), (float)r.Top.PointsToDUI(), (float)r.Width.PointsToDUI(), (float)r.Height.PointsToDUI())).ToList();
                    }
                    AnnotatedViewportAdorner.AdornerTypes type = AnnotatedViewportAdorner.AdornerTypes.Normal;
                    bool snapToGuides = ViewModel.SnapToGuides;
                    // Measure selections get the Measure adorner type and never snap to guides,
                    // whatever SnapToGuides says.
                    if (ViewModel.IsSelectionMeasure)
                    {
                        type = AnnotatedViewportAdorner.AdornerTypes.Measure;
                        snapToGuides = false;
                    }

                    _adorner = new AnnotatedViewportAdorner(type, _selection, isConstrained, allOtherRects);
                    if (ViewModel.IsSelectionMeasure)
                    {
                        // The rotation string may end in "F" for flipped; the suffix is trimmed
                        // before matching, so "180F" gives MeasureFlipped true and direction
                        // Right, and values other than 0, 90, 180 and 270 keep the adorner's
                        // default direction.
                        string shape = ViewModel.Controller.GetShapeRotation(ViewModel.SelectedShape);
                        var measurePositions = AnnotatedViewportController.GetMeasurePositions(ViewModel.SelectionWidth, ViewModel.SelectionHeight, 5, 5, shape, 1);
                        _adorner.MeasureFixedPoint = measurePositions["XL3KeepCenter"];
                        _adorner.MeasureVariablePoint = measurePositions["XL3KeepBottom"];
                        _adorner.MeasureFlipped = shape.EndsWith("F");

                        switch (shape.TrimEnd('F'))
                        {
                            case "0":
                                _adorner.MeasureDirection = ExpandDirection.Left;
                                break;

                            case "90":
                                _adorner.MeasureDirection = ExpandDirection.Up;
                                break;

                            case "180":
                                _adorner.MeasureDirection = ExpandDirection.Right;
                                break;

                            case "270":
                                _adorner.MeasureDirection = ExpandDirection.Down;
                                break;
                        }
                    }
                    _adorner.AdjustmentCompleted += _adorner_AdjustmentCompleted;
                    _adorner.SnapToGuides = snapToGuides;
                    layer.Add(_adorner);
                    if (ViewModel?.IsSelectionSourceRange == false)
                    {
                        _selection.Cursor = System.Windows.Input.Cursors.SizeAll;
                    }
                    else
                    {
                        _selection.Cursor = System.Windows.Input.Cursors.Arrow;
                    }
                    // Focus goes to the selection so its PreviewKeyDown handler receives Delete,
                    // arrow and undo keys.
                    _selection.Focus();
                    Keyboard.Focus(_selection);
                }
			}
			else
			{
				// With no selection the extra selection outlines are cleared and keyboard focus
				// returns to the control itself.
				_selectionsAdorner?.UpdateSelections(null);
				Keyboard.Focus(this);
			}
		}

		private void _newadorner_MoveCompleted(object sender, EventArgs e)
        {
			// The line's end points are in canvas units because _lineSelection sits at canvas
			// origin; they are converted back to points for the view model.
			ViewModel.SelectionLineMoved(_lineSelection.X1.DUIToPoints(), _lineSelection.Y1.DUIToPoints(), _lineSelection.X2.DUIToPoints(), _lineSelection.Y2.DUIToPoints());
        }
        private void UpdateSelectionLocation()
		{
			_selection.Width = ViewModel.SelectionWidth.PointsToDUI();
			_selection.Height = ViewModel.SelectionHeight.PointsToDUI();
			// Rotation is applied around the element's centre (origin 0.5, 0.5), matching the
			// stored SelectionRotation.
			_selection.RenderTransform = new RotateTransform(ViewModel.SelectionRotation);
			_selection.RenderTransformOrigin = new Point(0.5, 0.5);

			Canvas.SetLeft(_selection, ViewModel.SelectionLeft.PointsToDUI());
			Canvas.SetTop(_selection, ViewModel.SelectionTop.PointsToDUI());

            if (ViewModel.HasLineSelection)
            {
                // The line is pinned to the canvas origin so X1..Y2 can be written directly as
                // canvas coordinates.
                Canvas.SetLeft(_lineSelection, 0);
                Canvas.SetTop(_lineSelection, 0);
                double left = ViewModel.SelectionLeft.PointsToDUI();
                double top = ViewModel.SelectionTop.PointsToDUI();
                double right = (ViewModel.SelectionLeft + ViewModel.SelectionWidth).PointsToDUI();
                double bottom = (ViewModel.SelectionTop + ViewModel.SelectionHeight).PointsToDUI();

                // For a shape drawn as a line, the end points are the midpoints of the top and
                // bottom edges, e.g. left 0, top 0, width 10, height 20 gives (5,0) and (5,20);
                // both are passed to RotatePoint with the shape centre (5,10) and
                // SelectionRotation.
                if(ViewModel.IsShapeAsLine)
                {
                    float halfWidth = (float)(ViewModel.SelectionWidth / 2f).PointsToDUI();
                    float halfHeight = (float)(ViewModel.SelectionHeight / 2f).PointsToDUI();
                    PointF shapeTopLeft = new PointF((float)left + halfWidth, (float)top);
                    PointF shapeBottomRight = new PointF((float)right - halfWidth, (float)bottom);
                    var rotatedShapeTopLeft = AnnotatedViewportController.RotatePoint(shapeTopLeft, new PointF(shapeTopLeft.X, shapeTopLeft.Y + halfHeight), ViewModel.SelectionRotation);
                    var rotatedShapeBottomRight = AnnotatedViewportController.RotatePoint(shapeBottomRight, new PointF(shapeBottomRight.X, shapeTopLeft.Y + halfHeight), ViewModel.SelectionRotation);
                    _lineSelection.X1 = rotatedShapeTopLeft.X;
                    _lineSelection.Y1 = rotatedShapeTopLeft.Y;
                    _lineSelection.X2 = rotatedShapeBottomRight.X;
                    _lineSelection.Y2 = rotatedShapeBottomRight.Y;
                }
                else
                {
                    // Flips swap the ends: with left 10 and right 50, a horizontal flip gives X1 =
                    // 50 and X2 = 10.
                    _lineSelection.X1 = ViewModel.SelectionFlippedHorizontal ? right : left;
                    _lineSelection.Y1 = ViewModel.SelectionFlippedVertical ? bottom : top;
                    _lineSelection.X2 = ViewModel.SelectionFlippedHorizontal ? left : right;
                    _lineSelection.Y2 = ViewModel.SelectionFlippedVertical ? top : bottom;
                }

                // The rectangle border is hidden for line selections, so only the line is visible.
                _selection.BorderThickness = new Thickness(0);
            }
            else
            {
                _selection.BorderThickness = new Thickness(1);
                if (ViewModel.IsSelectionMeasure)
                {
                    // Measure selections are drawn at 0.1 opacity; other rectangles are fully
                    // opaque.
                    _selection.Opacity = 0.1;
                }
                else
                {
                    _selection.Opacity = 1;
                }
            }
		}


		void _adorner_AdjustmentCompleted(object sender, EventArgs e)
		{
            _lineadorner?.ClearLastLinePos();
			// ActualWidth and ActualHeight are used because the adorner may have resized the
			// element during the adjustment.
			ViewModel.SelectionLayoutChanged(Canvas.GetLeft(_selection).DUIToPoints(), Canvas.GetTop(_selection).DUIToPoints(), _selection.ActualWidth.DUIToPoints(), _selection.ActualHeight.DUIToPoints());
            if (ViewModel.HasAdditionalSelections)
            {
                _selectionsAdorner?.Refresh();
            }
        }

		public override bool DoDelete()
		{
			// Nothing is removed unless the user confirms; the return value tells the caller
			// whether the viewport was deleted.
			if (MessageBox.Show(TextResources.GetString("deleteViewportCheck"), TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				_ctx.Workbook.ClearRefreshFormula("viewport", Viewport);
				// The viewport is removed from every worksheet whose collection contains it.
				foreach (Worksheet sheet in _ctx.Workbook.Worksheets)
				{
					if (sheet.AnnotatedViewports.Contains(Viewport))
					{
						sheet.AnnotatedViewports.Remove(Viewport);
					}
				}
				return true;
			}
			else
			{
				return false;
			}
		}




		/// <summary>
		/// Parameterless construction resolves the context and workbook set through ServiceProvider
		/// and registers the control as a new dashboard control.
		/// </summary>
		public AnnotatedViewportView()
			: base()
		{
			InitializeComponent();
			_ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
			_wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
			DashboardItemView.OnNewDashboardControl(this);
		}

		public void StartEdit()
		{
			ViewModel.IsEditing = true;
		}

		public void Refresh(bool autoCreateSlide)
		{
			// The active slide is recorded before rendering because rendering with autoCreateSlide
			// can change it.
			int index = Viewport.ActiveSlide;
			_image.Visibility = Visibility.Visible;
			_image.Source = _serialiser.RenderAsImageSource(autoCreateSlide);
            // OnDataChanged is queued on the dispatcher at ContextIdle priority instead of being
            // called directly.
            Dispatcher.Invoke(() => { OnDataChanged(); }, DispatcherPriority.ContextIdle);
			if (ViewModel.HasSelection)
			{
				UpdateSelectionLocation();
			}
			
			// The undo history is cleared when rendering left a different slide active than
			// before.
			if (Viewport.ActiveSlide != index)
			{
				ViewModel.ClearUndoStack();
			}
		}

		/// <summary>
		/// Supplies chart data to the serialiser by Guid; when no small-multiple chart with that
		/// Guid exists, e.Value is left unset.
		/// </summary>
		private async Task Serialiser_GetDynamicChartOjects(object sender, EventArgsWithReturnValue<Guid, Tuple<System.Drawing.Image, TalmeVio.View.Charting.Json.RenderedObjects.SmallMultipleChart>> e)
		{
			var workbook = (TalmeVio.Excel.Model.Workbook)_ctx.Workbook;
			if (workbook.GetOleObject<INewSmallMultipleChart>(c => c.Guid == e.Data) is INewSmallMultipleChart chart)
			{
				var data = await chart.GetRenderedObjects();
				var image = await chart.GetImageAsync(1, true);
				e.Value = new Tuple<System.Drawing.Image, TalmeVio.View.Charting.Json.RenderedObjects.SmallMultipleChart>(image, data);
				// Once the chart data is available, a re-render is queued at ApplicationIdle
				// priority so the image uses it.
				Dispatcher.InvokeAsync(() => { Refresh(false); }, DispatcherPriority.ApplicationIdle);
			}
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
		}

		public AnnotatedViewport Viewport
		{
			get
			{
				return ViewModel?.Viewport;
			}
			set
			{
				// A null value is ignored; any other value gets a fresh view model, and the
				// DataContext change handler rewires events and renders.
				if (value != null)
				{
					this.DataContext = new AnnotatedViewportViewModel(_ctx, value);
				}
			}
		}

		public AnnotatedViewportViewModel ViewModel
		{
			get
			{
				return DataContext as AnnotatedViewportViewModel;
			}
		}

		public override Guid Guid
		{
			get
			{
				// Guid.Empty is returned while no view model or viewport is attached.
				return Viewport?.Guid ?? Guid.Empty;
			}
		}

		public override IFloatingObject FloatingObject
		{
			get
			{
				return Viewport;
			}
		}


		#region Mouse and Keyboard events
		private void _documentViewer_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Only left clicks in editing mode act: a double click runs EditSelection, and a
			// single click selects.
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				var mousePos = e.GetPosition(sender as UIElement);
				if (ViewModel?.IsEditing ?? false)
				{
					if (e.ClickCount == 2)
					{
						if (ViewModel.EditSelection?.CanExecute(null) ?? false)
						{
							ViewModel.EditSelection.Execute(null);
						}
					}
					else
					{
						// When the slide is missing, the click only re-renders with slide creation
						// and does not select anything.
						if (ViewModel.SlideIsMissing)
						{
							Refresh(true);
							return;
						}

						// The click position is converted to points; holding Ctrl is passed as a
						// flag with it.
						ViewModel.HandleMouseDown(new Point(mousePos.X.DUIToPoints(), mousePos.Y.DUIToPoints()), (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);

                        // Only the position is set here; size and adorners follow from the view
                        // model's selection change notifications.
                        Canvas.SetLeft(_selection, ViewModel.SelectionLeft.PointsToDUI());
                        Canvas.SetTop(_selection, ViewModel.SelectionTop.PointsToDUI());
                    }
				}
			}
        }

		private void _selection_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			ICommand cmd = null;
			// Arrow keys nudge by one canvas unit; Ctrl+Y and Ctrl+Z run Redo and Undo when they
			// can execute.
			switch (e.Key)
			{
				case Key.Delete:
					cmd = ViewModel.DeleteSelection;
					break;
				case Key.Up:
					AdjustShapePosition(0, -1);
					break;
				case Key.Left:
					AdjustShapePosition(-1, 0);
					break;
				case Key.Right:
					AdjustShapePosition(1, 0);
					break;
				case Key.Down:
					AdjustShapePosition(0, 1);
					break;
				case Key.Y:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						if (ViewModel?.Redo?.CanExecute(null) ?? false)
						{
							ViewModel.Redo.Execute(null);
						}
					}
					break;
				case Key.Z:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						if (ViewModel?.Undo?.CanExecute(null) ?? false)
						{
							ViewModel.Undo.Execute(null);
						}
					}
					break;
			}
			if (cmd != null && cmd.CanExecute(null))
			{
				cmd.Execute(null);
			}
			// Every key that reaches this handler is marked handled, including keys with no
			// action.
			e.Handled = true;
		}

		private void AdjustShapePosition(int xoffset, int yoffset)
		{
			if(ViewModel.HasSelection)
			{
				// Both the rectangle and the line end points are moved, whichever one is visible,
				// so they stay aligned.
				Canvas.SetTop(_selection, Canvas.GetTop(_selection) + yoffset);
				Canvas.SetLeft(_selection, Canvas.GetLeft(_selection) + xoffset);
				_lineSelection.X1 += xoffset;
				_lineSelection.X2 += xoffset;
                _lineSelection.Y1 += yoffset;
                _lineSelection.Y2 += yoffset;
				_hasPendingShapeMove = true;
			}
        }

		private void _selection_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			if(_hasPendingShapeMove)
			{
                // Width and Height are read instead of ActualWidth and ActualHeight, since a nudge
                // changes only the position.
                ViewModel.SelectionLayoutChanged(Canvas.GetLeft(_selection).DUIToPoints(), Canvas.GetTop(_selection).DUIToPoints(), _selection.Width.DUIToPoints(), _selection.Height.DUIToPoints());
				_hasPendingShapeMove = false;
                if (ViewModel.HasAdditionalSelections)
                {
                    _selectionsAdorner?.Refresh();
                }
            }
		}

		private void UpdateMousePosition()
		{
			if (ViewModel != null)
			{
				// The pointer position over the image is stored on the view model in points when
				// the right button is pressed.
				Point mousePos = Mouse.GetPosition(_image);
				ViewModel.MouseX = (float)mousePos.X.DUIToPoints();
				ViewModel.MouseY = (float)mousePos.Y.DUIToPoints();
			}
		}

		private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.RightButton == MouseButtonState.Pressed)
			{
				UpdateMousePosition();
			}
			if(e.LeftButton == MouseButtonState.Pressed)
			{
                // A left press over the selection below the image's top edge is forwarded to the
                // same handler as clicks on the image.
                if (e.GetPosition(_image).Y > 0 && _selection.IsMouseOver)
				{
					_documentViewer_MouseDown(_image, e);
				}
			}
		}



		private void _selection_MouseEnter(object sender, MouseEventArgs e)
        {
			Keyboard.Focus(_selection);
		}

		private void _documentViewer_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// Mouse moves over the viewer are always marked handled, so they do not bubble
			// further.
			e.Handled = true;
		}
		private void Powerpoint_Click(object sender, RoutedEventArgs e)
		{
			// The document is saved to a temporary path with ".tmp" replaced by ".pptx" and opened
			// with its associated program.
			string tempFileName = System.IO.Path.GetTempFileName().Replace(".tmp", ".pptx");
			Viewport.Document.Save(tempFileName);
			System.Diagnostics.Process.Start(tempFileName);
		}

        private void _selection_DragStarted(object sender, DragStartedEventArgs e)
        {
        }

        private void Thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Drag steps reach the adorners only for movable selections and only when vertical
            // change is strictly between -50 and 50 and horizontal change strictly between -40 and
            // 50; larger steps are ignored.
            if(ViewModel?.IsSelectionSourceRange == false && e.VerticalChange < 50 && e.VerticalChange > -50 && e.HorizontalChange < 50 && e.HorizontalChange > -40)
            {
                _lineadorner?.HandleDragMove(e);
                _adorner?.HandleDragMove(e);
            }
		}

		private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			// Ending a thumb drag commits the layout the same way as an adorner adjustment.
			_adorner_AdjustmentCompleted(sender, EventArgs.Empty);
		}

		private void Thumb_QueryCursor(object sender, System.Windows.Input.QueryCursorEventArgs e)
		{

		}

		private void _selection_MouseDown(object sender, MouseButtonEventArgs e)
		{
		}

		#endregion

		#region Menu Events
		private async void NewSlide_Click(object sender, RoutedEventArgs e)
		{
			// The new slide's name uses the slide count before adding, so with 3 slides it is
			// "Untitled slide 3"; the returned index becomes the selected slide.
			int index = _serialiser.AddSlide("Untitled slide " + ViewModel.Slides.Count.ToString());
			ViewModel.UpdateAvailableSlides();
			ViewModel.SelectedSlide = index;
		}


		private void ToolBar_Loaded(object sender, RoutedEventArgs e)
		{
			var toolBar = sender as System.Windows.Controls.ToolBar;
			// Template parts are looked up by name and skipped when missing; the overflow area is
			// hidden and the panel margin removed.
			var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
			if (overflowGrid != null)
			{
				overflowGrid.Visibility = Visibility.Collapsed;
			}
			var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
			if (mainPanelBorder != null)
			{
				mainPanelBorder.Margin = new Thickness(0);
			}
		}

		private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
		}
		
			
		private void AddMenuItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
		}

        /// <summary>
        /// Icons are cloned by a XAML save and parse round trip because a WPF element can have only
        /// one parent; null returns null.
        /// </summary>
        private static UIElement CloneElement(UIElement orig)
        {
            if (orig == null)
                return null;
            string s = XamlWriter.Save(orig);
            return (UIElement)XamlReader.Parse(s);
        }

        private void AddMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            // The source menu gets the view model as DataContext when it has none, so its items'
            // bindings can resolve.
            if (_addMenu.DataContext == null)
            {
                _addMenu.DataContext = ViewModel;
            }
            var addItem = sender as System.Windows.Controls.MenuItem;
            if (addItem != null)
            {
                // The submenu is rebuilt on each load: menu items are copied by header, command
                // and cloned icon, separators are recreated, and other item types are skipped.
                addItem.Items.Clear();
                foreach (var item in _addMenu.Items)
                {
                    var convert = item as System.Windows.Controls.MenuItem;
                    if (convert != null)
                    {
                        var menuItem = new System.Windows.Controls.MenuItem();
                        menuItem.Icon = CloneElement(convert.Icon as UIElement);
                        menuItem.Header = convert.Header;
                        menuItem.Command = convert.Command;
                        addItem.Items.Add(menuItem);
                    }
                    else if (item is System.Windows.Controls.Separator)
                    {
                        addItem.Items.Add(new System.Windows.Controls.Separator());
                    }
                }
            }
        }

		#endregion


	}
}
