/*
 * Offers a fixed list of three border styles (solid, dotted and dashed) as list items and tracks
 * the selected one. Property-change notifications are raised when either the list or the selection
 * actually changes. SetSelectedStyle turns a BorderStyles value into the matching item.
 */
using System.Collections.Generic;
using System.Linq;
using static TalmeVio.Model.Borders;

namespace TalmeVio.ViewModel.ViewModels
{
    public class BorderStylesPickerViewModel : ViewModelBase
    {
        private List<BorderStyleViewModel> _styles;
        private BorderStyleViewModel _selectedStyle;
        public BorderStylesPickerViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            // Each item's caption is the enum name, and its value is the enum itself.
            Styles = new List<BorderStyleViewModel>()
            {
                new BorderStyleViewModel(Context, BorderStyles.Solid),
                new BorderStyleViewModel(Context, BorderStyles.Dotted),
                new BorderStyleViewModel(Context, BorderStyles.Dashed)
            };
        }

        public List<BorderStyleViewModel> Styles
        {
            get { return _styles; }
            set
            {
                if (value != Styles)
                {
                    _styles = value;
                    OnPropertyChanged(nameof(Styles));
                }
            }
        }

        public BorderStyleViewModel SelectedStyle
        {
            get { return _selectedStyle; }
            set
            {
                if (value != SelectedStyle)
                {
                    _selectedStyle = value;
                    OnPropertyChanged(nameof(SelectedStyle));
                }
            }
        }

        public void SetSelectedStyle(BorderStyles selectedStyle)
        {
            // If no item carries that value, FirstOrDefault returns null and the selection is
            // cleared.
            SelectedStyle = Styles.FirstOrDefault(x => x.Value == selectedStyle);
        }
        /// <summary>
        /// A list item whose Value is a BorderStyles member, with the member's name as its caption.
        /// </summary>
        public class BorderStyleViewModel : ListItemViewModel<BorderStyles>
        {
            public BorderStyleViewModel(ApplicationContext ctx, BorderStyles style)
                : base(ctx, style.ToString(), style)
            { }
        }
    }
}
