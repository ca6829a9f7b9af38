/*
 * Edits a small multiple chart's properties in a task pane. SetContext is the entry point: it
 * passes the context to the embedded DesignerPane, then either collapses the pane when there is no
 * controller or builds a new SmallMultiplePropertiesViewModel as DataContext. Around that rebuild
 * it saves and restores the combo and tab selections. DataContextChanged moves the ChartChanged
 * and DesignElementChanged subscriptions from the old view model to the new one. A chart change
 * refreshes the title rich text and signals _propChanged, whose callback accepts the edit and
 * raises FormattingPropertyChanged. The remaining handlers push edits into bindings on Enter,
 * dropdown close or button click, insert placeholder text, copy settings to the workbook's other
 * charts and save the chart as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.IO;

using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using System.ComponentModel;
using TalmeVio.Xml.Serialization;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox;
using System.Windows.Input;
using TalmeVio.Resources;
using Hyperlink = System.Windows.Documents.Hyperlink;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;


namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes
{
    /// <summary>
    /// Interaction logic for DynamicChartTaskPane.xaml
    /// </summary>
    public partial class DynamicChartTaskPane : UserControl, IDynamicChartTaskPane
    {
        /// <summary>
        /// Set in SetContext by casting the incoming set, so it is null when wbs is another
        /// WorkbookSet type; ApplyToAllButton_Click reads the workbook's charts from it.
        /// </summary>
        private TalmeVio.Excel.Model.WorkbookSet _workbookSet;
        #region Events

        public event System.EventHandler UpdateRequested;

        public event EventHandler FormattingPropertyChanged;

        public event System.EventHandler<EventArgs<ChartDesignElements>> DesignElementSelectionChanged;

        #endregion Events

        #region Constructors

        public DynamicChartTaskPane(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            DataContextChanged += DynamicChartTaskPane_DataContextChanged;
            // The buffer is given this control's Dispatcher and FirePropertyChanged as its
            // callback; DynamicChartTaskPane_PropertyChanged signals it on every chart change.
            _propChanged = new PropertyChangedBuffer(this.Dispatcher, FirePropertyChanged, 50);

        }

        private void _designerTaskPane_RedrawRequested(object sender, PropertyChangedEventArgs e)
        {
            // Re-raises the designer's redraw with this pane as sender and the original property
            // arguments.
            RedrawRequested?.Invoke(this, e);
        }

        private void _designerTaskPane_UpdateRequested(object sender, EventArgs e)
        {
            UpdateRequested?.Invoke(this, EventArgs.Empty);
        }
        #endregion Constructors

        #region Members

        public event System.EventHandler<PropertyChangedEventArgs> RedrawRequested;

        private PropertyChangedBuffer _propChanged;

        private ApplicationContext _ctx;

        private SmallMultiplePropertiesViewModel? _viewmodel;

        private SmallMultipleChart? _chart;

        /// <summary>
        /// Saved combo indices: GetComboValues fills them before the view model is replaced and
        /// SetComboValues writes them back afterwards, so the user's selections survive a rebuild.
        /// </summary>
        private int designElementIndex, trendlineIndex, datapointSeriesIndex, datapointCategoryIndex,
            businessSeriesIndex, businessStyleIndex, seriesIndex, overlayLineIndex, overlayLabelIndex;

        #endregion Members

        #region Public methods
        /// <summary>
        /// Set no model.
        /// </summary>
        public void Clear()
        {
            // forceUpdate is true, so the null-controller branch always runs, collapsing the pane
            // and dropping the view model and chart.
            this.SetContext(null, null, null, true);
        }

        /// <summary>
        /// Resolve idispose issue.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Find a control.
        /// </summary>
        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
        {
            return default;
        }

        /// <summary>
        /// Resolve interface issue.
        /// </summary>
        public void ObjectSelected(object? changed)
        {
            _viewmodel?.ObjectSelected(changed);
        }

        /// <summary>
        /// Resolve interface  issue.
        /// </summary>
        public void ObjectUpdated(object? changed)
        {
            _viewmodel?.ObjectUpdated(changed);
        }

        /// <summary>
        /// Refresh the task pane. Do nothing!
        /// </summary>
        public void Refresh(TalmeVio.Model.Workbook? book)
        {

        }

        /// <summary>
        /// Set Context.
        /// </summary>
        public void SetContext(TalmeVio.Model.WorkbookSet? wbs, TalmeVio.Model.Workbook? book, SmallMultipleChartController? controller, bool forceUpdate)
        {
            // Rebuilds only when forced, when the controller's chart differs from the shown one,
            // or when no view model exists. Example: the same chart, forceUpdate false and a live
            // view model means nothing runs, not even DesignerPane.SetContext.
            if (forceUpdate || _chart != controller?.Chart || _viewmodel == null)
            {
                // DesignerPane gets the context unless its own IgnoreUpdateRequest is set.
                if (!DesignerPane.IgnoreUpdateRequest)
                {
                    DesignerPane.SetContext(wbs, book, controller, forceUpdate);
                }
                if (controller is null)
                {
                    _viewmodel = null;
                    _chart = null;
                    this.Visibility = Visibility.Collapsed;

                }
                else
                {
                    this.Visibility = Visibility.Visible;

                    // With no previous view model (first show or after Clear), every saved index
                    // becomes 0 and the first tab is selected; otherwise the current combo indices
                    // are captured before the new DataContext rebinds them.
                    GetComboValues((_viewmodel == null));

                    // Setting DataContext raises DataContextChanged, which subscribes to the new
                    // view model before _viewmodel is assigned on the next line.
                    DataContext = new SmallMultiplePropertiesViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>(),
                                                                       controller.Chart, controller);
                    _viewmodel = DataContext as SmallMultiplePropertiesViewModel;

                    _chart = controller.Chart;
                    _workbookSet = wbs as TalmeVio.Excel.Model.WorkbookSet;

                    SetComboValues();
                }
            }
        }

        private void GetComboValues(bool resetValues)
        {

            designElementIndex = resetValues ? 0 : designElementCombo.SelectedIndex;
            trendlineIndex = resetValues ? 0 : trendlineCombo.SelectedIndex;
            datapointSeriesIndex = resetValues ? 0 : datapointSeriesCombo.SelectedIndex;
            datapointCategoryIndex = resetValues ? 0 : datapointCategoryCombo.SelectedIndex;
            businessSeriesIndex = resetValues ? 0 : businessSeriesCombo.SelectedIndex;
            businessStyleIndex = resetValues ? 0 : businessStyleCombo.SelectedIndex;
            seriesIndex = resetValues ? 0 : seriesCombo.SelectedIndex;
            overlayLineIndex = resetValues ? 0 : overlayLineCombo.SelectedIndex;
            overlayLabelIndex = resetValues ? 0 : overlayLabelCombo.SelectedIndex;

            if (resetValues)
            {
                tabs.SelectedIndex = 0;
            }
        }

        private void SetComboValues()
        {

            overlayLabelCombo.SelectedIndex = overlayLabelIndex;
            overlayLineCombo.SelectedIndex = overlayLineIndex;

            designElementCombo.SelectedIndex = designElementIndex;
            trendlineCombo.SelectedIndex = trendlineIndex;
            datapointSeriesCombo.SelectedIndex = datapointSeriesIndex;
            datapointCategoryCombo.SelectedIndex = datapointCategoryIndex;
            // Only the two business combos turn a saved -1 (no selection) into 0; the others
            // restore -1 unchanged and stay unselected.
            businessSeriesCombo.SelectedIndex = businessSeriesIndex < 0 ? 0 : businessSeriesIndex;
            businessStyleCombo.SelectedIndex = businessStyleIndex < 0 ? 0 : businessStyleIndex;
            seriesCombo.SelectedIndex = seriesIndex;

            if (!string.IsNullOrEmpty(_viewmodel?.ToolTipHtml))
            {
                // Defer loading until UI is ready
                this.Dispatcher.InvokeAsync(() =>
                {
                    _txtHtml.LoadHtml(_viewmodel.ToolTipHtml);
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }
        #endregion Public methods

        #region Private methods

        private void DynamicChartTaskPane_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The casts need every non-null DataContext to be a SmallMultiplePropertiesViewModel;
            // any other type throws InvalidCastException.
            if (e.OldValue is not null)
            {
                ((SmallMultiplePropertiesViewModel)e.OldValue).ChartChanged -= DynamicChartTaskPane_PropertyChanged;
                ((SmallMultiplePropertiesViewModel)e.OldValue).DesignElementChanged -= DynamicChartTaskPane_DesignElementChanged;
            }
            if (e.NewValue is not null)
            {
                ((SmallMultiplePropertiesViewModel)e.NewValue).ChartChanged += DynamicChartTaskPane_PropertyChanged;
                ((SmallMultiplePropertiesViewModel)e.NewValue).DesignElementChanged += DynamicChartTaskPane_DesignElementChanged;
            }
        }

        private void DynamicChartTaskPane_DesignElementChanged(object? sender, EventArgs e)
        {
            // Uses the current view model's DesignElement, not the sender's.
            DesignElementSelectionChanged?.Invoke(this, new EventArgs<ChartDesignElements>(_viewmodel!.DesignElement));
        }

        private void DynamicChartTaskPane_PropertyChanged(object? sender, EventArgs e)
        {
            // The title is redrawn at once, while the formatting notification goes through the
            // buffer.
            UpdateRichText(rtbTitle, _viewmodel?.SmallMultipleEditorViewModel?.Title);
            _propChanged.PropertyChanged();
        }

        private void FirePropertyChanged()
        {
            // The view model's edit is accepted before listeners hear that formatting changed.
            _viewmodel!.AcceptEdit();
            this.FormattingPropertyChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public bool IgnoreUpdateRequest { get; set; }
        public bool IsHorizontal { get; set; }

        public void SetChartDesignElement(ChartDesignElements designElement)
        {
            _viewmodel.DesignElement = designElement;
        }

        public void UpdateChartLayout()
        {
            // Unsubscribing around the resize stops it from running the title refresh and the
            // FormattingPropertyChanged path; the handler is attached again afterwards.
            _viewmodel.ChartChanged -= DynamicChartTaskPane_PropertyChanged;
            _viewmodel.ResizeDesignElement();
            _viewmodel.ChartChanged += DynamicChartTaskPane_PropertyChanged;
        }
        /// <summary>
        /// Submit on press Return. Without this function you can have the control and the 
        /// underlying model hold differing values.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_SubmitOnEnter(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (sender is ComboBox combo)
                {
                    BindingExpression bindingExpr;

                    // The font size combo is bound through TextProperty, and every other combo
                    // using this handler through SelectedValueProperty; the chosen property must
                    // be bound, or UpdateSource is called on null.
                    if (combo.Name == "fontsizeCombo")
                    {
                        bindingExpr = combo.GetBindingExpression(ComboBox.TextProperty);
                    }
                    else
                    {
                        bindingExpr = combo.GetBindingExpression(ComboBox.SelectedValueProperty);
                    }

                    bindingExpr.UpdateSource();
                }
            }

            // Every key is marked handled, not only Return, so no key event routes on past this
            // combo.
            e.Handled = true;
        }

        private void TextBox_SubmitOnEnter(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (sender is TextBox textbox)
                {
                    textbox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                }
            }
        }

        private void AddPlaceholder(Hyperlink link, TextBox textbox)
        {
            // In HTML tooltip mode the placeholder goes into the rich editor at its caret;
            // otherwise it replaces the textbox's selection and the caret moves past it with the
            // selection collapsed.
            if (_viewmodel.IsTooltipHtml && textbox == _txtTooltip)
            {
                _txtHtml._richTextBox.CaretPosition.InsertTextInRun(((Run)link.Inlines.FirstOrDefault()).Text);
                // Regenerates Html from the rich text so that TooltipButton_Click, which reads
                // _txtHtml.Html, includes the inserted placeholder.
                _txtHtml.UpdateHtmlFromRichTextBox();
            }
            else
            {
                // The placeholder is the text of the hyperlink's first inline, which must be a
                // Run.
                textbox.SelectedText = ((Run)link.Inlines.FirstOrDefault()).Text;
                textbox.CaretIndex = textbox.CaretIndex + textbox.SelectedText.Length;
                textbox.SelectionLength = 0;
            }
        }
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            AddPlaceholder((Hyperlink)sender, _txtTooltip);
        }
        private void HyperlinkL_Click(object sender, RoutedEventArgs e)
        {
            AddPlaceholder((Hyperlink)sender, _txtLabel);
        }

        private void DataLabelButton_Click(object sender, RoutedEventArgs e)
        {
            _txtLabel.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
        private void TooltipButton_Click(object sender, RoutedEventArgs e)
        {
            // HTML mode copies the editor's Html into the view model; plain mode pushes the
            // textbox binding instead.
            if (_viewmodel.IsTooltipHtml)
            {
                _viewmodel.ToolTipHtml = _txtHtml.Html;
            }
            else
            {
                _txtTooltip.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            }
        }


        /// <summary>
        /// Rescue: when a drop down selection is made with the mouse, the selected value does not update without animation or refocus because BindingMode is OneWayToSource.
        /// </summary>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {            
                if (sender is ComboBox combo)
                {
                    // Each combo wired to this handler needs SelectedValue bound, since the
                    // expression is used without a null check.
                    BindingExpression bindingExpr = combo.GetBindingExpression(ComboBox.SelectedValueProperty);

                    bindingExpr.UpdateSource();
                }
        }

        private static void UpdateRichText(System.Windows.Controls.RichTextBox rtb, string txt)
        {
            // The old content is always cleared first, so a null txt leaves the box empty.
            rtb.Document.Blocks.Clear();
            if (txt != null)
            {
                {
                    FlowDocument fd = new();
                    TextRange range = new(fd.ContentStart, fd.ContentEnd);

                    // The string is encoded as UTF-8 and parsed as RTF into a new document; an
                    // empty string skips parsing and installs a blank document.
                    if (!string.IsNullOrEmpty(txt))
                        using (MemoryStream ms = new(Encoding.UTF8.GetBytes(txt)))
                            range.Load(ms, System.Windows.DataFormats.Rtf);

                    rtb.Document = fd;
                }
            }
        }

        private void ApplyToAllButton_Click(object sender, RoutedEventArgs e)
        {
            TalmeVio.Excel.Model.WorkbookSet ws = _workbookSet as TalmeVio.Excel.Model.WorkbookSet;

            // Apply to all Charts.
            foreach (ISmallMultipleChart chart in ws.GetWorkbook().GetOleObjects<ISmallMultipleChart>())
            {
                if (chart != null && _chart != chart.Chart)
                {
                    // Each other chart receives this chart's settings and is then refreshed so the
                    // change shows at once.
                    SmallMultipleChartController.CopySettings(_chart, (SmallMultipleChart)chart.Chart);
                    chart.RefreshChart(false, true, true);
                }
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                Filter = TextResources.GetString("fileDialogXmlFiles") + "|*.xml|" + TextResources.GetString("fileDialogAllFiles") + "|*.*",
            };

            // ShowDialog returns a nullable bool; both null and false count as cancel, and nothing
            // is saved.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                _chart.SaveXml(dialog.FileName);
            }
        }
        #endregion
    }
}
