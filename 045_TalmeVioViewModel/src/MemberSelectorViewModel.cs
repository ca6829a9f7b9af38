/*
 * Pairs a member tree, which is the drag source, with a selected-members list, which is the drop
 * target, both built from the same context. Connection is passed to both parts, while Hierarchy
 * goes to the tree only, so both parts work against the same connection.
 */
using TalmeVio.Data;
#nullable enable
namespace TalmeVio.ViewModel
{
  public class MemberSelectorViewModel : ViewModelBase
  {
    public MemberSelectorViewModel() {
    }

    public MemberSelectorViewModel(ApplicationContext ctx) : base(ctx) {
      this.TreeView = new MemberTreeViewViewModel(ctx);
      this.SelectedMembers = new MemberSelectionCollectionViewModel(ctx);
    }

    public MemberTreeViewViewModel TreeView {
      get {
        return this._treevm;
      }
      set {
        if (this._treevm == value)
          return;
        this._treevm = value;
        this.OnPropertyChanged("TreeView");
      }
    }

    public MemberSelectionCollectionViewModel SelectedMembers {
      get {
        return this._selectedMembers;
      }
      set {
        if (this._selectedMembers == value)
          return;
        this._selectedMembers = value;
        this.OnPropertyChanged("SelectedMembers");
      }
    }

    public Connection? Connection {
      get {
        return this.TreeView.Connection;
      }
      set {
        if (this.TreeView.Connection == value)
          return;
        // The selection list needs the connection too, because its Add and Drop do nothing while
        // it is null. The tree's setter also reloads the tree's items.
        this.SelectedMembers.Connection = this.TreeView.Connection = value;
        this.OnPropertyChanged("Connection");
      }
    }

    public string? Hierarchy {
      get {
        return this.TreeView.Hierarchy;
      }
      set {
        if (this.TreeView.Hierarchy == value)
          return;
        this.TreeView.Hierarchy = value;
        this.OnPropertyChanged("Hierarchy");
      }
    }

    private MemberTreeViewViewModel _treevm = null!;
    private MemberSelectionCollectionViewModel _selectedMembers = null!;
  }
}
