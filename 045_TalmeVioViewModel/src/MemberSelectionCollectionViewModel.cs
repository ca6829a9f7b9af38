/*
 * Holds the ordered list of member selections and serves as both a drag-and-drop target and a drag
 * source for it. Objects that are dropped, or passed to Add, become new MemberSelectionViewModel
 * instances through MemberSelectionViewModel.Create. This uses Connection, which must be set
 * first, because nothing is added while it is null. Drags out of the list carry only
 * MemberSelectionViewModel items, so dragging within the list reorders it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TalmeVio.Data;
#nullable enable
namespace TalmeVio.ViewModel
{
  public class MemberSelectionCollectionViewModel : ViewModelBase
  {
    public MemberSelectionCollectionViewModel() {
    }

    public MemberSelectionCollectionViewModel(ApplicationContext ctx) : base(ctx) {
      this.Selections = new ObservableCollection<MemberSelectionViewModel>();
    }

    public ObservableCollection<MemberSelectionViewModel> Selections {
      get {
        return this._selections;
      }
      set {
        if (this._selections == value)
          return;
        this._selections = value;
        this.OnPropertyChanged("Selections");
      }
    }

    public Connection? Connection { get; set; }

    /// <summary>
    /// Move is offered only when the data carries a ViewModelBase array in the shared drag format.
    /// </summary>
    public DragDropEffects GetDropEffects(IDataObject dataObject) {
      return !this.GetDataPresent(dataObject) ? DragDropEffects.None : DragDropEffects.Move;
    }

    public void DropData(IDataObject dataObject, object? dataContext, object? subContext) {
      ViewModelBase[]? data = this.GetData(dataObject);
      if (data == null)
        return;
      this.Drop(data, dataContext, subContext);
    }

    public DragDropEffects GetDragEffects(object? dataContext, object? subContext) {
      return subContext is MemberSelectionViewModel ? DragDropEffects.All : DragDropEffects.None;
    }

    public object GetData(object? dataContext, object? subContext) {
      return (object) this.GetDataObject((ViewModelBase) subContext!);
    }

    public void Add(ViewModelBase obj) {
      if (this.Connection == null)
        return;
      MemberSelectionViewModel? viewModel = MemberSelectionViewModel.Create(this.Context, this.Connection, obj);
      if (viewModel == null)
        return;
      this.Selections.Add(viewModel);
    }

    /// <summary>
    /// Inputs that Create rejects because they are not IMember are filtered out, and if none remain
    /// the collection is left untouched. Dropping onto a selection inserts before it, and dropping
    /// anywhere else appends.
    /// </summary>
    private void Drop(ViewModelBase[] dropped, object? on, object? onSub) {
      if (this.Connection == null)
        return;
      List<MemberSelectionViewModel> list = ((IEnumerable<ViewModelBase>) dropped).Select(d => new {
          d = d,
          vm = MemberSelectionViewModel.Create(this.Context, this.Connection, d)
        }).Where(item => item.vm != null).Select(item => item.vm!).ToList<MemberSelectionViewModel>();
      if (!list.Any<MemberSelectionViewModel>())
        return;
      MemberSelectionViewModel? to = onSub as MemberSelectionViewModel;
      int index = to == null ? -1 : this.Selections.IndexOf(to);
      if (index == -1)
        this.Selections.AddRange<MemberSelectionViewModel>((IEnumerable<MemberSelectionViewModel>) list);
      else
        this.Selections.InsertRange<MemberSelectionViewModel>(index, (IEnumerable<MemberSelectionViewModel>) list);
      // A single dropped selection is a reorder: a fresh copy was inserted above, so the original
      // is removed. For example, with [A, B, C], dragging C onto A gives [C', A, B, C] and then
      // [C', A, B].
      if (((IEnumerable<ViewModelBase>) dropped).Count<ViewModelBase>() == 1 && dropped[0] is MemberSelectionViewModel)
        this.Selections.Remove((MemberSelectionViewModel) dropped[0]);
      // Clears the hover highlight left on the items after the drop.
      foreach (MemberSelectionViewModel selection in this.Selections)
        selection.IsDragHover = false;
    }

    private ObservableCollection<MemberSelectionViewModel> _selections = null!;
  }
}
