namespace TalmeVio.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using TalmeVio.View;
    using drawing = System.Drawing;
    using GemBox.Presentation;
    using TalmeVio.Core;

    /// <summary>
    /// View model for each item on the annotation layer
    /// </summary>
    /// <remarks>Takes a list of shapes that we're then modifying</remarks>
    /// <seealso cref="TalmeVio.ViewModel.ViewModelBase" />
    public class AnnotatedItemViewModel : ViewModelBase
    {
        /// <summary>
        /// List of all properties that have been actually updated
        /// </summary>
        private List<string> _changedProperties;

        /// <summary>
        /// Set to true if we're in the process of setting additinal items, which don't set the nonmatching check
        /// </summary>
        private bool _settingAdditionalItems;

        /// <summary>
        /// List of properties which don't match across all of the shapes provided in the constructor
        /// </summary>
        private List<string> _nonmatchingProperties;

        /// <summary>
        /// Backing variable for automatic text fitting
        /// </summary>
        private TextAutoFit? _textAutoFit;

        /// <summary>
        /// Backing variable for text direction
        /// </summary>
        private TextDirection? _textDirection;

        /// <summary>
        /// Backing variable for the text vertical alignment
        /// </summary>
        private VerticalAlignment? _textVerticalAlignment;
        private PatternFillType? _shapeFillPatternType;
        private FillTypeEnum? _shapeFillType;
        private drawing.Color? _shapeFillColor;
        private drawing.Color? _shapeFillBackColor;
        private bool? _shapeLockAspectRatio;
        private double? _shapeHeight;
        private double? _marginBottom;
        private double? _marginTop;
        private int? _shapeFillTrans;
        private double? _marginRight;
        private double? _marginLeft;
        private double? _shapeRotation;
        private double? _shapeWidth;
        private double? _shapeOutlineWidth;
        private bool? _wrapText;
        private OutlineTypeEnum? _shapeOutlineType;
        private drawing.Color? _shapeOutlineColor;
        private List<GemBox.Presentation.VisualDrawing> _shapes;
        private List<GemBox.Presentation.Shape> _shapesForText;
        private List<GemBox.Presentation.VisualShape> _shapesForFormat;
        private List<GemBox.Presentation.VisualShape> _shapesForLineFormat;

        public AnnotatedItemViewModel(ApplicationContext ctx, IEnumerable<VisualDrawing> shapes) : base(ctx)
        {
            _shapes = shapes.ToList();
            _shapesForFormat = new List<GemBox.Presentation.VisualShape>();
            _shapesForLineFormat = new List<GemBox.Presentation.VisualShape>();
            _shapesForText = new List<GemBox.Presentation.Shape>();

            //nonmatching properties keeps track of properties which don't match on the underlying shapes
            _nonmatchingProperties = new List<string>();

            //setting the default properties is complicated because then there's a bunch of changed
            //props before we've even had a chance to check for nonmatching - so instead set
            //the first time round so we can use the declared setters, then null out all the
            //nonmatching, and set additional ones
            bool firstruntrue = true;

            // The first shape sets values normally, and every later shape is compared against them
            // through CheckProperty.
            _settingAdditionalItems = false;

            //grab the values increaing additional properties
            foreach (GemBox.Presentation.VisualDrawing shape in _shapes)
            {
                // Each call appends one entry to every helper list before reading values, even
                // when that entry is null.
                UpdateVM(shape);
                if (firstruntrue)
                {
                    firstruntrue = false;
                    // Switched on only after the first shape, so the first shape's values become
                    // the baseline that the others are compared to.
                    _settingAdditionalItems = true;
                }
            }

            _settingAdditionalItems = false;

            // Now we've loaded up the values initially, set up the event for saying change.
            _changedProperties = new List<string>();
            // The handler is attached only after loading, so the load-time setter calls are not
            // counted as user changes.
            this.PropertyChanged += this.AnnotatedItemViewModel_PropertyChanged;
        }

        /// <summary>
        /// Returns a text shape only when exactly one shape was selected, because the text list
        /// holds one entry per selected shape. It also returns null when that single entry is null.
        /// </summary>
        public GemBox.Presentation.Shape GetShapeForText()
        {
            if (_shapesForText.Count == 1)
            {
                return _shapesForText[0];
            }

            return null;
        }

        /// <summary>
        /// Handles the case where any property is changed and stores in a list which
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void AnnotatedItemViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //ignore properties which are already in the list
            if (!_changedProperties.Contains(e.PropertyName))
            {
                // Each property name is kept once. UpdateProperty only asks whether a name is
                // present.
                _changedProperties.Add(e.PropertyName);
            }
        }

        /// <summary>
        /// Adjusts the properties to match the underlying document shape appropriately
        /// </summary>
        private void UpdateVM(GemBox.Presentation.VisualDrawing shape)
        {
            // For the known group kinds, text, fill and outline come from different child
            // drawings, and the outer group keeps the size. Any other drawing is used directly for
            // all three.
            GemBox.Presentation.GroupShape groupShape = shape as GemBox.Presentation.GroupShape;
            if (groupShape != null && shape.AlternativeText.Description == "XL3NoteMarkerText")
            {
                // FirstOrDefault adds null when no child matches. Later steps treat a null entry
                // as "this aspect does not apply".
                _shapesForText.Add(groupShape.Drawings.OfType<GemBox.Presentation.Shape>().FirstOrDefault(sh => sh.AlternativeText.Description != "XL3NoteMarker"));
                _shapesForFormat.Add(groupShape.Drawings.OfType<GemBox.Presentation.VisualShape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3NoteMarker"));
                _shapesForLineFormat.Add(groupShape.Drawings.OfType<GemBox.Presentation.VisualShape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3NoteMarker"));
            }
            else if (groupShape != null && shape.AlternativeText.Description == "XL3VerticalMeasure")
            {
                _shapesForText.Add(groupShape.Drawings.OfType<GemBox.Presentation.Shape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3GroupSizer"));
                _shapesForFormat.Add(groupShape.Drawings.OfType<GemBox.Presentation.VisualShape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3MeasureTextConnector"));
                _shapesForLineFormat.Add(groupShape.Drawings.OfType<GemBox.Presentation.VisualShape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3MeasureTextConnector"));
            }
            else if (groupShape != null && shape.AlternativeText.Description == "XL3ArrowLine")
            {
                _shapesForText.Add(groupShape.Drawings.OfType<GemBox.Presentation.Shape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3GroupSizer"));
                _shapesForFormat.Add(groupShape.Drawings.OfType<GemBox.Presentation.VisualShape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3ArrowLineTriangle"));
                _shapesForLineFormat.Add(groupShape.Drawings.OfType<GemBox.Presentation.VisualShape>().FirstOrDefault(sh => sh.AlternativeText.Description == "XL3ArrowLineLine"));
            }
            else
            {
                // A shape that is not a Shape or VisualShape gives null here, so only its size,
                // rotation and lock are edited.
                _shapesForText.Add(shape as GemBox.Presentation.Shape);
                _shapesForFormat.Add(shape as GemBox.Presentation.VisualShape);
                _shapesForLineFormat.Add(shape as GemBox.Presentation.VisualShape);
            }

            // The latest entry always belongs to the shape being read now.
            if (_shapesForFormat[_shapesForFormat.Count - 1] != null)
            {
                if (_shapesForFormat[_shapesForFormat.Count - 1].Format.Fill is SolidFillFormat solidFill)
                {
                    //set the additional format options
                    this.ShapeFillColor = drawing.Color.FromArgb(solidFill.Color.R, solidFill.Color.G, solidFill.Color.B);
                    // Alpha 255 gives 0 and alpha 0 gives 100. Alpha 128 gives 49.8, which the int
                    // cast makes 49.
                    this.ShapeFillTrans = (int)(((255.0 - solidFill.Color.A) / 255.0) * 100.0);
                    this.ShapeFillType = FillTypeEnum.Solid;
                }
                else if (_shapesForFormat[_shapesForFormat.Count - 1].Format.Fill is PatternFillFormat patternFill)
                {
                    //set the additional format options
                    this.ShapeFillType = FillTypeEnum.Pattern;
                    this.ShapeFillColor = drawing.Color.FromArgb(patternFill.ForegroundColor.Argb);
                    this.ShapeFillBackColor = drawing.Color.FromArgb(patternFill.BackgroundColor.Argb);
                    this.ShapeFillPatternType = patternFill.PatternType;
                }
                else if (!(_shapesForFormat[_shapesForFormat.Count - 1].Format.Fill is PictureFillFormat))
                {
                    //there's no fill and we're not picture filling either
                    this.ShapeFillType = FillTypeEnum.None;
                }
            }

            if (_shapesForLineFormat[_shapesForLineFormat.Count - 1] != null)
            {
                if (_shapesForLineFormat[_shapesForLineFormat.Count - 1].Format.Outline.Fill is SolidFillFormat outlineSolid)
                {
                    this.ShapeOutlineType = OutlineTypeEnum.Solid;
                    this.ShapeOutlineColor = drawing.Color.FromArgb(outlineSolid.Color.Argb);
                }
                else
                {
                    // Any outline fill that is not solid is shown as None.
                    this.ShapeOutlineType = OutlineTypeEnum.None;
                }

                // Width is read whatever the outline type is.
                this.ShapeOutlineWidth = _shapesForLineFormat[_shapesForLineFormat.Count - 1].Format.Outline.Width.To(LengthUnit.Point);
            }

            //now use the outer vals for the width/height - particularly important for group shapes
            this.ShapeWidth = shape.Layout.Width.To(LengthUnit.Point);
            this.ShapeHeight = shape.Layout.Height.To(LengthUnit.Point);
            this.ShapeLockAspectRatio = shape.Locks.HasFlag(DrawingLocks.AspectRatio);
            this.ShapeRotation = shape.Layout.Rotation;

            //format/layout options
            if (_shapesForText[_shapesForText.Count - 1] != null)
            {
                this.TextVerticalAlignment = _shapesForText[_shapesForText.Count - 1].Text.Format.VerticalAlignment;
                this.TextDirection = _shapesForText[_shapesForText.Count - 1].Text.Format.TextDirection;
                this.TextAutoFit = _shapesForText[_shapesForText.Count - 1].Text.Format.AutoFit;
                this.MarginBottom = _shapesForText[_shapesForText.Count - 1].Text.Format.InternalMarginBottom.To(LengthUnit.Point);
                this.MarginLeft = _shapesForText[_shapesForText.Count - 1].Text.Format.InternalMarginLeft.To(LengthUnit.Point);
                this.MarginRight = _shapesForText[_shapesForText.Count - 1].Text.Format.InternalMarginRight.To(LengthUnit.Point);
                this.MarginTop = _shapesForText[_shapesForText.Count - 1].Text.Format.InternalMarginTop.To(LengthUnit.Point);
                this.WrapText = _shapesForText[_shapesForText.Count - 1].Text.Format.WrapText;
            }
        }

        /// <summary>
        /// Determines whether ... well, whether to update the view model or not
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="newvalue">The newvalue.</param>
        /// <param name="oldvalue">The oldvalue.</param>
        /// <param name="valuetoset">If the value should be updated - passed back out and if set to UnsetValue it returns false</param>
        /// <param name="property">The property.</param>
        /// <returns><c>true</c> if [is different enough] [the specified newvalue]; otherwise, <c>false</c>.</returns>
        private bool CheckProperty<T>(T newvalue, T oldvalue, out T valuetoset, T unsetvalue, [CallerMemberName] string property = "")
        {
            valuetoset = newvalue;
            // A null old value never counts as the same, so the first assignment of a property
            // always goes through, even when the new value is also null.
            bool same = (oldvalue?.Equals(newvalue) ?? false);

            // While the first shape loads, and after construction, this is just a plain "did it
            // change" test.
            if (!_settingAdditionalItems)
            {
                return !same;
            }

            // Once a property is known to differ between shapes, later shapes can no longer give
            // it a value.
            if (_nonmatchingProperties.Contains(property))
            {
                //no point checking anything else - it's already been set to null
                return false;
            }

            if (same)
            {
                return false;
            }

            //it's -different-, so we set the unset value for this property to stop it being changed later
            //and add it to the nonmatching properties
            valuetoset = unsetvalue;
            this._nonmatchingProperties.Add(property);
            return true;
        }

        /// <summary>
        /// Gets or sets the text auto fit.
        /// </summary>
        /// <value>
        /// The text auto fit.
        /// </value>
        public TextAutoFit? TextAutoFit
        {
            get
            {
                return _textAutoFit;
            }

            set
            {
                if (CheckProperty(value, TextAutoFit, out TextAutoFit? valuetoset, null))
                {
                    _textAutoFit = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the text direction.
        /// </summary>
        /// <value>
        /// The text direction.
        /// </value>
        public TextDirection? TextDirection
        {
            get
            {
                return _textDirection;
            }

            set
            {
                if (CheckProperty(value, TextDirection, out TextDirection? valuetoset, null))
                {
                    _textDirection = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Bound to GetShapeForText, so text editing is offered only for a single selection that
        /// has a text shape.
        /// </summary>
        public bool CanEditText
        {
            get
            {
                return GetShapeForText() != null;
            }
        }

        /// <summary>
        /// Gets or sets the text vertical alignment.
        /// </summary>
        /// <value>
        /// The text vertical alignment.
        /// </value>
        public VerticalAlignment? TextVerticalAlignment
        {
            get
            {
                return _textVerticalAlignment;
            }

            set
            {
                if (CheckProperty(value, TextVerticalAlignment, out VerticalAlignment? valuetoset, null))
                {
                    _textVerticalAlignment = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Quick helper for seeing whether to update or not based on multiple selections
        /// </summary>
        /// <param name="property">The property.</param>
        /// <returns>True if the difference doesn't matter, otherwise if it's cool or has changed</returns>
        private bool UpdateProperty(string property)
        {
            // A single shape gets every non-null value written back. With several shapes, only
            // properties the user touched are written, so values that already differ between
            // shapes are left alone.
            return _shapes.Count == 1 || _changedProperties.Contains(property);
        }

        /// <summary>
        /// Accepts the edit and sets the properties on the VisualDrawing shapes given
        /// </summary>
        public override void AcceptEdit()
        {
            //send the edit options through
            base.AcceptEdit();

            //set the appropriate values (this is a lot of lines of code)
            foreach (GemBox.Presentation.VisualDrawing shape in _shapes)
            {
                // The three helper lists get exactly one entry per shape, in the same order as
                // _shapes, so an index into _shapes picks the matching entries. If the same
                // drawing appears twice in _shapes, IndexOf always returns its first position.
                GemBox.Presentation.VisualShape shapeS = _shapesForFormat[_shapes.IndexOf(shape)];
                GemBox.Presentation.VisualShape shapeML = _shapesForLineFormat[_shapes.IndexOf(shape)];
                GemBox.Presentation.Shape shapeT = _shapesForText[_shapes.IndexOf(shape)];

                //fill
                if (shapeS != null)
                {
                    // Any one of the fill properties being touched writes the whole fill, because
                    // colour and transparency are combined into one solid fill.
                    if (UpdateProperty(nameof(ShapeFillType)) || UpdateProperty(nameof(ShapeFillColor)) || UpdateProperty(nameof(ShapeFillTrans)) || UpdateProperty(nameof(ShapeFillBackColor)) || UpdateProperty(nameof(ShapeFillPatternType)))
                    {
                        if (ShapeFillType != null)
                        {
                            // Only Solid, Pattern and None write a fill; Pattern edits an existing
                            // pattern fill. Any other fill type leaves the shape's fill as it is.
                            switch (ShapeFillType.GetValueOrDefault())
                            {
                                case FillTypeEnum.Solid:
                                    if (ShapeFillColor != null)
                                    {
                                        drawing.Color c = this.ShapeFillColor.Value;
                                        // Turns the transparency percentage back into alpha, and a
                                        // null transparency counts as 0 (opaque). For example, 49
                                        // gives 255 - 124.95, which the int cast makes 130. This
                                        // is not an exact inverse of the load step, so a 128 alpha
                                        // comes back as 130.
                                        drawing.Color newcolor = System.Drawing.Color.FromArgb((int)((255 - 255 * (this.ShapeFillTrans ?? 0) / 100.0)), c.R, c.G, c.B);
                                        shapeS.Format.Fill.SetSolid(AnnotatedViewSerialiser.GetColor(newcolor));
                                    }
                                    break;

                                case FillTypeEnum.Pattern:
                                    if (shapeS.Format.Fill is PatternFillFormat patternFill && ShapeFillColor != null && ShapeFillBackColor != null && ShapeFillPatternType != null)
                                    {
                                        patternFill.PatternType = ShapeFillPatternType.Value;
                                        patternFill.ForegroundColor = AnnotatedViewSerialiser.GetColor(ShapeFillColor.Value);
                                        patternFill.BackgroundColor = AnnotatedViewSerialiser.GetColor(ShapeFillBackColor.Value);
                                    }
                                    break;

                                case FillTypeEnum.None:
                                    shapeS.Format.Fill.SetNone();
                                    break;
                            }
                        }
                    }
                }

                //outline
                if (shapeML != null)
                {
                    // Type and colour are written together, since a solid outline needs a colour.
                    if (UpdateProperty(nameof(ShapeOutlineType)) || UpdateProperty(nameof(ShapeOutlineColor)))
                    {
                        if (ShapeOutlineType != null)
                        {
                            switch (ShapeOutlineType.GetValueOrDefault())
                            {
                                case OutlineTypeEnum.Solid:
                                    if (ShapeOutlineColor != null)
                                    {
                                        shapeML.Format.Outline.Fill.SetSolid(AnnotatedViewSerialiser.GetColor(ShapeOutlineColor.Value));
                                    }

                                    break;

                                case OutlineTypeEnum.None:
                                    shapeML.Format.Outline.Fill.SetNone();
                                    break;
                            }
                        }
                    }

                    // Outline width is checked apart from the outline type, so it can be written
                    // even when the type is None or left blank.
                    if (UpdateProperty(nameof(ShapeOutlineWidth)))
                    {
                        if (ShapeOutlineWidth != null)
                        {
                            shapeML.Format.Outline.Width = Length.From(ShapeOutlineWidth.Value, LengthUnit.Point);
                        }
                    }
                }

                //text
                if (shapeT != null)
                {
                    if (UpdateProperty(nameof(TextVerticalAlignment)))
                    {
                        if (TextVerticalAlignment != null)
                        {
                            shapeT.Text.Format.VerticalAlignment = TextVerticalAlignment.Value;
                        }
                    }

                    if (UpdateProperty(nameof(TextDirection)))
                    {
                        if (TextDirection != null)
                        {
                            shapeT.Text.Format.TextDirection = TextDirection.Value;
                        }
                    }

                    if (UpdateProperty(nameof(TextAutoFit)))
                    {
                        if (TextAutoFit != null)
                        {
                            shapeT.Text.Format.AutoFit = TextAutoFit.Value;
                        }
                    }

                    if (UpdateProperty(nameof(MarginBottom)))
                    {
                        if (MarginBottom != null)
                        {
                            shapeT.Text.Format.InternalMarginBottom = Length.From(MarginBottom.Value, LengthUnit.Point);
                        }
                    }

                    if (UpdateProperty(nameof(MarginLeft)))
                    {
                        if (MarginLeft != null)
                        {
                            shapeT.Text.Format.InternalMarginLeft = Length.From(MarginLeft.Value, LengthUnit.Point);
                        }
                    }

                    if (UpdateProperty(nameof(MarginRight)))
                    {
                        if (MarginRight != null)
                        {
                            shapeT.Text.Format.InternalMarginRight = Length.From(MarginRight.Value, LengthUnit.Point);
                        }
                    }

                    if (UpdateProperty(nameof(MarginTop)))
                    {
                        if (MarginTop != null)
                        {
                            shapeT.Text.Format.InternalMarginTop = Length.From(MarginTop.Value, LengthUnit.Point);
                        }
                    }

                    if (UpdateProperty(nameof(WrapText)))
                    {
                        if (WrapText != null)
                        {
                            shapeT.Text.Format.WrapText = WrapText.Value;
                        }
                    }
                }

                // Size, rotation and locks go on the outer drawing, so a group is resized as a
                // whole and not just its inner part.
                if (UpdateProperty(nameof(ShapeWidth)))
                {
                    if (ShapeWidth != null)
                    {
                        shape.Layout.Width = Length.From(ShapeWidth.Value, LengthUnit.Point);
                    }
                }

                if (UpdateProperty(nameof(ShapeHeight)))
                {
                    if (ShapeHeight != null)
                    {
                        shape.Layout.Height = Length.From(ShapeHeight.Value, LengthUnit.Point);
                    }
                }

                if (UpdateProperty(nameof(ShapeRotation)))
                {
                    if (ShapeRotation != null)
                    {
                        shape.Layout.Rotation = ShapeRotation.Value;
                    }
                }

                if (UpdateProperty(nameof(ShapeLockAspectRatio)))
                {
                    if (ShapeLockAspectRatio != null)
                    {
                        if (ShapeLockAspectRatio.Value == true)
                        {
                            // Sets or clears only the aspect-ratio flag; any other lock flags on
                            // the shape are kept.
                            shape.Locks = shape.Locks | DrawingLocks.AspectRatio;
                        }
                        else
                        {
                            shape.Locks = shape.Locks & ~DrawingLocks.AspectRatio;
                        }
                    }
                }
            }
        }

        public PatternFillType? ShapeFillPatternType
        {
            get
            {
                return _shapeFillPatternType;
            }

            set
            {
                if (CheckProperty(value, ShapeFillPatternType, out PatternFillType? valuetoset, null))
                {
                    _shapeFillPatternType = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Do we have a <see cref="ShapeFillColor"/>? (They are independently set so just base it on the fill type)
        /// </summary>
        /// <value>
        ///   <c>true</c> if [has shape fill color]; otherwise, <c>false</c>.
        /// </value>
        public bool HasShapeFillColor => ShapeFillType == FillTypeEnum.Solid || ShapeFillType == FillTypeEnum.Pattern;

        /// <summary>
        /// Do we have a <see cref="ShapeFillBackColor"/>? (They are independently set so just base it on the fill type)
        /// </summary>
        /// <value>
        ///   <c>true</c> if [has shape fill go color]; otherwise, <c>false</c>.
        /// </value>
        public bool HasShapeFillBackColor => ShapeFillType == FillTypeEnum.Pattern;

        /// <summary>
        /// Do we have a <see cref="ShapeFillPatternType"/>? (They are independently set so just base it on the fill type)
        /// </summary>
        /// <value>
        ///   <c>true</c> if [has shape fill pattern]; otherwise, <c>false</c>.
        /// </value>
        public bool HasShapeFillPattern => ShapeFillType == FillTypeEnum.Pattern;

        /// <summary>
        /// Gets or sets the type of the shape fill.
        /// </summary>
        /// <value>
        /// The type of the shape fill.
        /// </value>
        public FillTypeEnum? ShapeFillType
        {
            get
            {
                return _shapeFillType;
            }

            set
            {
                if (CheckProperty(value, ShapeFillType, out FillTypeEnum? valuetoset, null))
                {
                    _shapeFillType = valuetoset;
                    OnPropertyChanged();
                    // The Has* flags depend on the fill type, so bindings to them need a notice
                    // whenever the type changes.
                    OnPropertyChanged(nameof(HasShapeFillColor));
                    OnPropertyChanged(nameof(HasShapeFillBackColor));
                    OnPropertyChanged(nameof(HasShapeFillPattern));
                }
            }
        }

        public enum FillTypeEnum
        {
            None, Solid, Gradient, Picture, Pattern
        }

        /// <summary>
        /// Gets or sets the color of the shape fill.
        /// </summary>
        /// <value>
        /// The color of the shape fill.
        /// </value>
        public drawing.Color? ShapeFillColor
        {
            get
            {
                return _shapeFillColor;
            }

            set
            {
                if (CheckProperty(value, ShapeFillColor, out drawing.Color? valuetoset, null))
                {
                    _shapeFillColor = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the color of the back shape fill.
        /// </summary>
        /// <value>
        /// The color of the back shape fill.
        /// </value>
        public drawing.Color? ShapeFillBackColor
        {
            get
            {
                return _shapeFillBackColor;
            }

            set
            {
                if (CheckProperty(value, ShapeFillBackColor, out drawing.Color? valuetoset, null))
                {
                    _shapeFillBackColor = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the shape lock aspect ratio.
        /// </summary>
        /// <value>
        /// The shape lock aspect ratio.
        /// </value>
        public bool? ShapeLockAspectRatio
        {
            get
            {
                return _shapeLockAspectRatio;
            }

            set
            {
                if (CheckProperty(value, ShapeLockAspectRatio, out bool? valuetoset, null))
                {
                    _shapeLockAspectRatio = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the height of the shape.
        /// </summary>
        /// <value>
        /// The height of the shape.
        /// </value>
        public double? ShapeHeight
        {
            get
            {
                return _shapeHeight;
            }

            set
            {
                if (CheckProperty(value, ShapeHeight, out double? valuetoset, null))
                {
                    _shapeHeight = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the margin bottom.
        /// </summary>
        /// <value>
        /// The margin bottom.
        /// </value>
        public double? MarginBottom
        {
            get
            {
                return _marginBottom;
            }

            set
            {
                if (CheckProperty(value, MarginBottom, out double? valuetoset, null))
                {
                    _marginBottom = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the margin top.
        /// </summary>
        /// <value>
        /// The margin top.
        /// </value>
        public double? MarginTop
        {
            get
            {
                return _marginTop;
            }

            set
            {
                if (CheckProperty(value, MarginTop, out double? valuetoset, null))
                {
                    _marginTop = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the shape fill transparency.
        /// </summary>
        /// <value>
        /// The shape fill transparency.
        /// </value>
        public int? ShapeFillTrans
        {
            get
            {
                return _shapeFillTrans;
            }

            set
            {
                if (CheckProperty(value, ShapeFillTrans, out int? valuetoset, null))
                {
                    _shapeFillTrans = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the margin right.
        /// </summary>
        /// <value>
        /// The margin right.
        /// </value>
        public double? MarginRight
        {
            get
            {
                return _marginRight;
            }

            set
            {
                if (CheckProperty(value, MarginRight, out double? valuetoset, null))
                {
                    _marginRight = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the margin left.
        /// </summary>
        /// <value>
        /// The margin left.
        /// </value>
        public double? MarginLeft
        {
            get
            {
                return _marginLeft;
            }

            set
            {
                if (CheckProperty(value, MarginLeft, out double? valuetoset, null))
                {
                    _marginLeft = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the shape rotation.
        /// </summary>
        /// <value>
        /// The shape rotation.
        /// </value>
        public double? ShapeRotation
        {
            get
            {
                return _shapeRotation;
            }

            set
            {
                if (CheckProperty(value, ShapeRotation, out double? valuetoset, null))
                {
                    _shapeRotation = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the width of the shape.
        /// </summary>
        /// <value>
        /// The width of the shape.
        /// </value>
        public double? ShapeWidth
        {
            get
            {
                return _shapeWidth;
            }

            set
            {
                if (CheckProperty(value, ShapeWidth, out double? valuetoset, null))
                {
                    _shapeWidth = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the width of the shape outline.
        /// </summary>
        /// <value>
        /// The width of the shape outline.
        /// </value>
        public double? ShapeOutlineWidth
        {
            get
            {
                return _shapeOutlineWidth;
            }

            set
            {
                if (CheckProperty(value, ShapeOutlineWidth, out double? valuetoset, null))
                {
                    _shapeOutlineWidth = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the wrap text.
        /// </summary>
        /// <value>
        /// The wrap text.
        /// </value>
        public bool? WrapText
        {
            get
            {
                return _wrapText;
            }

            set
            {
                if (CheckProperty(value, WrapText, out bool? valuetoset, null))
                {
                    _wrapText = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the type of the shape outline.
        /// </summary>
        /// <value>
        /// The type of the shape outline.
        /// </value>
        public OutlineTypeEnum? ShapeOutlineType
        {
            get
            {
                return _shapeOutlineType;
            }

            set
            {
                if (CheckProperty(value, ShapeOutlineType, out OutlineTypeEnum? valuetoset, null))
                {
                    _shapeOutlineType = valuetoset;
                    OnPropertyChanged();
                    // HasShapeOutlineColor depends on the outline type, so its binding needs a
                    // notice whenever the type changes.
                    OnPropertyChanged(nameof(HasShapeOutlineColor));
                }
            }
        }

        /// <summary>
        /// Do we have a <see cref="ShapeOutlineColor"/>? (They are independently set so just base it on the outline type)
        /// </summary>
        /// <value>
        ///   <c>true</c> if [has shape outline color]; otherwise, <c>false</c>.
        /// </value>
        public bool HasShapeOutlineColor => ShapeOutlineType == OutlineTypeEnum.Solid;

        /// <summary>
        /// Gets or sets the color of the shape outline.
        /// </summary>
        /// <value>
        /// The color of the shape outline.
        /// </value>
        public drawing.Color? ShapeOutlineColor
        {
            get
            {
                return _shapeOutlineColor;
            }

            set
            {
                if (CheckProperty(value, ShapeOutlineColor, out drawing.Color? valuetoset, null))
                {
                    _shapeOutlineColor = valuetoset;
                    OnPropertyChanged();
                }
            }
        }

        public string RichText { get; set; }

        public enum OutlineTypeEnum
        {
            None, Solid, Gradient
        }
    }
}
