/*
 * Lets the user pick a colour palette, or turns a given colour list into a palette. SetSelection
 * looks for a palette whose colours equal the list in order. If none matches, it adds a new
 * "Custom" palette. Selecting a palette also sets IsOpen to false. EditColours opens a colour-list
 * editor on a copy of the selected palette's colours. If the dialog returns true, the palette is
 * reselected from the edited list.
 */
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace TalmeVio.ViewModel.ViewModels
{
    public class ColourPalettePickerViewModel : ViewModelBase
    {
        private ColorPalette _selectedPalette;
        private bool _isOpen;

        public ColourPalettePickerViewModel(ApplicationContext ctx, IEnumerable<ColorPalette> palettes, List<Color> selectedColours)
            : base(ctx)
        {
            // An observable copy, so custom palettes added later notify bound views.
            Palettes = new ObservableCollection<ColorPalette>(palettes.ToArray());
            // Palettes must be set before SetSelection, which both searches it and adds to it.
            SetSelection(selectedColours);
            EditColours = new RelayCommand(_ => OnEditColours());
        }

        private void OnEditColours()
        {
            // The editor gets a copy, so the selected palette's own colour list isn't handed to
            // it.
            var colours = new List<Color>();
            colours.AddRange(SelectedPalette.Colors);

            // The second lambda takes the editor's result list. GetValueOrDefault treats a null
            // dialog result as false, meaning no reselection.
            if (FormExtensions.ShowDialog<IColourListEditor>(c => c.SetContext(colours, null), c => colours = c.Colours).GetValueOrDefault())
            {
                SetSelection(colours);
            }
        }

        public void SetSelection(List<Color> selectedColours)
        {
            // SequenceEqual compares in order, so [Red, Blue] does not match a palette of [Blue,
            // Red].
            var palette = Palettes?.FirstOrDefault(p => p.Colors.SequenceEqual(selectedColours));

            if (palette == null)
            {
                // A custom palette added here matches on the next call with the same list, so
                // repeating a list reuses it instead of adding another.
                palette = new ColorPalette(TextResources.GetString("Custom"), selectedColours.ToArray());
                Palettes.Add(palette);
            }

            SelectedPalette = palette;
        }

        public ColorPalette SelectedPalette
        {
            get { return _selectedPalette; }
            set
            {
                if (SelectedPalette != value)
                {
                    _selectedPalette = value;
                    // Setting IsOpen to false closes the list whenever the selection changes.
                    IsOpen = false;
                    OnPropertyChanged(nameof(SelectedPalette));
                }
            }
        }

        public System.Windows.Input.ICommand EditColours { get; private set; }

        public ObservableCollection<ColorPalette> Palettes { get; private set; }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (IsOpen != value)
                {
                    _isOpen = value;
                    OnPropertyChanged(nameof(IsOpen));
                }
            }
        }
    }
}
