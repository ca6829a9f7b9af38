using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Drawing.Text;

using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Provides translation from the model layer to the controls
    /// </summary>
    public class CellFormatViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Filled once per process by the static constructor, so fonts installed while the add-in
        /// runs do not appear until it restarts.
        /// </summary>
        private static string[] _fontFamilies;

        /// <summary>
        /// The cell format being edited
        /// </summary>
        public CellFormat Format
        {
            // Assumes the base class holds a CellFormat; any other editing object makes this cast
            // throw.
            get { return (CellFormat)EditingObject; }
        }
        
        /// <summary>
        /// Creates the view model for editing the supplied format
        /// </summary>
        public CellFormatViewModel(ApplicationContext ctx, CellFormat format)
            : base(ctx)
        {
            this.EditingObject = format;
        }
 
        /// <summary>
        /// Compute the available font family names
        /// </summary>
        static CellFormatViewModel()
        {
            // Runs before the first use of the type, so every instance shares one array and the
            // font enumeration cost is paid once.
            _fontFamilies = GetFontFamilies().ToArray();
        }

        /// <summary>
        /// Get the list of all font families installed
        /// </summary>
        public string[] FontFamilies { get { return _fontFamilies; } }

        /// <summary>
        /// Get the list of all font families installed
        /// </summary>
        private static IEnumerable<string> GetFontFamilies()
        {
            InstalledFontCollection installedFontCollection = new InstalledFontCollection();
            // Families with a null or empty name are dropped so the font list never shows a blank
            // entry.
            return installedFontCollection.Families.Where(ff => !ff.Name.IsNullOrEmpty()).Select(ff => ff.Name);
        }

        /// <summary>
        /// The font family of the format
        /// </summary>
        public String FontFamily
        {
            get
            {
                return Format.FontFamily;
            }
            set
            {
                // Comparing first means an unchanged value raises no change notification, which
                // avoids needless rebinding.
                if (value != FontFamily)
                {
                    Format.FontFamily = value;
                    OnPropertyChanged("FontFamily");
                }
            }
        }

        /// <summary>
        /// The font size of the format
        /// </summary>
        public int FontSize
        {
            get
            {
                return Format.FontSize;
            }
            set
            {
                if (value != FontSize)
                {
                    Format.FontSize = value;
                    OnPropertyChanged("FontSize");
                }
            }
        }

        /// <summary>
        /// Whether the font should be bold
        /// </summary>
        public bool IsBold
        {
            // Any state other than Yes reads as false, so an unset (non-Yes, non-No) value shows
            // as not bold.
            get { return Format.Bold == CellFormat.DoFormatting.On; }
            set
            {
                if (value != IsBold)
                {
                    // Writing always produces Yes or No, so once the user toggles, any other
                    // stored state is replaced.
                    Format.Bold = value ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
                    OnPropertyChanged("IsBold");
                }
            }
        }

        /// <summary>
        /// Whether the font should be italic
        /// </summary>
        public bool IsItalic
        {
            // As with bold, only Yes counts as italic; every other state reads as false.
            get { return Format.Italic == CellFormat.DoFormatting.On; }
            set
            {
                if (value != IsItalic)
                {
                    Format.Italic = value ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
                    OnPropertyChanged("IsItalic");
                }
                
            }
        }

        /// <summary>
        /// What the foreground colour property should be
        /// </summary>
        public Color ForeColor
        {
            get { return Format.ForeColor; }
            set 
            {
                if (value != ForeColor)
                {
                    Format.ForeColor = value;
                    OnPropertyChanged("ForeColor");
                }
            }
        }

        /// <summary>
        /// What the background colour property should be
        /// </summary>
        public Color BackColor
        {
            get { return Format.BackColor; }
            set 
            {
                if (value != BackColor)
                {
                    Format.BackColor = value;
                    OnPropertyChanged("BackColor");
                }
            }
        }

        /// <summary>
        /// Get the border covering all positions of the format
        /// </summary>
        private IBorder AllBorder
        {
            // Reads only the "All" position as the representative value, even though setters write
            // every border.
            get { return Format.Borders[Borders.BorderPositions.All]; }
        }

        /// <summary>
        /// Apply the same update to all borders for a format
        /// </summary>
        private void SetAllBorders(Action<IBorder> update)
        {
            // Every border the collection yields is updated, which keeps the "All" entry in step
            // with the individual positions.
            foreach (var border in Format.Borders)
            {
                update(border);
            }
        }

        /// <summary>
        /// Get / set the format border colour
        /// </summary>
        public Color BorderColor
        {
            // Reflects only the "All" border, so borders changed elsewhere to different colours
            // are not shown here.
            get { return AllBorder.Color; }
            set
            {
                if (value != BorderColor)
                {
                    SetAllBorders(b => b.Color = value);
                    OnPropertyChanged("BorderColor");
                }
            }
        }

        /// <summary>
        /// Get / set whether the format has a border
        /// </summary>
        public bool HasBorder
        {
            get 
            { 
                // Both NoBorder and Default count as no border, so a format that never set a style
                // reads as unbordered.
                return AllBorder.Style != Borders.BorderStyles.None &&
                    AllBorder.Style != Borders.BorderStyles.Unset;
            }
            set
            {
                if (value != HasBorder)
                {
                    // Turning borders on always gives thin lines; any previous style is lost.
                    // Turning off writes NoBorder, not Default.
                    var style = value ? Borders.BorderStyles.Solid : Borders.BorderStyles.None;
                    SetAllBorders(b => b.Style = style);
                    OnPropertyChanged("HasBorder");
                }
            }
        }

        /// <summary>
        /// Viewmodel to use with an instance of AlignmentControl
        /// </summary>
        public class AlignmentViewModel : ViewModelBase
        {
            /// <summary>
            /// Null means no override; while set, every alignment flag reads this one value.
            /// </summary>
            private bool? _isCheckedOverride;

            /// <summary>
            /// The format to get / set the alignment information on
            /// </summary>
            public CellFormat Format { get; private set; }

            /// <summary>
            /// Viewmodel to use with an instance of AlignmentControl
            /// </summary>
            public AlignmentViewModel(ApplicationContext ctx, CellFormat format)
                : base(ctx)
            {
                this.Format = format;
            }

            /// <summary>
            /// Get / set a temporary (not written to format) override of IsChecked which takes priority over the format information.
            /// </summary>
            public bool? IsCheckedOverride
            {
                get { return _isCheckedOverride; }
                set
                {
                    // Raising the alignment notifications here makes bound buttons re-read through
                    // GetAligned once the override changes.
                    if (value != _isCheckedOverride)
                    {
                        _isCheckedOverride = value;

                        OnPropertyChanged("IsCheckedOverride");
                        OnAlignmentChanged();
                    }
                }
            }

            /// <summary>
            /// Whether the format is aligned top left. Setting any value applies this alignment.
            /// </summary>
            public bool IsTopLeft
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Left, CellFormat.VerticalAlignments.Top); }
                set { SetAligned(CellFormat.HorizontalAlignments.Left, CellFormat.VerticalAlignments.Top); }
            }

            /// <summary>
            /// Whether the format is aligned top center. Setting any value applies this alignment.
            /// </summary>
            public bool IsTopCenter
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Center, CellFormat.VerticalAlignments.Top); }
                set { SetAligned(CellFormat.HorizontalAlignments.Center, CellFormat.VerticalAlignments.Top); }
            }

            /// <summary>
            /// Whether the format is aligned top right. Setting any value applies this alignment.
            /// </summary>
            public bool IsTopRight
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Right, CellFormat.VerticalAlignments.Top); }
                set { SetAligned(CellFormat.HorizontalAlignments.Right, CellFormat.VerticalAlignments.Top); }
            }

            /// <summary>
            /// Whether the format is aligned middle left. Setting any value applies this alignment.
            /// </summary>
            public bool IsMiddleLeft
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Left, CellFormat.VerticalAlignments.Center); }
                set { SetAligned(CellFormat.HorizontalAlignments.Left, CellFormat.VerticalAlignments.Center); }
            }

            /// <summary>
            /// Whether the format is aligned middle center. Setting any value applies this alignment.
            /// </summary>
            public bool IsMiddleCenter
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Center, CellFormat.VerticalAlignments.Center); }
                set { SetAligned(CellFormat.HorizontalAlignments.Center, CellFormat.VerticalAlignments.Center); }
            }

            /// <summary>
            /// Whether the format is aligned middle right. Setting any value applies this alignment.
            /// </summary>
            public bool IsMiddleRight
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Right, CellFormat.VerticalAlignments.Center); }
                set { SetAligned(CellFormat.HorizontalAlignments.Right, CellFormat.VerticalAlignments.Center); }
            }

            /// <summary>
            /// Whether the format is aligned bottom left. Setting any value applies this alignment.
            /// </summary>
            public bool IsBottomLeft
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Left, CellFormat.VerticalAlignments.Bottom); }
                set { SetAligned(CellFormat.HorizontalAlignments.Left, CellFormat.VerticalAlignments.Bottom); }
            }

            /// <summary>
            /// Whether the format is aligned bottom center. Setting any value applies this alignment.
            /// </summary>
            public bool IsBottomCenter
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Center, CellFormat.VerticalAlignments.Bottom); }
                set { SetAligned(CellFormat.HorizontalAlignments.Center, CellFormat.VerticalAlignments.Bottom); }
            }

            /// <summary>
            /// Whether the format is aligned bottom right. Setting any value applies this alignment.
            /// </summary>
            public bool IsBottomRight
            {
                get { return GetAligned(CellFormat.HorizontalAlignments.Right, CellFormat.VerticalAlignments.Bottom); }
                set { SetAligned(CellFormat.HorizontalAlignments.Right, CellFormat.VerticalAlignments.Bottom); }
            }

            /// <summary>
            /// Nullable form of IsTopLeft for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsTopLeftNullable
            {
                get
                {
                    // Inverted nullable form: a selected alignment gives null and an unselected
                    // one gives false, never true.
                    return IsTopLeft ? default(bool?) : false;
                }
                set
                {
                    // Null maps to false, but SetAligned ignores the flag, so any assignment
                    // selects this alignment.
                    IsTopLeft = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsTopCenter for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsTopCenterNullable
            {
                get
                {
                    return IsTopCenter ? default(bool?) : false;
                }
                set
                {
                    IsTopCenter = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsTopRight for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsTopRightNullable
            {
                get
                {
                    return IsTopRight ? default(bool?) : false;
                }
                set
                {
                    IsTopRight = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsMiddleLeft for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsMiddleLeftNullable
            {
                get
                {
                    return IsMiddleLeft ? default(bool?) : false;
                }
                set
                {
                    IsMiddleLeft = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsMiddleCenter for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsMiddleCenterNullable
            {
                get
                {
                    return IsMiddleCenter ? default(bool?) : false;
                }
                set
                {
                    IsMiddleCenter = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsMiddleRight for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsMiddleRightNullable
            {
                get
                {
                    return IsMiddleRight ? default(bool?) : false;
                }
                set
                {
                    IsMiddleRight = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsBottomLeft for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsBottomLeftNullable
            {
                get
                {
                    return IsBottomLeft ? default(bool?) : false;
                }
                set
                {
                    IsBottomLeft = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsBottomCenter for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsBottomCenterNullable
            {
                get
                {
                    return IsBottomCenter ? default(bool?) : false;
                }
                set
                {
                    IsBottomCenter = value ?? false;
                }
            }

            /// <summary>
            /// Nullable form of IsBottomRight for "Not" radio buttons: null when the alignment
            /// is selected, otherwise false. Setting it applies the alignment.
            /// </summary>
            public bool? IsBottomRightNullable
            {
                get
                {
                    return IsBottomRight ? default(bool?) : false;
                }
                set
                {
                    IsBottomRight = value ?? false;
                }
            }

            /// <summary>
            /// Get whether the supplied alignment option is selected from take the format
            /// information as the source value.
            /// </summary>
            private bool GetAligned(CellFormat.HorizontalAlignments h, CellFormat.VerticalAlignments v)
            {
                if (Format == null)
                    return false;
                // The override outranks the format, so all nine positions report the same value
                // while it is set.
                if (IsCheckedOverride != null)
                    return IsCheckedOverride.Value;
                else
                    return Format.TextAlignment == h && Format.VerticalAlignment == v;
            }

            /// <summary>
            /// Set the format alignment properties
            /// </summary>
            private void SetAligned(CellFormat.HorizontalAlignments h, CellFormat.VerticalAlignments v)
            {
                if (Format == null)
                    return;

                // Only if they change, not just when we're propogating initial values
                if (IsCheckedOverride != null || Format.TextAlignment != h || Format.VerticalAlignment != v)
                {
                    Format.TextAlignment = h;
                    Format.VerticalAlignment = v;

                    // All eighteen flags change together when one alignment moves, so each is
                    // re-announced.
                    OnAlignmentChanged();
                }
            }

            /// <summary>
            /// Notify that the underlying alignment combination from the Format
            /// has been changed.
            /// </summary>
            internal void OnAlignmentChanged()
            {
                OnPropertyChanged("IsTopLeft");
                OnPropertyChanged("IsTopCenter");
                OnPropertyChanged("IsTopRight");
                OnPropertyChanged("IsMiddleLeft");
                OnPropertyChanged("IsMiddleCenter");
                OnPropertyChanged("IsMiddleRight");
                OnPropertyChanged("IsBottomLeft");
                OnPropertyChanged("IsBottomCenter");
                OnPropertyChanged("IsBottomRight");

                OnPropertyChanged("IsTopLeftNullable");
                OnPropertyChanged("IsTopCenterNullable");
                OnPropertyChanged("IsTopRightNullable");
                OnPropertyChanged("IsMiddleLeftNullable");
                OnPropertyChanged("IsMiddleCenterNullable");
                OnPropertyChanged("IsMiddleRightNullable");
                OnPropertyChanged("IsBottomLeftNullable");
                OnPropertyChanged("IsBottomCenterNullable");
                OnPropertyChanged("IsBottomRightNullable");

                // Also announces "Alignment", which this class does not define, for any binding to
                // that name.
                OnPropertyChanged("Alignment");
            }
             
        }

    }
}
