/*
 * Wraps one computed treemap rectangle for binding: its position and size are read live from the
 * underlying TreemapValue, and it adds a display colour, light and dark variants of that colour,
 * text, a tooltip, selection state and a lowest-level flag. TreemapViewModel.Redraw creates these
 * and fills in the colour, text, tooltip and IsLowest.
 */
using System.Drawing;
using TalmeVio.Extensions;
using TalmeVio.View;
using TalmeVio.View.Treemaps;

namespace TalmeVio.ViewModel
{
    public class TreemapValueViewModel : ViewModelBase
    {
        bool _isSelected;
        Color _colour;
        string _tooltip;
        string _text;

        public TreemapValue TreeMapValue { get; private set; }

        public TreemapValueViewModel(ApplicationContext ctx, TreemapValue value)
            : base(ctx)
        {
            TreeMapValue = value;
        }

        /// <summary>
        /// Top, Left, Width and Height are read from Rect on each access and raise no change
        /// events, so a new layout shows up only through new view models.
        /// </summary>
        public double Top
        {
            get { return TreeMapValue.Rect.Top; }
        }

        public double Left
        {
            get { return TreeMapValue.Rect.Left; }
        }

        public double Width
        {
            get { return TreeMapValue.Rect.Width; }
        }

        public double Height
        {
            get { return TreeMapValue.Rect.Height; }
        }

        /// <summary>
        /// Derived from Colour, so the Colour setter raises this too.
        /// </summary>
        public Color LightColour
        {
            get { return ColorGenerator.LightLight(Colour); }
        }

        public Color DarkColour
        {
            get { return ColorGenerator.DarkDark(Colour); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// An unset colour (Color.Empty) reads as White. The setter compares the raw field, so
        /// setting White on an unset value still counts as a change.
        /// </summary>
        public Color Colour
        {
            get { return _colour == Color.Empty ? Color.White : _colour; }
            set
            {
                if (_colour != value)
                {
                    _colour = value;
                    OnPropertyChanged("Colour");
                    OnPropertyChanged("DarkColour");
                    OnPropertyChanged("LightColour");
                }
            }
        }

        public string Tooltip
        {
            get
            {
                return _tooltip;
            }

            set
            {
                if (_tooltip != value)
                {
                    _tooltip = value;
                    OnPropertyChanged("Tooltip");
                }
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }

            set
            {
                if (_text != value)
                {
                    _text = value;
                    OnPropertyChanged("Text");
                }
            }
        }

        /// <summary>
        /// Set by TreemapViewModel.Redraw to mark values at the deepest plotted level, or those
        /// counted as lowest by its depth limit.
        /// </summary>
        public bool IsLowest { get; internal set; }
    }
}
