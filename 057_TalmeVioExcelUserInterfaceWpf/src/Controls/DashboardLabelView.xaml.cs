using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;


namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for DashboardLabelView.xaml
    /// </summary>
    public partial class DashboardLabelView : UserControl, IDashboardLabel
    {
        #region Properties (2) 

        /// <summary>
        /// When false prevent context menu from being shown
        /// </summary>
        public bool ShowContextMenu { get; set; }

        /// <summary>
        /// Gets the view model.
        /// </summary>
        /// <value>The view model.</value>
        DashboardLabelViewModel ViewModel
        {
            get { return DataContext as DashboardLabelViewModel; }
        }
        #endregion Properties 
        public DashboardLabelView()
        {
            // Default to showing the context menu, this can be handled in the rich edit dialogue
            ShowContextMenu = true;

            // ShowContextMenu is set before InitializeComponent, so it already holds its default
            // while the XAML is loaded.
            InitializeComponent();
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(DashboardLabelView_DataContextChanged);
        }

        #region Methods (12) 

        // Private Methods (5) 

        void DashboardLabelView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Handlers are detached from the old view model first, so a replaced model can no
            // longer delete, edit or redraw this view.
            var old = e.OldValue as DashboardLabelViewModel;
            if (old != null)
            {
                old.DeleteRequested -= new EventHandler(VM_DeleteRequested);
                old.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(VM_PropertyChanged);
                old.Edited -= new EventHandler(Vm_Edited);
            }

            var vm = e.NewValue as DashboardLabelViewModel;
            if (vm != null)
            {
                vm.DeleteRequested += new EventHandler(VM_DeleteRequested);
                vm.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(VM_PropertyChanged);
                vm.Edited += new EventHandler(Vm_Edited);
            }
            // Runs even when the new context is null, which clears the displayed text.
            UpdateRichText();
        }

        void Vm_Edited(object sender, EventArgs e)
        {
            ResizeContent();
        }

        void UpdateRichText()
        {
            // Blocks are cleared before the null check, so a view without a model shows nothing.
            richTextbox.Document.Blocks.Clear();

            if (ViewModel != null)
            {
                var document = new FlowDocument();

                var po = new TextRange(document.ContentStart, document.ContentEnd);
                // An empty or null ResolvedRichText leaves the new document empty.
                if (!String.IsNullOrEmpty(ViewModel.ResolvedRichText))
                {
                    // The RTF string is handed to TextRange.Load as UTF-8 bytes.
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(ViewModel.ResolvedRichText)))
                    {
                        po.Load(ms, DataFormats.Rtf);
                    }
                }
                richTextbox.Document = document;
            }
        }
        void VM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to ResolvedRichText redraws the text. Other property changes are
            // ignored here.
            if (e.PropertyName == "ResolvedRichText")
            {
                UpdateRichText();
            }
        }

        void VM_DeleteRequested(object sender, EventArgs e)
        {
            // Answering No keeps the label, and Deleted is not raised.
            if (MessageBox.Show(TextResources.GetString("deleteLabelCheck"), TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                OnDeleted();
            }
        }

        /// <summary>
        /// Event handler that is called when the object is requested to be deleted.
        /// </summary>
        public event EventHandler Deleted;

        /// <summary>
        /// Raises the <see cref="E:Deleted" /> event.
        /// </summary>
        void OnDeleted()
        {
            Deleted?.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// Gets the underlying label object
        /// </summary>
        public TalmeVio.Model.DashboardLabel Label
        {
            get
            {
                return (TalmeVio.Model.DashboardLabel)(DataContext as DashboardLabelViewModel)?.Label;
            }
        }

        #region IDashboardObject Members

        /// <summary>
        /// Tells the item that the excel reference has changed (new worksheet), so re-resolvea any linked labels
        /// </summary>
        public void ExcelReferenceChanged()
        {
            (this.DataContext as DashboardLabelViewModel)?.ExcelReferenceChanged();
        }

        #endregion
        #region Context Menu

        // If show context menu is disabled then hide
        private void richTextbox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (!ShowContextMenu)
            {
                // Marking the event handled stops the menu from opening, and an already open menu
                // is closed.
                e.Handled = true;
                if (this.richTextbox.ContextMenu != null)
                    this.richTextbox.ContextMenu.IsOpen = false;
            }
        }
        #endregion Context Menu 


        void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ViewModel == null)
                return;

            // Size events that leave width and height unchanged do not trigger a rescale.
            if (e.PreviousSize.Width != e.NewSize.Width || e.PreviousSize.Height != e.NewSize.Height)
            {
                ResizeContent();
            }
        }

        private void ResizeContent()
        {
            // Fitting means the extent is at most the actual size minus 2. Text at 1.0 that fits
            // grows 1.1, 1.2, 1.3; at 1.3 it overflows, so the step loop stops and scale goes back
            // to 1.2. Text that overflows at 1.0 shrinks to 0.8, steps back to 0.9, then drops by
            // 0.01 until it fits. Scale stays within 0 and 4.
            if (ViewModel.AutoSizeText)
            {
                // Scale based on contents
                var scaleTransform = new ScaleTransform(1, 1);
                // Scaling always restarts from 1, so earlier resizes do not compound.
                this.richTextbox.LayoutTransform = scaleTransform;
                richTextbox.UpdateLayout();

                // If text is just slightly too big for the window, then shrink down, otherwise expand.
                double direction = this.GetRTBExtent() > this.GetRTBActual() - 2 ? -0.1 : 0.1;
                for (double d = direction; d == direction && (scaleTransform.ScaleX > 0 && scaleTransform.ScaleX < 4); d = this.GetRTBExtent() > this.GetRTBActual() - 2 ? -0.1 : 0.1)
                {
                    scaleTransform.ScaleX += direction;
                    scaleTransform.ScaleY += direction;
                    richTextbox.UpdateLayout();
                }

                // Scale back the last bit to fine tune
                scaleTransform.ScaleX -= direction;
                scaleTransform.ScaleY -= direction;
                richTextbox.UpdateLayout();

                // While we are still too big then scale back until a small jump in scaling manages to fit, that is the 
                // maximum scale that will fit
                while(this.GetRTBExtent() > this.GetRTBActual() - 2 && scaleTransform.ScaleX > 0)
                {
                    scaleTransform.ScaleX -= 0.01;
                    scaleTransform.ScaleY -= 0.01;
                    richTextbox.UpdateLayout();
                }
            }
            else
            {
                // With AutoSizeText off the text is shown at its natural size.
                this.richTextbox.LayoutTransform = null;
            }
        }

        private double GetRTBExtent()
        {
            // Horizontal labels are fitted by height, other orientations by width.
            return (Label.Orientation == TalmeVio.Excel.Model.LabelOrientation.Horizontal) ? this.richTextbox.ExtentHeight : this.richTextbox.ExtentWidth;
        }

        private double GetRTBActual()
        {
            return (Label.Orientation == TalmeVio.Excel.Model.LabelOrientation.Horizontal) ? this.richTextbox.ActualHeight : this.richTextbox.ActualWidth;
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // PreviewMouseUp tunnels, so the grid sees the click even when the RichTextBox handles
            // MouseUp itself.
            if (e.ChangedButton == MouseButton.Left)
            {
                // An invalid or null link does nothing.
                if (Label.LinkTo?.IsValid ?? false)
                {
                    var linkTo = (TalmeVio.Excel.Model.Range)Label.LinkTo;
                    linkTo.Worksheet.Activate();
                    linkTo.Activate();
                }
            }
        }
        #endregion Methods 
    }
}
