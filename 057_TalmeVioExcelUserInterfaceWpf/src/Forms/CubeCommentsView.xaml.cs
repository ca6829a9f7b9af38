/*
 * Hosts the cube comments window around a CubeCommentsViewModel and a rich text editor, rtfEditor.
 * Either SetContext overload builds the view model from the stored application context and a
 * connection; the one taking a member collection also refreshes the comments at once. Whenever
 * DataContext changes to this view model type, the available tags are loaded on a background task
 * and copied into the editor's tag list. Range_Click inserts a picture of a chosen range into the
 * editor document, and tag changes in the editor are pushed back to the view model.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public partial class CubeCommentsView : Window, ICubeComments
    {
        ApplicationContext _ctx;
        /// <summary>
        /// Last tag list fetched by the DataContext handler; written on a worker thread and read
        /// back on the UI thread after the await.
        /// </summary>
        IEnumerable<ListItemViewModelBase> _availableTags;

        public CubeCommentsView(ApplicationContext ctx)
        {
            _ctx = ctx;
            // Subscribed before InitializeComponent and InitialiseWindow, so any DataContext set
            // during those calls is already observed.
            this.DataContextChanged += CubeCommentsView_DataContextChanged;
            InitializeComponent();
            this.InitialiseWindow();
        }

        private async void CubeCommentsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Captured in a local so the background lambda uses the view model seen now, even
                // if DataContext changes before it runs.
                var vm = ViewModel;
                // GetAvailableTags runs off the UI thread; the await resumes on the UI thread,
                // where the editor's collection may be touched.
                await Task.Factory.StartNew(() => _availableTags = vm.GetAvailableTags());
                // Cleared first so tags from an earlier view model do not pile up.
                rtfEditor.AvailableTags.Clear();
                rtfEditor.AvailableTags.AddRange(_availableTags);
            }
        }

        private CubeCommentsViewModel ViewModel => DataContext as CubeCommentsViewModel;

        /// <summary>
        /// False when no view model is set.
        /// </summary>
        public bool CommentsChanged => ViewModel?.CommentsChanged ?? false;

        public void SetContext(Connection conn, CubeCommentMemberCollection commentMembers, bool canAddComments, bool showDescendants)
        {
            this.InitialiseViewModel(new CubeCommentsViewModel(_ctx, conn, commentMembers, canAddComments, showDescendants));
            // Only this overload refreshes after setup; the single-comment overload below does
            // not.
            ViewModel.RefreshComments();
        }

        public void SetContext(Connection conn, TalmeVio.ViewModel.CubeCommentViewModel cubeComment)
        {
            this.InitialiseViewModel(new CubeCommentsViewModel(_ctx, conn, cubeComment, false));
        }

        private void Range_Click(object sender, RoutedEventArgs e)
        {
            TalmeVio.Model.Range range = null;
            // Shows the range picker modally with multiple selection allowed; the second callback
            // copies the selection out, and the branch runs only when the dialog result is true,
            // since a null result counts as false.
            if (FormExtensions.ShowDialog<IRangePicker>(
                (f) => {
                    f.SingleSelect = false;
                },
                (f) => {
                    range = f.Selection;
                }, null, null).GetValueOrDefault())
                {
                // The range is rendered to a bitmap, converted through the Imagesource converter
                // to a BitmapImage, and placed in an Image sized to that converted image's width
                // and height.
                var bmp = range.GetBitmap();
                var conv = new Imagesource();
                var source = conv.Convert(bmp,typeof(System.Windows.Media.Imaging.BitmapImage),null,System.Globalization.CultureInfo.CurrentCulture) as
                    System.Windows.Media.Imaging.BitmapImage;
                var img = new System.Windows.Controls.Image();
                // Loaded is hooked so the resize adorner is attached only once the image is in the
                // visual tree, where an adorner layer can be found.
                img.Loaded += Image_Loaded;
                img.Source = source;
                img.Width = source.Width;
                img.Height = source.Height;
                img.HorizontalAlignment = HorizontalAlignment.Left;
                var blockUI = new System.Windows.Documents.BlockUIContainer(img);
                rtfEditor.Document.Blocks.Add(blockUI);
                rtfEditor.Document.Blocks.Add(new System.Windows.Documents.Paragraph());
            }
        }
        private void Image_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var adorner = new ResizingAdorner(image, false, true, true, false, false);

                // Clean up the event handler
                image.Loaded -= Image_Loaded;

                // Get the adorner layer of the element and add the adorner
                var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(image);
                // GetAdornerLayer returns null when no adorner layer exists above the element; the
                // image then simply gets no resize handles.
                if (layer != null)
                {
                    layer.Add(adorner);
                }
            }
        }

        private void rtfEditor_TagsUpdated(object sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                // Each time the editor reports tag changes, its current hyperlinks are handed to
                // the view model as the comment's tag set.
                ViewModel.SetTags(rtfEditor.Hyperlinks);
            }
        }
    }
}
