/*
 * Builds a picker for annotation templates. Each template item copies one layout slide into its
 * own new presentation, puts a supplied image into its body, clip-art, graph, table and chart
 * placeholders, counts those placeholders, and renders the slide to a PNG thumbnail. The picker
 * holds the chosen template and three range view models. HasSecondRange follows the chosen
 * template's placeholder count. The template list is static, so every picker instance shares it.
 * When the picker is activated with IsAuto set, it closes its view at once.
 */
using System.Xml.Linq;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using GemBox.Presentation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace TalmeVio.ViewModel.ViewModels
{
    public class AnnotationTemplatePickerViewModel : ViewModelBase
    {
        private AnnotationTemplateViewModel _selectedTemplate;
        /// <summary>
        /// Static, so assigning Templates on any picker replaces the list seen by all pickers.
        /// </summary>
        private static List<AnnotationTemplateViewModel> _templates;

        /// <summary>
        /// SourceRange and SecondRange both start from defaultRange. DriverRange is built with the
        /// false flag instead of a range.
        /// </summary>
        public AnnotationTemplatePickerViewModel(ApplicationContext ctx, Range defaultRange)
            : base(ctx)
        {
            SourceRange = new RangeViewModel(ctx, defaultRange);
            SecondRange = new RangeViewModel(ctx, defaultRange);
            DriverRange = new RangeViewModel(ctx, false);
            ActivateAction = _ => OnActivate();
        }

        /// <summary>
        /// Calls CloseView(true) only when IsAuto is true; otherwise activation does nothing here.
        /// </summary>
        private void OnActivate()
        {
            if (IsAuto)
                CloseView(true);
        }

        public AnnotationTemplateViewModel SelectedTemplate
        {
            get { return _selectedTemplate; }
            set
            {
                if (SelectedTemplate != value)
                {
                    _selectedTemplate = value;
                    OnPropertyChanged(nameof(SelectedTemplate));
                    // HasSecondRange is derived from the selection, so its change must be raised
                    // here too.
                    OnPropertyChanged(nameof(HasSecondRange));
                }
            }
        }

        public bool HasSecondRange
        {
            get
            {
                // With no selection, null > 1 is false. A RangeCount of 2 gives true; a RangeCount
                // of 1 gives false.
                return SelectedTemplate?.RangeCount > 1;
            }
        }

        public RangeViewModel DriverRange { get; private set; }

        public RangeViewModel SourceRange { get; private set; }

        public RangeViewModel SecondRange { get; private set; }

        public List<AnnotationTemplateViewModel> Templates
        {
            get { return _templates; }
            set { _templates = value; }
        }

        public bool IsAuto { get; set; }

        public Range Selection { get; set; }
    }

    public class AnnotationTemplateViewModel : ListItemViewModelBase
    {
        private LayoutSlide _layout;
        private PresentationDocument _doc;

        public PresentationDocument Document
        {
            get
            {
                return _doc;
            }
        }

        public int RangeCount { get; set; }

        public AnnotationTemplateViewModel(ApplicationContext _ctx, LayoutSlide layout, byte[] imagePlaceholder)
            : base(_ctx, layout.Name)
        {
            _doc = new PresentationDocument();
            // Removes the new document's default masters, so it holds only the master added next
            // with the cloned layout.
            _doc.MasterSlides.Clear();
            MasterSlide master = _doc.MasterSlides.AddNew();
            _layout = master.LayoutSlides.AddClone(layout);
            RangeCount = 0;

            Slide newslide = _doc.Slides.AddNew();
            newslide.Content.Drawings.Clear();
            foreach (var sh in _layout.Content.Drawings.OfType<VisualDrawing>())
            {
                // Keeps the shape's name in its alt-text description before the name is replaced
                // below.
                sh.AlternativeText.Description = sh.Name;
                sh.Name = Guid.NewGuid().ToString(); // Needed because otherwise Alt Text wont take in PowerPoint due to duplicated IDs.
                newslide.Content.Drawings.AddClone(sh);
            }

            // ToArray snapshots the placeholder shapes before SetPicture is called on them.
            // RangeCount ends up as the number of placeholders of the five types listed.
            foreach (var item in newslide.Content.Drawings.OfType<Shape>().Where(item => item.Placeholder != null).ToArray())
            {
                var type = item.Placeholder.PlaceholderType;
                if (type == PlaceholderType.Body ||
                    type == PlaceholderType.ClipArt ||
                    type == PlaceholderType.Graph ||
                    type == PlaceholderType.Table ||
                    type == PlaceholderType.Chart)
                {
                    // Each placeholder gets a fresh stream over the same bytes, so each SetPicture
                    // reads from position zero.
                    using (MemoryStream str = new MemoryStream(imagePlaceholder))
                    {
                        item.Placeholder.SetPicture(PictureContentType.Frame, str);
                        ++RangeCount;
                    }
                }
            }

            using (var mem = new MemoryStream())
            {
                ImageSaveOptions options = GemBox.Presentation.SaveOptions.Image;
                options.Format = ImageSaveFormat.Png;
                options.Height = 325;
                // Keeps the slide's aspect ratio. A 4:3 slide gives 325 × 4/3 ≈ 433.3 px wide; a
                // 16:9 slide gives about 577.8.
                options.Width = options.Height * ((double)_doc.SlideSize.Width / (double)_doc.SlideSize.Height);
                options.DpiX = 96;
                options.DpiY = 96;
                _doc.Save(mem, options);
                // Rewinds the stream so the rendered PNG is read from its start.
                mem.Position = 0;
                // Image.FromStream needs its stream to stay open for the image's life. Copying
                // into a new Bitmap lets Image outlive both the stream and the temporary image.
                using (var rendered = System.Drawing.Image.FromStream(mem))
                    Image = new Bitmap(rendered);
            }
        }

        public System.Drawing.Image Image
        {
            get; private set;
        }
    }
}
