/*
 * Draws a treemap on a canvas as nested rectangles with text and turns mouse clicks on them into
 * view-model commands. When the view model reports a clicked value, the control marks that value
 * selected and walks up its parent chain to collect the selected members. It writes one level per
 * cell into the treemap's output range in Excel, can activate a linked cell, then applies the
 * selection links and raises TreemapClicked. A "Values" property change rebuilds the drawing.
 * SetRefreshFormula raises a flag that makes RefreshChart do nothing while the workbook formula is
 * being written. GetBitmap renders the control to PNG and returns it as a System.Drawing bitmap.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.Treemaps;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Border = System.Windows.Controls.Border;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for TreemapView.xaml
    /// </summary>
    public partial class TreemapView : ExcelResizeableControl, ITreemap
    {
        /// <summary>
        /// Supplies the data engine and workbook used by the controller, the selection links,
        /// deletion and the refresh formula.
        /// </summary>
        ApplicationContext _ctx;

        /// <summary>
        /// The value this control last marked selected. It is cleared on the next click, so this
        /// handler leaves at most one value marked.
        /// </summary>
        private TreemapValueViewModel _lastSelected;

        /// <summary>
        /// Takes its dependencies from the service provider, registers itself as a dashboard
        /// control and sets IsDashboardItem. No view model is created here, so ViewModel stays null
        /// until a DataContext is assigned.
        /// </summary>
        public TreemapView()
        {
            InitializeComponent();
            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();

            DashboardItemView.OnNewDashboardControl(this);
            IsDashboardItem = true;
        }

        /// <summary>
        /// Creates its own TreemapViewModel as DataContext. IsDashboardItem keeps its default of
        /// false on this path.
        /// </summary>
        public TreemapView(ApplicationContext ctx, WorkbookSet wbs)
        {
            InitializeComponent();
            _ctx = ctx;
            _wbs = wbs;

            var vm = new TreemapViewModel(_ctx);
            DataContext = vm;
        }

        public TreemapViewModel ViewModel
        {
            get
            {
                return DataContext as TreemapViewModel;
            }
        }

        /// <summary>
        /// The setter does nothing when there is no view model. Otherwise it hands the treemap to
        /// the view model and replaces Controller with one bound to the new treemap.
        /// </summary>
        public TalmeVio.Model.Treemap Treemap
        {
            get
            {
                {
                    var withBlock = ViewModel;
                    return withBlock?.Treemap;
                }
            }

            set
            {
                if (ViewModel != null)
                {
                    ViewModel.SetTreemap(value);
                    Controller = new TreemapController(_ctx.DataEngine, _ctx.Workbook, value);
                }
            }
        }

        /// <summary>
        /// Returns Guid.Empty while no treemap is attached.
        /// </summary>
        public override Guid Guid
        {
            get
            {
                var withBlock = Treemap;
                if (withBlock != null)
                {
                    return withBlock.Guid;
                }
                else
                {
                    return Guid.Empty;
                }
            }
        }

        public override IFloatingObject FloatingObject
        {
            get
            {
                return Treemap;
            }
        }

        public TreemapController Controller { get; set; }

        private bool IsDashboardItem { get; set; }

        /// <summary>
        /// After the base resize, the view model recomputes the layout. This assumes ViewModel is
        /// not null.
        /// </summary>
        public override void OnResize(SizeF size)
        {
            base.OnResize(size);

            ViewModel.ResizeTreemap();
        }

        /// <summary>
        /// Only a TreemapViewModel is wired up; any other view model type is ignored.
        /// IsDashboardSheet is copied here so the view model learns which constructor built this
        /// control.
        /// </summary>
        public override void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
            var tvm = newvm as TreemapViewModel;
            if (tvm != null)
            {
                tvm.PropertyChanged += Vm_PropertyChanged;
                tvm.ValueClicked += ViewModel_ValueClicked;
                tvm.Edited += ViewModel_Edited;
                tvm.IsDashboardSheet = IsDashboardItem;
            }
        }

        /// <summary>
        /// Removes the same three handlers that HookViewModelEvents added, so a replaced view model
        /// no longer calls back into this control.
        /// </summary>
        public override void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
            var tvm = oldvm as TreemapViewModel;
            if (tvm != null)
            {
                tvm.PropertyChanged -= Vm_PropertyChanged;
                tvm.ValueClicked -= ViewModel_ValueClicked;
                tvm.Edited -= ViewModel_Edited;
            }
        }

        private void ViewModel_Edited(object sender, EventArgs e)
        {
            FormExtensions.OnUserInteractionOccurred();
            OnTreemapEdited();
        }

        /// <summary>
        /// Returns at once when Excel cannot be updated. In that case the previous selection and
        /// the output range stay as they were.
        /// </summary>
        private void ViewModel_ValueClicked(object sender, EventArgs<TreemapValueViewModel> e)
        {
            var vm = e.Data;
            if (!_wbs.CanUpdateExcel())
            {
                return;
            }

            TreemapValue tval = vm?.TreeMapValue;

            // Only the previously clicked value is deselected; other values keep their IsSelected
            // state.
            if (_lastSelected != null)
            {
                _lastSelected.IsSelected = false;
            }

            if (vm != null)
            {
                vm.IsSelected = true;
            }

            _lastSelected = vm;
            // Starting from the clicked value and following Parent, each level's unique names are
            // added to the controller's selection. Inserting each level at index 0 orders the list
            // root first: clicking leaf C under B under A gives [A, B, C].
            Treemap.SelectedMembers.Clear();
            var captions = new System.Collections.Generic.List<TreemapValue>();
            while (tval != null)
            {
                ViewModel.Controller.AddSelectedMembers(tval.UniqueNames);
                captions.Insert(0, tval);
                tval = tval.Parent;
            }

            // Cell i of the output range gets level i. The value written is the first unique name,
            // or the first caption when there are no unique names. Cells past the clicked depth
            // get null, so a shallower click clears the deeper cells left by an earlier one.
            if (Treemap.HasOutputRange)
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    using (var hideUpdate = new ExcelHideUpdate(_wbs.Application))
                    {
                        int i = 0;
                        foreach (TalmeVio.Model.Range r in Treemap.OutputRange)
                        {
                            object toset = null;
                            if (i < captions.Count)
                            {
                                {
                                    var withBlock1 = captions[i];
                                    toset = (withBlock1.UniqueNames == null) || withBlock1.UniqueNames.Count == 0 ? withBlock1.Captions[0] : withBlock1.UniqueNames[0];
                                }
                            }

                            r.Value = toset;
                            i += 1;
                        }

                        // Screen updating is resumed only while the linked sheet and cell are
                        // activated. Any exception from this is swallowed, so the rest of the
                        // selection still completes.
                        if (Treemap.LinkToCell != null)
                        {
                            try
                            {
                                using (hideUpdate.ResumeScreenUpdating())
                                {
                                    ((TalmeVio.Excel.Model.Worksheet)Treemap.LinkToCell.Worksheet).Activate();
                                    ((TalmeVio.Excel.Model.Range)Treemap.LinkToCell).Activate();
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // This runs after screen updating is restored, and only when the treemap has
                    // an output range.
                    if (Treemap.ActivateRangeOnSelection != null)
                    {
                        OnLinkActivateRequired(Treemap.ActivateRangeOnSelection);
                    }
                }
            }

            // Runs whether or not an output range exists, and also when the clicked value was
            // null.
            OnAfterTreemapValueSelected();
        }

        /// <summary>
        /// Applies the custom member selection links, then raises the "RefreshRequiredReports" UI
        /// hook, then raises TreemapClicked.
        /// </summary>
        private void OnAfterTreemapValueSelected()
        {
            _ctx.Workbook.ApplyCustomMemberSelectionLinks(Treemap);
            DependencyInjection.OnUiHookEvent(this, "RefreshRequiredReports", _ctx.Workbook);
            OnTreemapClicked();
        }

        public event EventHandler TreemapClicked;

        public event EventHandler TreemapEdited;

        private void OnTreemapEdited()
        {
            TreemapEdited?.Invoke(this, new EventArgs());
        }

        private void OnTreemapClicked()
        {
            TreemapClicked?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// A null property name means the whole object changed and raises OnDataChanged. "Values"
        /// rebuilds the drawing. The two checks are independent.
        /// </summary>
        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null)
            {
                OnDataChanged();
            }

            if (e.PropertyName == "Values")
            {
                RedrawTreemap();
            }
        }

        /// <summary>
        /// Dispatcher processing is disabled and the canvas is hidden while every child is removed
        /// and rebuilt. Each value gets one outer border placed at its Left and Top.
        /// </summary>
        private void RedrawTreemap()
        {
            using (Dispatcher.DisableProcessing())
            {
                _canvas.Visibility = Visibility.Hidden;
                _canvas.Children.Clear();
                if (ViewModel != null && ViewModel.Values != null)
                {
                    // The outer border draws top and left edges in the light colour and the inner
                    // border draws bottom and right edges in the dark colour, which gives each
                    // cell a raised edge.
                    var th1 = new Thickness(1, 1, 0, 0);
                    var th2 = new Thickness(0, 0, 1, 1);
                    var whiteBrush = new SolidColorBrush(System.Windows.Media.Colors.White);

                    // Italic and bold from Style apply to both typefaces. The title typeface takes
                    // only its font family from TitleStyle.
                    var fstyle = ViewModel.Style.Italic == CellFormat.DoFormatting.On ? FontStyles.Italic : FontStyles.Normal;
                    var fweight = ViewModel.Style.Bold == CellFormat.DoFormatting.On ? FontWeights.Bold : FontWeights.Normal;
                    var fnt = new Typeface(new System.Windows.Media.FontFamily(ViewModel.Style.FontFamily), fstyle, fweight, FontStretches.Normal);

                    var fnt_title = new Typeface(new System.Windows.Media.FontFamily(ViewModel.TitleStyle.FontFamily), fstyle, fweight, FontStretches.Normal);
                    // Font sizes are in points and are converted to device-independent units for
                    // FormattedText.
                    double pnt_title = UserControlExtension.PointsToDUI(ViewModel.TitleStyle.FontSize);
                    double pnt = UserControlExtension.PointsToDUI(ViewModel.Style.FontSize);

                    foreach (TreemapValueViewModel v in ViewModel.Values)
                    {
                        var outerBrush = new SolidColorBrush(ToColor(v.LightColour));
                        var innerBrush = new SolidColorBrush(ToColor(v.DarkColour));
                        var outer = new Border() { BorderThickness = th1, BorderBrush = outerBrush, Width = v.Width, Height = v.Height, DataContext = v };
                        var inner = new Border() { BorderThickness = th2, BorderBrush = innerBrush, Background = new SolidColorBrush(ToColor(v.Colour)) };
                        // Lowest-level values use the body font, size and colour. Values above
                        // them use the title style.
                        var text = new FastText(v.Text, v.IsLowest ? fnt : fnt_title, v.IsLowest ? pnt : pnt_title, v.IsLowest ? new SolidColorBrush(ToColor(ViewModel.Style.ForeColor)) : new SolidColorBrush(ToColor(ViewModel.TitleStyle.ForeColor)));
                        // Binding IsBold to IsSelected bolds a clicked value's text without
                        // rebuilding the canvas, because IsBold re-renders on change.
                        text.SetBinding(FastText.IsBoldProperty, new Binding("IsSelected") { Source = v });
                        {
                            var withBlock = text;
                            withBlock.ToolTip = v.Tooltip;
                            inner.Child = text;
                            outer.MouseDown += Outer_MouseDown;
                            // Hover turns both borders white, and leaving restores the brushes
                            // captured for this value.
                            outer.MouseEnter += delegate (object o, MouseEventArgs e)
                            {
                                outer.BorderBrush = whiteBrush;
                                inner.BorderBrush = whiteBrush;
                            };
                            outer.MouseLeave += new MouseEventHandler(delegate (object o, MouseEventArgs e)
                            {
                                outer.BorderBrush = outerBrush;
                                inner.BorderBrush = innerBrush;
                            });
                            outer.Child = inner;
                            _canvas.Children.Add(outer);
                            Canvas.SetLeft(outer, v.Left);
                            Canvas.SetTop(outer, v.Top);
                        }
                    }
                }

                _canvas.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The border's DataContext is the value view model. Right button runs RightClick, and a
        /// repeated click runs Drill. A left double-click first runs Click (ClickCount 1) and then
        /// Drill (ClickCount 2).
        /// </summary>
        private void Outer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            object vm = ((Border)sender).DataContext;
            if (e.RightButton == MouseButtonState.Pressed)
            {
                ViewModel?.RightClick.Execute(vm);
            }
            else if (e.ClickCount > 1)
            {
                ViewModel?.Drill.Execute(vm);
            }
            else
            {
                ViewModel?.Click.Execute(vm);
            }
        }

        /// <summary>
        /// Alpha is forced to 255, so any transparency in the source colour is dropped.
        /// </summary>
        private System.Windows.Media.Color ToColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(255, c.R, c.G, c.B);
        }

        /// <summary>
        /// Answering anything but Yes returns false and changes nothing. Otherwise the linked
        /// report is deleted, the treemap is removed from every worksheet that holds it, and its
        /// refresh formula is cleared.
        /// </summary>
        public override bool DoDelete()
        {
            // ask first
            if (MessageBox.Show(TextResources.GetString("deleteTreemapCheck"), TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            {
                var withBlock = new ReportLinkController(_ctx.Workbook);
                withBlock.DeleteLinkedReport(Treemap);
            }

            foreach (TalmeVio.Model.Worksheet ws in _ctx.Workbook.Worksheets)
            {
                var withBlock1 = ws.Treemaps;
                if (withBlock1.Contains(Treemap))
                {
                    withBlock1.Remove(Treemap);
                }
            }

            _ctx.Workbook.ClearRefreshFormula("treemap", Treemap);
            return true;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, each data source type is checked against its
        /// own input. The refresh is skipped for PivotViewSource without a report, Cube without a
        /// query, Range without a data range, or while the refresh formula is being set.
        /// </summary>
        public void RefreshChart()
        {
            if (SettingRefreshFormula || (Treemap.DataSourceType == DataSourceTypes.PivotViewSource && Treemap.Report == null || (Treemap.DataSourceType == DataSourceTypes.Cube && Treemap.Query == null || Treemap.DataSourceType == DataSourceTypes.Range && Treemap.DataRange == null)))
            {
                return;
            }

            ViewModel.RefreshTreemap();
            OnDataChanged();
        }

        /// <summary>
        /// Writes the formula first, then copies the control's actual size, converted to points,
        /// into the treemap before refreshing. The RefreshChart guard is not applied on this path.
        /// </summary>
        public void RefreshChartAndFormula()
        {
            if (ViewModel != null)
            {
                SetRefreshFormula();
                Treemap.Width = (float)UserControlExtension.DUIToPoints(ActualWidth);
                Treemap.Height = (float)UserControlExtension.DUIToPoints(ActualHeight);
                ViewModel.RefreshTreemap();
            }
        }

        /// <summary>
        /// True only while SetRefreshFormula runs; the finally block resets it even when setting
        /// the formula throws.
        /// </summary>
        private bool SettingRefreshFormula;

        public void SetRefreshFormula()
        {
            try
            {
                SettingRefreshFormula = true;
                using (var hideUpdate = new ExcelHideUpdate(_wbs.Application))
                {
                    _ctx.Workbook.SetRefreshFormula("treemap", Treemap);
                }
            }
            finally
            {
                SettingRefreshFormula = false;
            }
        }

        public event EventHandler<EventArgs<SizeF>> SetShapeSize;

        protected void OnSetShapeSize(SizeF sz)
        {
            SetShapeSize?.Invoke(this, new EventArgs<SizeF>(sz));
        }

        /// <summary>
        /// Size changes reach the treemap model only when the control is not embedded in a sheet.
        /// New sizes are stored in points before the refresh.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Treemap != null)
            {
                if (!IsEmbeddedInSheet)
                {
                    Treemap.Width = (float)UserControlExtension.DUIToPoints(e.NewSize.Width);
                    Treemap.Height = (float)UserControlExtension.DUIToPoints(e.NewSize.Height);
                    RefreshChart();
                }
            }
        }

        /// <summary>
        /// The getter reads the stored size in points. The setter does not resize anything itself;
        /// it raises SetShapeSize for listeners.
        /// </summary>
        public SizeF SizeinPoints
        {
            get
            {
                return new SizeF(ViewModel.Treemap.Width, ViewModel.Treemap.Height);
            }

            set
            {
                OnSetShapeSize(value);
            }
        }

        /// <summary>
        /// Measures against a very large bound and arranges at the desired size. It then renders at
        /// the stored point size converted to device-independent units at 96 dpi.
        /// </summary>
        public Bitmap GetBitmap()
        {
            var ctrl = this;
            // Find the width and height of the control to render.
            ctrl.Measure(new System.Windows.Size(99999d, 99999d));
            ctrl.Arrange(new Rect(ctrl.DesiredSize));
            SizeF size = SizeinPoints;
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)UserControlExtension.PointsToDUI(size.Width), (int)UserControlExtension.PointsToDUI(size.Height), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(ctrl);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            System.Drawing.Image img;
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                // GDI+ keeps an image tied to the stream it was loaded from, so a copy is made
                // before the memory stream is disposed.
                using (var loaded = System.Drawing.Image.FromStream(ms))
                    img = new Bitmap(loaded);
            }

            return img as Bitmap;
        }

        public bool InteractionControlsVisible
        {
            get
            {
                return ViewModel.InteractionControlsVisible;
            }

            set
            {
                ViewModel.InteractionControlsVisible = value;
            }
        }

        /// <summary>
        /// A Shape with empty geometry whose only drawing is one block of formatted text. IsBold is
        /// registered with AffectsRender, so changing it repaints the text.
        /// </summary>
        private class FastText : Shape
        {
            public static readonly DependencyProperty IsBoldProperty = DependencyProperty.Register("IsBold", typeof(bool), typeof(TreemapView.FastText), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
            public bool IsBold
            {
                get
                {
                    return (bool)GetValue(IsBoldProperty);
                }

                set
                {
                    SetValue(IsBoldProperty, value);
                }
            }

            private string _text;
            private Typeface _fmt;
            private double _size;
            private SolidColorBrush _brush;
            public FastText(string text, Typeface fmt, double size, SolidColorBrush brush)
            {
                _text = text;
                _fmt = fmt;
                _size = size;
                _brush = brush;
            }

            /// <summary>
            /// Text wraps at ActualWidth and is clipped to ActualHeight. When the height is zero,
            /// nothing is drawn.
            /// </summary>
            protected override void OnRender(DrawingContext drawingContext)
            {
                var tb = new FormattedText(_text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _fmt, _size, _brush);
                if (IsBold)
                {
                    tb.SetFontWeight(FontWeights.Bold);
                }

                tb.MaxTextWidth = ActualWidth;
                if (ActualHeight > 0)
                {
                    tb.MaxTextHeight = ActualHeight;
                }
                else if (ActualHeight == 0)
                {
                    return;
                }

                drawingContext.DrawText(tb, new System.Windows.Point(0, 0));
            }

            /// <summary>
            /// Returning empty geometry keeps Shape from drawing any fill or outline of its own.
            /// </summary>
            protected override System.Windows.Media.Geometry DefiningGeometry
            {
                get
                {
                    return System.Windows.Media.Geometry.Empty;
                }
            }
        }
    }
}
