/*
 * Supplies a fixed set of vector icons to the image picker as WPF DrawingImages, all filled with
 * the current Colour. Each path string is parsed into a Geometry and drawn with one solid brush.
 * When Colour changes, the icons are rebuilt in the new colour and the selection moves to the icon
 * at the same position in the new list.
 */
namespace TalmeVio.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using TalmeVio.Collections;
    using TalmeVio.Extensions;

    public class IconPickerViewModel : ImagePickerViewModel
    {
        /// <summary>
        /// WPF path markup, read by Geometry.Parse. Their order matters, because the selection is
        /// carried across a colour change by index.
        /// </summary>
        string[] _iconPaths = new string[] {
            "M 6.3333332,-9 C 4.511562,-9 3,-7.488438 3,-5.6666666 V 1 H 6.3333332 V -5.6666666 H 13.000001 V -9 Z m 16.6666658,0 v 3.3333334 h 6.666669 V 1 H 33 V -5.6666666 C 33,-7.488438 31.488438,-9 29.666668,-9 Z M 3,10.999999 v 6.666669 C 3,19.488438 4.511562,21 6.3333332,21 H 13.000001 V 17.666668 H 6.3333332 v -6.666669 z m 26.666668,0 v 6.666669 H 22.999999 V 21 h 6.666669 C 31.488438,21 33,19.488438 33,17.666668 v -6.666669 z",
            "M 9,10.076272 A 5,5 0 0 0 4,15.076271 5,5 0 0 0 9,20.076272 5,5 0 0 0 14,15.076271 5,5 0 0 0 9,10.076272 Z m 15,0 a 5,5 0 0 0 -5,5 5,5 0 0 0 5,5 5,5 0 0 0 5,-5 5,5 0 0 0 -5,-5 z m 15,0 a 5,5 0 0 0 -5,5 5,5 0 0 0 5,5 5,5 0 0 0 5,-5 5,5 0 0 0 -5,-5 z",
            "M 29.121816,5.4703263 34.217553,10.566066 18.691476,26.092143 34.217553,41.61822 29.121816,46.713959 8.5,26.092143 Z",
            "M 13.595737,5.4703263 8.5,10.566066 24.026077,26.092143 8.5,41.61822 13.595737,46.713959 34.217553,26.092143 Z",
            "M 11,-3 C 5.478,-3 1,1.478 1,7 1,12.522 5.478,17 11,17 h 8 V 13 H 11 C 7.686,13 5,10.314 5,7 5,3.6860001 7.686,1 11,1 h 8 V -3 Z m 16,0 V 1 H 35 c 3.314,0 6,2.686 6,6 0,3.314 -2.686001,6 -6,6 H 27 V 17 H 35 C 40.522,17 45,12.522 45,7 45,1.478 40.522,-3 35,-3 Z M 13,5 V 9 H 33 V 5 Z",
            "M 6.3333333,-9 C 4.511562,-9 3,-7.488438 3,-5.6666667 V 17.666667 C 3,19.488438 4.511562,21 6.3333333,21 H 29.666667 C 31.488438,21 33,19.488438 33,17.666667 V 6 H 29.666667 V 17.666667 H 6.3333333 V -5.6666667 H 18 V -9 Z m 14.9999997,0 v 3.3333333 h 5.976564 L 11.821615,9.821615 l 2.35677,2.35677 15.488282,-15.4882808 V 2.6666667 H 33 V -9 Z"
            };

        public IconPickerViewModel(ApplicationContext ctx) : base(ctx)
        {
            this.PropertyChanged += IconPickerViewModel_PropertyChanged;

            // Icons must exist before Colour is set, because setting Colour can raise
            // PropertyChanged, and the handler reads and rebuilds Icons.
            Icons = new ObservableCollection<DrawingImage>();

            // The default fill is (68, 68, 68); the icons are then built once explicitly.
            this.Colour = System.Drawing.Color.FromArgb(68, 68, 68);

            GetIcons();
        }

        private void IconPickerViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(Colour))
            {
                // The index is taken before GetIcons clears the list, since the rebuilt
                // DrawingImage objects are new instances. IndexOf gives -1 when nothing is
                // selected or the selection is not one of these icons, and the selection is then
                // left as it is.
                var index = Icons.IndexOf(this.SelectedImage as DrawingImage);

                GetIcons();

                if (index > -1)
                {
                    this.SelectedImage = Icons[index];
                }
            }
        }

        public ObservableCollection<DrawingImage> Icons { get; set; }

        void GetIcons()
        {
            Icons.Clear();
            // Only R, G and B are copied; FromRgb gives alpha 255, so the icons are always fully
            // opaque whatever Colour's alpha is.
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(Colour.R, Colour.G, Colour.B));

            foreach (var iconPath in _iconPaths)
            {
                // All icons share this one brush, so each rebuild creates one brush for the whole
                // set.
                var drawingImage = new DrawingImage(new GeometryDrawing() { Geometry = Geometry.Parse(iconPath), Brush = brush });

                Icons.Add(drawingImage);
            }
        }
    }
}
