/*
 * Edits the annotation shapes drawn over a presentation slide in an AnnotatedViewport: each
 * command hands the work to an AnnotatedViewportController and then updates a selection and
 * refreshes the view. The selection state is shared by most members: _selectionLocation (its
 * bounding rectangle), SelectedShape (the primary shape) and AdditionalSelections (extra shapes
 * moved, edited or deleted with it). A typical add command asks the controller for a new shape,
 * then calls SelectShape. SelectShape stores the shape and its location, and Refresh raises a
 * change for every property so bindings re-read the new state. The controller is created in
 * SetViewport, so members that call Controller need SetViewport to have run first.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using GemBox.Presentation;
using GemBox.Presentation.Charts;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using TalmeVio.View;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Point = System.Windows.Point;
using Color = System.Drawing.Color;

namespace TalmeVio.ViewModel
{
	public class AnnotatedViewportViewModel : ResizeableControlViewModel
	{
		public AnnotatedViewportController Controller { get; private set; }

		public AnnotatedViewportViewModel(ApplicationContext ctx, AnnotatedViewport viewport) : base(ctx)
		{
			// Viewport is also assigned again by SetViewport below, which additionally builds the
			// controller.
			EditingObject = Viewport = viewport;

			Edit = new RelayCommand(_ => OnEdit());

			RefreshView = new RelayCommand(_ => Refresh(true, true));

			// Adding a plain shape needs only an active slide, not edit mode.
			AddShape = new RelayCommand(_ => OnAddShape(), _ => !SlideIsMissing);

			EditSelection = new RelayCommand(_ => OnEditSelection(), _ => IsEditing && HasSelection);

			DeleteSelection = new RelayCommand(_ => OnDeleteSelection(), _ => IsEditing && HasSelection);

			Undo = new RelayCommand(_ => OnUndo(), _ => CanUndoRedo(true));
			Redo = new RelayCommand(_ => OnRedo(), _ => CanUndoRedo(false));

			AddHighlight = new RelayCommand(_ => OnAddHighlight(), _ => IsEditing && !SlideIsMissing);

			AddText = new RelayCommand(_ => OnAddText(), _ => IsEditing && !SlideIsMissing);

			AddNoteMarker = new RelayCommand(_ => OnAddNoteMarker(), _ => IsEditing && !SlideIsMissing);

			AddNoteMarkerText = new RelayCommand(_ => OnAddNoteMarkerText(), _ => IsEditing && !SlideIsMissing);

			AddVerticalMeasure = new RelayCommand(_ => OnAddMeasure(false), _ => IsEditing && !SlideIsMissing);

			AddHorizontalMeasure = new RelayCommand(_ => OnAddMeasure(true), _ => IsEditing && !SlideIsMissing);

			AddWarning = new RelayCommand(_ => OnAddWarning(), _ => IsEditing && !SlideIsMissing);

			AddTrend = new RelayCommand(_ => OnAddTrend(), _ => IsEditing && !SlideIsMissing);

			AddNoteAtMouse = new RelayCommand(_ => OnAddNoteAtMouse(), _ => IsEditing && !SlideIsMissing);

			AddHighlightAtMouse = new RelayCommand(_ => OnAddHighlightAtMouse(), _ => IsEditing && !SlideIsMissing);

			AddVerticalMeasureAtMouse = new RelayCommand(_ => OnAddMeasureAtMouse(false), _ => IsEditing && !SlideIsMissing);

			AddHorizontalMeasureAtMouse = new RelayCommand(_ => OnAddMeasureAtMouse(true), _ => IsEditing && !SlideIsMissing);

			AddTextAtMouse = new RelayCommand(_ => OnAddTextAtMouse(), _ => IsEditing && !SlideIsMissing);

			AddRectangleAtMouse = new RelayCommand(_ => OnAddRectangleAtMouse(), _ => IsEditing && !SlideIsMissing);

			// The Excel range commands need edit mode and an empty SecondRange; unlike the other
			// add commands they do not check SlideIsMissing.
			AddExcelRange = new RelayCommand(_ => OnAddExcelRange(), _ => IsEditing && Viewport?.SecondRange == null);
			
			AddExcelRangeAtMouse = new RelayCommand(_ => OnAddExcelRangeAtMouse(), _ => IsEditing && Viewport?.SecondRange == null);
			
			AddArrowLine = new RelayCommand(_ => OnAddArrowLine(), _ => IsEditing && !SlideIsMissing);

			// Both marker commands go to OnEditMarker: true edits the text member of the marker
			// group, false edits the marker member.
			EditMarkerText = new RelayCommand(_ => OnEditMarker(true));

			EditMarkerNote = new RelayCommand(_ => OnEditMarker(false));

			BringToFront = new RelayCommand(_ => OnBringToFront(), _ => HasSelection);

			SendToBack = new RelayCommand(_ => OnSendToBack(), _ => HasSelection);

			BringUp = new RelayCommand(_ => OnBringUp(), _ => HasSelection);

			SendDown = new RelayCommand(_ => OnSendDown(), _ => HasSelection);

			RotateMeasure = new RelayCommand(_ => OnRotateShape(), _ => CanSelectionRotate);

			RefreshSourceRange = new RelayCommand(_ => OnRefreshSourceRange(), _ => IsSelectionSourceRange);

			// Sharing is offered only when the license check reports IsInternal.
			Share = new RelayCommand(_ => OnShare(), _ => ctx.LicenseCheck.IsInternal);

			// Index 0 is the colour every new measure gets, and SelectionColourIndex maps a
			// measure's colour back to a position in this list.
			SelectionColours = new List<Color>{Color.FromArgb(141, 179, 4), Color.FromArgb(226, 0, 26)};

			AdditionalSelections = new ObservableCollection<VisualDrawing>();

			// AdditionalSelections and SelectionColours are created first because SetViewport
			// raises a change for every property, and bindings such as HasAdditionalSelections
			// read them.
			SetViewport(viewport);

			InitControl(viewport);
		}
		
		/// <summary>
		/// The view refreshes and the slide list is rebuilt after the publisher dialog closes,
		/// whatever its result.
		/// </summary>
		private void OnShare()
		{
			this.ShowDialog<IAnnotatedViewportPublisher>(f =>
			{
				f.SetContext(Viewport);
			});

			Refresh();
			UpdateAvailableSlides();

		}
		
		/// <summary>
		/// The "== true" turns a missing DriverRange into false.
		/// </summary>
		private bool HasDriverRange => Viewport.DriverRange?.IsValid == true;
		
		/// <summary>
		/// Builds a new list with one description per slide, in document order, so a list index
		/// matches the slide index used by SelectedSlide; the notification is needed because the
		/// list itself is not observable.
		/// </summary>
		public void UpdateAvailableSlides()
		{
			Slides = new List<string>();
			foreach (var s in Viewport.Document.Slides)
			{
				Slides.Add(Controller.GetSlideDescription(s));
			}
			OnPropertyChanged(nameof(Slides));
		}

		public ObservableCollection<VisualDrawing> AdditionalSelections { get; private set; }

		/// <summary>
		/// Returns every shape rectangle from the controller except the current selection; Except
		/// also drops duplicate rectangles.
		/// </summary>
		public List<RectangleF> GetAllOtherRects()
		{
			return Controller.GetAllRects().Except(new [] { _selectionLocation})
				.ToList();
		}

		public List<string> Slides { get; private set; }

		private int? _selectedSlide;

		public int? SelectedSlide
		{
			get => _selectedSlide;
			// The chosen index, or null, is also written to Viewport.ManualSlideIndex before the
			// view refreshes.
			set
			{
				if (value != SelectedSlide)
				{
					_selectedSlide = value;
					Viewport.ManualSlideIndex = value;
					OnPropertyChanged(nameof(SelectedSlide));
					Refresh();
				}
			}
		}

		/// <summary>
		/// After the range is refreshed, SelectedShape is replaced by the shape the controller
		/// matches by name, so the selection follows the refreshed shape.
		/// </summary>
		void OnRefreshSourceRange()
		{
			Controller.RefreshSourceRange(SelectedShape);
			Refresh(true, true);
			SelectedShape = Controller.MatchShapeByName(SelectedShape);
		}

		private void OnAddText()
		{
			var selection = Controller.AddText(ApplyToAll);
			SelectShape(selection);
			Refresh();
		}
		
		/// <summary>
		/// Last pointer position, set by the view; the AtMouse commands use it as the top-left
		/// corner of the new shape.
		/// </summary>
		public float MouseX { get; set; }
		public float MouseY { get; set; }

		void OnAddMeasureAtMouse(bool horizontal)
		{
			// A horizontal measure passes "90" to the controller and a vertical one passes "0";
			// the new shape is then moved to the pointer.
			var selection = Controller.AddMeasure(SelectionColours[0], horizontal ? "90" : "0");
			selection.Layout.Left = Length.From(MouseX);
			selection.Layout.Top = Length.From(MouseY);
			SelectShape(selection);
			Refresh();
		}

		void OnAddTextAtMouse()
		{
			var selection = Controller.AddText(ApplyToAll);
			selection.Layout.Left = Length.From(MouseX);
			selection.Layout.Top = Length.From(MouseY);
			SelectShape(selection);
			Refresh();
		}
		
		void OnAddExcelRangeAtMouse()
		{
			OnAddExcelRange(MouseX, MouseY);
		}

		private Model.Range _lastRange;

		/// <summary>
		/// Opens a multi-select range picker filled with the last accepted range, or the viewport's
		/// range on first use. Only on OK is the pick remembered and added; null x and y leave
		/// placement to the controller.
		/// </summary>
		void OnAddExcelRange(float? x = null, float?  y= null)
		{
			Model.Range selection = null;
			if (this.ShowDialog<IRangePicker>(f =>
			{
				f.SingleSelect = false;
				f.Selection = _lastRange ?? Viewport.Range;

			}, f =>
				{
					selection = f.Selection;
				}) == true)
			{
				_lastRange = selection;
				Controller.AddExcelRange(selection, x, y);
				Refresh();
			}
		}

		void OnAddRectangleAtMouse()
		{
			var selection = Controller.AddHightlightRect(ApplyToAll);
			selection.Layout.Left = Length.From(MouseX);
			selection.Layout.Top = Length.From(MouseY);
			SelectShape(selection);
			Refresh();
		}
		void OnAddHighlightAtMouse()
		{
			var selection = Controller.AddHighLight(ApplyToAll);
			// When a grouped item such as a data label is selected, the highlight frames it with a
			// 3-unit margin on each side. For example, a selection at 100,50 sized 40x20 gives a
			// highlight at 97,47 sized 46x26.
			if (IsSelectionInGroup)
			{
				var margin = 3;
				selection.Layout.Left = Length.From(SelectionLeft - margin);
				selection.Layout.Top = Length.From(SelectionTop - margin);
				selection.Layout.Width = Length.From(SelectionWidth + margin * 2);
				selection.Layout.Height = Length.From(SelectionHeight + margin * 2);
			}
			else
			{
				selection.Layout.Left = Length.From(MouseX);
				selection.Layout.Top = Length.From(MouseY);
			}
			SelectShape(selection);
			Refresh();
		}

		void OnAddNoteAtMouse()
		{
			var selection = Controller.AddNote(ApplyToAll);
			// Centres the marker on the pointer by subtracting half its width and height.
			selection.Layout.Left = Length.From(MouseX) - selection.Layout.Width.To(LengthUnit.Point) / 2;
			selection.Layout.Top = Length.From(MouseY) - selection.Layout.Height.To(LengthUnit.Point) / 2;

			// Existing note texts are collected before the new text is added, so the new one is
			// not among them.
			var otherTexts = Controller.FindAllNoteText().Select(s => Controller.GetLocation(s)).ToArray();
			var note = Controller.AddNoteText(false);
			
			if (!otherTexts.Any())
			{
				note.Layout.Left = Length.From(MouseX);
				note.Layout.Top = Length.From(MouseY + 20);
			}
			else
			{
				// The anchor is the last text the controller returns, not necessarily the lowest
				// one. If the topmost text sits in the lower half of the slide, the new text goes
				// 10 to the right of the anchor; otherwise it goes 10 below it. For example, on a
				// 540-high slide, a top of 300 (greater than 270) puts it to the right.
				var topOfAllOthers = otherTexts.Min(r => r.Top);
				var bottomOfAllOthers = otherTexts.Last();

				if (topOfAllOthers > Viewport.Document.SlideSize.Height.To(LengthUnit.Point)/2)
				{
					note.Layout.Top = Length.From(bottomOfAllOthers.Top);
					note.Layout.Left = Length.From(bottomOfAllOthers.Right + 10);
				}
				else
				{
					note.Layout.Left = Length.From(bottomOfAllOthers.Left);
					note.Layout.Top = Length.From(bottomOfAllOthers.Bottom + 10);
				}
			}

			// The new text is selected, not the marker.
			SelectShape(note);
			Refresh();
		}

		private void OnAddNoteMarker()
		{
			var selection = Controller.AddNote(ApplyToAll);
			SelectShape(selection);
			Refresh();
		}

		void OnAddMeasure(bool horizontal)
		{
			var selection = Controller.AddMeasure(SelectionColours[0], horizontal ? "90" : "0");
			SelectShape(selection);
			Refresh();
		}

		void OnAddArrowLine()
		{
			var selection = Controller.AddArrowLine();
			SelectShape(selection);
			Refresh();
		}
		
		void OnAddWarning()
		{
			var selection = Controller.AddWarning(ApplyToAll);
			SelectShape(selection);
			Refresh();
		}

		/// <summary>
		/// The bounding rectangle is read back from the controller because it follows from the
		/// moved end points.
		/// </summary>
		public void SelectionLineMoved(double newx1, double newy1, double newx2, double newy2)
		{
			Controller.MoveConnector(SelectedShape, newx1, newy1, newx2, newy2, ApplyToAll);
			_selectionLocation = Controller.GetLocation(SelectedShape);
			Refresh();
		}

		private void OnAddTrend()
		{
			var selection = Controller.AddTrend(ApplyToAll);
			SelectShape(selection);
			Refresh();
		}
		
		private void OnAddNoteMarkerText()
		{
			var selection = Controller.AddNoteText(ApplyToAll);
			SelectShape(selection);
			Refresh();
		}

		/// <summary>
		/// Resets IsSelectionInGroup but leaves AdditionalSelections as they are.
		/// </summary>
		private void SelectShape(VisualDrawing visualDrawing)
		{
			SelectedShape = visualDrawing;
			IsSelectionInGroup = false;
			SetSelection(Controller.GetLocation(visualDrawing));
		}

		void OnAddHighlight()
		{
			var selection = Controller.AddHighLight(ApplyToAll);
			SelectShape(selection);
			Refresh();
		}
		
		void OnRotateShape()
		{
			Controller.RotateShape(SelectedShape);
			// Rotation changes the shape's bounds, so the location is read again and the flip
			// state is re-announced.
			SetSelection(Controller.GetLocation(SelectedShape));
			OnPropertyChanged(nameof(IsSelectionMeasureFlipped));
			Refresh();
		}

		void OnSendDown()
		{
			 Controller.SendBackward(SelectedShape, ApplyToAll);
			Refresh();
		}
		
		void OnBringUp()
		{
			Controller.BringForward(SelectedShape, ApplyToAll);
			Refresh();
		}
		
		void OnSendToBack()
		{
			Controller.SendToBack(SelectedShape, ApplyToAll);
			Refresh();
		}
		
		void OnBringToFront()
		{
			Controller.BringToFront(SelectedShape, ApplyToAll);
			Refresh();
	
		}

		/// <summary>
		/// Returns false until a controller exists; GetCanDos reports both flags and the argument
		/// picks one.
		/// </summary>
		private bool CanUndoRedo(bool forUndo)
		{
			if (Controller != null)
			{
				Controller.GetCanDos(out var canundo, out var canredo);
				return forUndo ? canundo : canredo;
			}
			return false;
		}

		void OnAddShape()
		{
			Controller.AddShape();
			Refresh();
		}

		/// <summary>
		/// Each viewport gets its own controller, and its undo history goes with it; the null name
		/// raises a change for every property.
		/// </summary>
		private void SetViewport(AnnotatedViewport vp)
		{
			Viewport = vp;
			Controller = new AnnotatedViewportController(vp);
			UpdateAvailableSlides();
			OnPropertyChanged(null);
		}

		public override string Caption
		{
			get
			{
				// The caption is built on first read, when it is still empty.
				if (base.Caption.IsNullOrEmpty())
				{
					UpdateCaption();
				}

				return base.Caption;
			}
			set => base.Caption = value;
		}

		public ICommand RefreshView { get; set; }

		private bool _isEditing;
		public bool IsEditing
		{
			get => _isEditing;
			set
			{
				// Entering edit mode refreshes the view, and leaving it drops the selection.
				if (IsEditing != value)
				{
					_isEditing = value;
					OnPropertyChanged(nameof(IsEditing));
					if (_isEditing)
					{
						Refresh();
					}
					else
					{
						ClearSelection();
					}
				}
			}
		}

		internal override void OnEdit()
		{
			// With a selection, Edit edits the selected shapes instead of the viewport.
			if (HasSelection)
			{
				OnEditSelection();
				return;
			}
			
			// The selected slide object is kept so that after the dialog its new index can be
			// found; if it was removed, slide 0 is chosen. Nothing changes when no slide was
			// selected.
			Slide s = null;
			if (SelectedSlide != null)
			{
				s = Viewport.Document.Slides[SelectedSlide.Value];
			}

			if (this.ShowDialog<IAnnotatedViewportEditor>(f =>
			{
				f.Viewport = Viewport;

			})==true)
			{
				OnEdited();
				UpdateAvailableSlides();
				if (s != null)
				{
					if (Viewport.Document.Slides.Contains(s))
					{
						SelectedSlide = Viewport.Document.Slides.IndexOf(s);
					}
					else
					{
						SelectedSlide = 0;
					}
				}

				Refresh();
			}
		}

				

		VisualDrawing _selectedShape;

		public AnnotatedViewport Viewport { get; set; }

		
		public float Left
		{
			// Returns 0 without a viewport, but the setter needs Viewport to be set.
			get => Viewport?.Left ?? 0;
			set
			{
				if (Viewport.Left != value)
				{
					Viewport.Left = value;
					OnPropertyChanged(nameof(Left));
				}
			}
		}

		public float Top
		{
			get => Viewport?.Top ?? 0;
			set
			{
				if (Viewport.Top != value)
				{
					Viewport.Top = value;
					OnPropertyChanged(nameof(Top));
				}
			}
		}
		public bool ApplyToAll { get; set; }

		private bool _snapToGuides = true;

		/// <summary>
		/// Keeps the stored top-left corner and replaces only the size before the controller
		/// resizes the shape.
		/// </summary>
		public void SelectionResized(double newwidth, double newheight)
		{
			if (SelectedShape != null)
			{
				_selectionLocation = new RectangleF(_selectionLocation.Left, _selectionLocation.Top, (float)newwidth, (float)newheight);
				Controller.Resize(SelectedShape, newwidth, newheight, ApplyToAll);
				Refresh();
			}
		}

		/// <summary>
		/// Yields the primary shape first, then the additional ones. It yields nothing when there
		/// is no primary shape, even if additional ones exist, and it is re-evaluated on each
		/// enumeration.
		/// </summary>
		private IEnumerable<VisualDrawing> GetShapesToUpdate()
		{
			if (SelectedShape != null)
			{
				yield return SelectedShape;
				foreach (var v in AdditionalSelections)
				{
					yield return v;
				}
			}
		}

		public void SelectionLayoutChanged(double newleft, double newtop, double newwidth, double newheight)
		{
			// The old rectangle is passed before it is overwritten, so the controller can work
			// from the old bounds to the new ones.
			Controller.Move(GetShapesToUpdate(), _selectionLocation, newleft, newtop, newwidth, newheight);
			_selectionLocation = new RectangleF((float) newleft, (float) newtop, (float) newwidth, (float) newheight);
			Refresh();
		}

		public void ClearUndoStack()
		{
			Controller.ClearUndoStack();
			ClearSelection();
		}

		/// <summary>
		/// With canSetFormula and a valid driver range, the viewport is registered with the
		/// workbook under "annotatedviewport"; the null property name then makes every binding
		/// re-read.
		/// </summary>
		public void Refresh(bool blnUpdateSplitLocation = true, bool canSetFormula = true)
		{
			if (canSetFormula && ViewportHasDrivingRange(Viewport))
			{
				Workbook.SetRefreshFormula("annotatedviewport", Viewport);
			}
			OnPropertyChanged(null);
		}

		/// <summary>
		/// Does the same check as HasDriverRange but also handles a null viewport.
		/// </summary>
		internal static bool ViewportHasDrivingRange(AnnotatedViewport vp)
		{
			return (vp != null && (vp.DriverRange != null && vp.DriverRange.IsValid));
		}

		/// <summary>
		/// Returns the viewport's range only when it is valid, and null otherwise.
		/// </summary>
		Model.Range Range
		{
			get
			{
				var r = Viewport?.Range;

				if (r != null && r.IsValid)
				{
					return Viewport?.Range;
				}

				return null;
			}
		}
		public Color? BorderColor => Viewport?.BorderColor;

		public int? BorderWidth => Viewport?.BorderWidth;

		/// <summary>
		/// Uses the viewport's own back colour unless it is Color.Empty. Otherwise it falls back to
		/// the back colour of the range's worksheet cells, or null when there is no valid range.
		/// </summary>
		public Color? BackgroundColor
		{
			get
			{
				if (Viewport != null && Viewport.BackColor != Color.Empty)
				{
					return Viewport.BackColor;
				}

				return Range?.Worksheet.Cells.BackColor;
			}
		}


		public bool SnapToGuides
		{
			get => _snapToGuides;
			set
			{
				if (value != SnapToGuides)
				{
					_snapToGuides = value;
					OnPropertyChanged(nameof(SnapToGuides));
				}
			}
		}

		/// <summary>
		/// RectangleF.Empty means no selection, so a real rectangle at 0,0 with zero size would
		/// also read as no selection.
		/// </summary>
		private RectangleF _selectionLocation = RectangleF.Empty;

		public float SelectionTop => _selectionLocation.Top;

		public float SelectionLeft => _selectionLocation.Left;

		public float SelectionWidth => _selectionLocation.Width;

		public float SelectionHeight => _selectionLocation.Height;

		/// <summary>
		/// A missing shape or layout gives 0.
		/// </summary>
		public double SelectionRotation => SelectedShape?.Layout?.Rotation ?? 0;

		/// <summary>
		/// A selection exists exactly when the stored rectangle is not RectangleF.Empty; clearing
		/// the selection resets the rectangle and SelectedShape.
		/// </summary>
		public bool HasSelection => _selectionLocation != RectangleF.Empty;

		public bool SelectionFlippedHorizontal => SelectedShape?.Layout?.FlipHorizontal == true;

		public bool SelectionFlippedVertical => SelectedShape?.Layout?.FlipVertical == true;

		public bool HasLineSelection => SelectedShape is Connector || Controller.TreatAsLine(SelectedShape);

		public bool IsShapeAsLine => Controller.TreatAsLine(SelectedShape);

		public bool SelectionHasColour => Controller.IsMeasure(SelectedShape);

		public bool HasAdditionalSelections => AdditionalSelections.Count > 0;

		public List<Color> SelectionColours { get; private set; }

		/// <summary>
		/// Returns -1 when the selection is not a measure or its colour is not in the list. Colours
		/// are compared by ARGB value, so a measure drawn in SelectionColours[1] yields 1.
		/// </summary>
		public int SelectionColourIndex
		{
			get
			{
				if (SelectionHasColour)
				{
					var colour = Controller.GetVerticalMeasureColour(SelectedShape);
					for (var index = 0; index < SelectionColours.Count; index++)
					{
						if (SelectionColours[index].ToArgb() == colour.ToArgb())
						{
							return index;
						}
					}
				}

				return -1;
			}

			set
			{
				if (SelectionHasColour)
				{
					if (value != SelectionColourIndex)
					{
						// The controller receives the new colour along with the old and new
						// indices.
						Controller.SetVerticalMeasureColour(SelectedShape, SelectionColours[value], SelectionColourIndex, value);
						OnPropertyChanged(nameof(IsSelectionMeasureFlipped));
						Refresh();
					}
				}
			}
		}

		/// <summary>
		/// Stores the rectangle and announces every property derived from the selection. Several of
		/// them read SelectedShape, so callers set the shape first.
		/// </summary>
		public void SetSelection(RectangleF location)
		{
			_selectionLocation = location;
			OnPropertyChanged(nameof(SelectionTop));
			OnPropertyChanged(nameof(SelectionLeft));
			OnPropertyChanged(nameof(SelectionWidth));
			OnPropertyChanged(nameof(SelectionHeight));
			OnPropertyChanged(nameof(HasSelection));

			OnPropertyChanged(nameof(IsSelectionSourceRange));
			OnPropertyChanged(nameof(IsSelectionMarkerNote));
			OnPropertyChanged(nameof(HasLineSelection));
			OnPropertyChanged(nameof(SelectionHasColour));
			OnPropertyChanged(nameof(SelectionColourIndex));
		}

		public VisualDrawing SelectedShape
		{
			get => _selectedShape;
			private set
			{
				if (_selectedShape != value)
				{
					_selectedShape = value;
					OnPropertyChanged(nameof(SelectedShape));
				}
			}
		}

		/// <summary>
		/// An ActiveSlide of -1 marks a missing slide; without a viewport this is false.
		/// </summary>
		public bool SlideIsMissing => Viewport?.ActiveSlide == -1;

		public void HandleMouseDown(Point pos, bool addtoAdditionalSelections)
		{
			// Clicks do nothing while no slide is active.
			if (Viewport.ActiveSlide == -1)
			{
				return;
			}

			var addtoAll = addtoAdditionalSelections;
			// Adding to the selection needs a primary shape; without one the extras are cleared
			// and the click acts as a plain select.
			if (SelectedShape == null)
			{
				AdditionalSelections.Clear();
				addtoAll = false;
			}
			
			var s = SelectedShape;

			var selection = Controller.FindObjectAtPosition(pos, out var rect);

			// The group is the shape itself when it is a group, or otherwise its parent.
			var parent = s as GroupShape ?? s?.Parent;
			// A second click on the selected shape or its group selects the data label under the
			// pointer inside that group, if there is one, and marks it as in-group.
			if (selection == s || selection == parent)
			{
				if (parent != null)
				{
					var datalabel = Controller.FindObjectInGroupAtPosition(parent, pos, sh => sh.AlternativeText?.Description == AnnotatedViewSerialiser.DatalabelTag, out var innerRect);
					if (datalabel != null)
					{
						SetOrAddRemoveSelection(datalabel, addtoAll, true, innerRect);
						return;
					}
				}
			}

			SetOrAddRemoveSelection(selection, addtoAll, false, rect);
		}

		private void SetOrAddRemoveSelection(VisualDrawing selection, bool addToAdditional, bool inGroup, RectangleF location)
		{
			// In additive mode a click toggles the shape in AdditionalSelections. Otherwise it
			// becomes the primary selection, and the extras are cleared only when a different
			// shape was chosen.
			if (addToAdditional)
			{
				if (AdditionalSelections.Contains(selection))
				{
					AdditionalSelections.Remove(selection);
				}
				else
				{
					AdditionalSelections.Add(selection);
				}
			}
			else
			{
				if (SelectedShape != selection)
				{
					AdditionalSelections.Clear();
				}
				IsSelectionInGroup = inGroup;
				SelectedShape = selection;
				SetSelection(location);
			}
		}

		private bool _isSelectionInGroup;

		public bool IsSelectionInGroup
		{
			get => _isSelectionInGroup;
			set
			{
				if (value != _isSelectionInGroup)
				{
					_isSelectionInGroup = value;
					OnPropertyChanged(nameof(IsSelectionInGroup));
				}
			}
		}

		/// <summary>
		/// True when the selected shape's description equals the marker-text tag.
		/// </summary>
		public bool IsSelectionMarkerNote => SelectedShape?.AlternativeText.Description == "XL3NoteMarkerText";

		public bool IsSelectionMeasure => Controller.IsMeasure(SelectedShape);

		public bool CanSelectionRotate => Controller.CanRotate(SelectedShape);

		public bool IsSelectionMeasureFlipped => Controller.IsMeasureFlipped(SelectedShape);

		public bool IsSelectionSourceRange => Controller.IsRangeShape(SelectedShape);


		public ICommand AddShape { get; set; }

		public ICommand DeleteSelection { get; set; }

		public ICommand EditSelection { get; set; }

		public ICommand Undo { get; set; }

		public ICommand Redo { get; set; }

		public ICommand BringToFront { get; set; }

		public ICommand SendToBack { get; set; }

		public ICommand SendDown { get; set; }

		public ICommand BringUp { get; set; }

		public ICommand AddHighlight { get; set; }

		public ICommand AddText { get; set; }

		public ICommand AddNoteMarker { get; set; }

		public ICommand AddNoteMarkerText { get; set; }

		public ICommand AddVerticalMeasure { get; set; }

		public ICommand AddHorizontalMeasure { get; set; }

		public ICommand AddWarning { get; set; }

		public ICommand AddTrend { get; set; }

		public ICommand RefreshSourceRange { get; set; }

		public ICommand EditMarkerText { get; set; }

		public ICommand EditMarkerNote { get; set; }

		public ICommand AddNoteAtMouse { get; set; }

		public ICommand AddHighlightAtMouse { get; set; }

		public ICommand AddVerticalMeasureAtMouse { get; set; }

		public ICommand AddHorizontalMeasureAtMouse { get; set; }

		public ICommand AddTextAtMouse { get; set; }

		public ICommand AddRectangleAtMouse { get; set; }

		public ICommand AddExcelRange { get; set; }
		
		public ICommand AddExcelRangeAtMouse { get; set; }
		public ICommand RotateMeasure { get; set; }
		public ICommand Share { get; set; }
		public ICommand AddArrowLine { get; set; }





		/// <summary>
		/// Undo and redo drop the whole selection, then refresh the view.
		/// </summary>
		void OnRedo()
		{
			Controller.Redo();
			ClearSelection();
			Refresh();
		}

		void OnUndo()
		{
			Controller.Undo();
			ClearSelection();
			Refresh();
		}


		private void OnEditMarker(bool istext)
		{
			// Within the selected group, the marker is the first child tagged "XL3NoteMarker" and
			// the text is the first child without that tag.
			var marker = (SelectedShape as GroupShape).Drawings.OfType<VisualDrawing>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3NoteMarker");
			var text = (SelectedShape as GroupShape).Drawings.OfType<VisualDrawing>().FirstOrDefault(sh => sh.AlternativeText.Description != "XL3NoteMarker");

			DoEditShape(new List<VisualDrawing>{istext ? text : marker});
		}

		private void OnEditSelection()
		{
			DoEditShape(GetShapesToUpdate().ToList());
		}

		private void DoEditShape(List<VisualDrawing> shapes)
		{
			// A copy of each shape is made before the dialog by adding a clone and removing it
			// again, so the copy is not left on the slide. The controller gets these copies with
			// the edited shapes when the dialog is accepted.
			var unchanged = new List<VisualDrawing>();
			foreach (var v in shapes)
			{
				var tempClone = v.Parent!.Drawings.AddClone(v);
				v.Parent.Drawings.Remove(tempClone);
				unchanged.Add(tempClone);
			}
			
			// The dialog receives the current selection, not the shapes argument.
			var selections = GetShapesToUpdate();
			if (this.ShowDialog<IAnnotatedItemEditor>(f =>
			{
				f.SetSelections(selections);
			}) == true)
			{
				Controller.EditShapes(shapes, unchanged);
				Refresh();
			}
		}

		/// <summary>
		/// SelectedShape is cleared before SetSelection so the notifications it raises see no
		/// shape.
		/// </summary>
		void ClearSelection()
		{
			AdditionalSelections.Clear();
			SelectedShape = null;
			SetSelection(RectangleF.Empty);
		}

		/// <summary>
		/// Deletes the primary shape and every additional shape together.
		/// </summary>
		private void OnDeleteSelection()
		{
			if (SelectedShape != null)
			{
				Controller.DeleteShapes(GetShapesToUpdate());
				ClearSelection();
				Refresh();
			}
		}
	
		
	}


}
