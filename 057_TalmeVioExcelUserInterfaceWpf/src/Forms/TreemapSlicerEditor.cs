/*
 * Provides the treemap editor and the workbook slicer layout editor without windows of their own.
 * Each ShowDialog raises the UI hook with its own name and the Treemap or Workbook set beforehand.
 * The other window members, including ViewModel, throw NotSupportedException.
 */
using System;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    class TreemapSlicerEditor : ITreemapEditor
    {
        public event EventHandler Closed;

        public Treemap Treemap { get; set; }

        public SerialisableObjectViewModelBase ViewModel
        {
            get { throw new NotSupportedException(); }
        }

        public void Close()
        {
            throw new NotSupportedException();
        }

        public void Hide()
        {
            throw new NotSupportedException();
        }

        public void Show()
        {
            throw new NotSupportedException();
        }

        public bool? ShowDialog()
        {
            // The hook result is read with as bool?, so any non-boolean result, including null,
            // gives null rather than false.
            return DependencyInjection.OnUiHookEvent(this, "TreemapEditor", Treemap) as bool?;
        }
    }
    
    class EditWorkbookSlicersLayout : IEditWorkbookSlicersLayout
    {
        public event EventHandler Closed;

        public Workbook Workbook { get; set; }

        public SerialisableObjectViewModelBase ViewModel
        {
            get { throw new NotSupportedException(); }
        }

        public void Close()
        {
            throw new NotSupportedException();
        }

        public void Hide()
        {
            throw new NotSupportedException();
        }

        public void Show()
        {
            throw new NotSupportedException();
        }

        public bool? ShowDialog()
        {
            // The Workbook property is passed as it is, so an unset property sends null to the
            // hook; non-boolean results again become null.
            return DependencyInjection.OnUiHookEvent(this, "EditWorkbookSlicersLayout", Workbook) as bool?;
        }
    }
}
