using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Excel.Addin;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes
{
    /// <summary>
    /// The workbook slicers task pane (the add-in's DimensionSlicerPane): the workbook's slicers in a WorkbookSlicersView,
    /// each drawn as a DimensionSlicerView, so that the add-in finds them among the pane's children by Guid. The view
    /// is rebuilt when another workbook is refreshed into the pane.
    /// </summary>
    public class WorkbookSlicersPane : UserControl, IWorkbookSlicers
    {
        readonly ApplicationContext _ctx;
        WorkbookSlicersViewModel _vm;
        bool _isHorizontal;

        public WorkbookSlicersPane(ApplicationContext ctx)
        {
            _ctx = ctx;
            // Each slicer of the view's list is shown as a slicer control, created (and set up by the add-in) through
            // its parameterless constructor.
            Resources.Add(new DataTemplateKey(typeof(WorkbookSlicerViewModel)),
                new DataTemplate(typeof(WorkbookSlicerViewModel)) { VisualTree = new FrameworkElementFactory(typeof(DimensionSlicerView)) });
        }

        public bool IsHorizontal
        {
            set
            {
                _isHorizontal = value;
                if (_vm != null)
                    _vm.IsHorizontal = value;
            }
        }

        /// <summary>
        /// A null book (a dock change) or the pane's own book refreshes the slicers in place; another book replaces them.
        /// </summary>
        public void Refresh(Workbook book)
        {
            if (_vm == null || (book != null && book != _ctx.Workbook))
            {
                if (book != null)
                    _ctx.UpdateBook(book);
                if (_ctx.Workbook == null)
                    return;
                _vm = new WorkbookSlicersViewModel(_ctx) { IsHorizontal = _isHorizontal };
                Content = new WorkbookSlicersView(_vm);
            }
            else
            {
                _vm.Refresh();
            }

            foreach (var slicer in _vm.Slicers)
                slicer.IsWorkbookSlicer = true;
        }

        /// <summary>
        /// Lays the pane out first, so that slicers added by the last refresh have their controls.
        /// </summary>
        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
        {
            UpdateLayout();
            return this.FindChildren(typeof(T)).OfType<T>().FirstOrDefault(c => match(c));
        }

        public void Clear()
        {
            _vm = null;
            Content = null;
        }

        public void Dispose()
        {
        }
    }
}
