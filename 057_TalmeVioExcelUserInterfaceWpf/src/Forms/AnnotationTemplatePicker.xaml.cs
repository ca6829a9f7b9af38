/*
 * A WPF window for choosing an annotation layout and the ranges that feed an AnnotatedViewport.
 * The constructor builds an AnnotationTemplatePickerViewModel from the workbook set's selected
 * range. If it has no templates yet, it adds one per layout slide, taken from the template
 * presentation file when that exists or from a new presentation otherwise. Callers set Viewport,
 * and may set IsAuto and Selection, before showing the window. When it closes with a true
 * DialogResult, the handler writes the chosen ranges into Viewport and replaces its master slides
 * with a clone of the selected template's first master.
 */
using GemBox.Presentation;

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;
using System.IO;
using System.ComponentModel;
using Range = TalmeVio.Model.Range;
using WorkbookSet = TalmeVio.Model.WorkbookSet;
using Worksheet = TalmeVio.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for AnnotationTemplatePicker.xaml
	/// </summary>
	public partial class AnnotationTemplatePicker : Window, IAnnotationTemplatePicker
	{
        public AnnotatedViewport Viewport { get; set; }

		public AnnotationTemplatePicker(ApplicationContext ctx, WorkbookSet wbs)
		{
			InitializeComponent();

			// The cast needs the passed WorkbookSet to be the Excel model's subtype; any other
			// type throws InvalidCastException.
			var viewModel = new AnnotationTemplatePickerViewModel(ctx, ((TalmeVio.Excel.Model.WorkbookSet)wbs).SelectedRange);

            Closed += AnnotationTemplatePicker_Closed;

            //Load Annotation Templates
            if (viewModel.Templates == null)
			{
				viewModel.Templates = new List<AnnotationTemplateViewModel>();

				PresentationDocument doc;

				if (System.IO.File.Exists(ctx.Settings.AnnotationTemplatePath))
				{
					doc = PresentationDocument.Load(ctx.Settings.AnnotationTemplatePath);
				}
				else
				{
					doc = new PresentationDocument();
					doc.Slides.Clear();
					doc.MasterSlides.AddNew();
					MasterSlide master = doc.MasterSlides[0];
					//Layout Slides
					if (master.LayoutSlides.Count == 0)
					{
						// When the new master has no layouts, these four are added, and each
						// becomes one template below.
						master.LayoutSlides.AddNew(SlideLayoutType.Chart);
						master.LayoutSlides.AddNew(SlideLayoutType.ContentAndCaption);
						master.LayoutSlides.AddNew(SlideLayoutType.Title);
						master.LayoutSlides.AddNew(SlideLayoutType.VerticalText);
					}
				}

				using (MemoryStream ms = new MemoryStream())
				{
					//bitmap (png) type of preview image
					Properties.Resources.placeholderpicture.Save(ms, ImageFormat.Png);                    
					// The same placeholder PNG bytes serve as the preview image for every
					// template.
					var previewThumb = ms.ToArray();
                    
					foreach (MasterSlide masterslide in doc.MasterSlides)
					{
						foreach (LayoutSlide layout in masterslide.LayoutSlides)
						{
							viewModel.Templates.Add(new AnnotationTemplateViewModel(ctx, layout, previewThumb));
						}
					}
				}
			}

			this.InitialiseWindow(viewModel);
		}

        private void AnnotationTemplatePicker_Closed(object sender, EventArgs e)
        {
            if (DialogResult == true)
            {
                // In auto mode the first template is always used, and the driver range comes from
                // the worksheet rather than from the picker's range fields.
                if (IsAuto)
                {
                    Viewport.Range = ViewModel.Selection;
                    ViewModel.SelectedTemplate = ViewModel.Templates[0];

                    List<Range> drivingRanges = new List<Range>();
                    Worksheet ws = ViewModel.Selection.Worksheet;
                    // Collects the driving ranges of every range-driven object on the selection's
                    // worksheet, plus the output range of each dimension slicer when that range is
                    // valid.
                    foreach (IRangeDrivenObject driver in ws.AllGuidObjects.OfType<IRangeDrivenObject>())
                    {
                        drivingRanges.AddRange(driver.GetDrivingRanges());
                        // Dimension Slicers are subject to change when a dim drops off the page
                        if (driver is DimensionSlicer dimSlicer)
                        {
                            if (dimSlicer.OutputRange?.IsValid ?? false)
                            {
                                drivingRanges.Add(dimSlicer.OutputRange);
                            }
                        }
                    }

                    Range driverRange = null;
                    // Only ranges on the selection's worksheet are merged; for example, A1:A5 and
                    // C1:C3 become their union. With none, DriverRange is set to null.
                    foreach (Range driver in drivingRanges)
                    {
                        if (driver.Worksheet == ws)
                        {
                            if (driverRange == null)
                            {
                                driverRange = driver;
                            }
                            else
                            {
                                driverRange = driverRange.Union(driver);
                            }
                        }
                    }
                    Viewport.DriverRange = driverRange;
                }
                else
                {  
                    Viewport.Range = ViewModel.SourceRange.Range;
                    Viewport.DriverRange = ViewModel.DriverRange.Range;
                    Viewport.SecondRange = ViewModel.SecondRange.Range;
                }

                // The viewport is left with exactly one master, cloned from the chosen template's
                // first master.
                Viewport.Document.MasterSlides.Clear();
                Viewport.Document.MasterSlides.AddClone(ViewModel.SelectedTemplate.Document.MasterSlides.First());
            }
        }

        public bool IsAuto
        {
            get
            {
                return ViewModel.IsAuto;
            }
            set
            {
                ViewModel.IsAuto = value;
            }
        }

        public Range Selection
        {
            get { return ViewModel.Selection; }
            set { ViewModel.Selection = value; }
        }

        public AnnotationTemplatePickerViewModel ViewModel
        {
            get { return DataContext as AnnotationTemplatePickerViewModel; }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
