/*
 * Wraps one MemberSelection for display and editing in the selection list. It reads the unique
 * name and caption from the selection's item and writes the selection type straight through to the
 * selection. Create builds one from any view model that implements IMember.
 */
using TalmeVio.Extensions;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
#nullable enable
namespace TalmeVio.ViewModel
{
  public class MemberSelectionViewModel : ViewModelBase, IMember
  {
    public MemberSelectionViewModel() {
    }

    public MemberSelectionViewModel(ApplicationContext ctx) : base(ctx) {
    }

    public MemberSelection? Selection {
      get {
        return this._selection;
      }
      set {
        if (this._selection == value)
          return;
        this._selection = value;
        // A null name signals that every property may have changed, so bindings to UniqueName,
        // Caption and SelectionType all refresh.
        this.OnPropertyChanged((string?) null);
      }
    }

    public string? UniqueName {
      get {
        return this._selection!.Item.UniqueName;
      }
    }

    public string? Caption {
      get {
        return this._selection!.Item.Caption;
      }
    }

    public bool IsDragHover {
      get {
        return this._isDragHover;
      }
      set {
        if (this._isDragHover == value)
          return;
        this._isDragHover = value;
        this.OnPropertyChanged("IsDragHover");
      }
    }

    public MemberSelectionType SelectionType {
      get {
        return this.Selection!.SelectionType;
      }
      set {
        if (this.Selection!.SelectionType == value)
          return;
        this.Selection.SelectionType = value;
        this.OnPropertyChanged("SelectionType");
      }
    }

    internal static MemberSelectionViewModel? Create(ApplicationContext ctx, Connection? conn, ViewModelBase? obj) {
      // Returns null for objects that are not IMember. Otherwise the member is initialised again
      // through the data engine from its unique name, with the default selection type.
      if (!(obj is IMember))
        return (MemberSelectionViewModel?) null;
      IMember member = (IMember) obj;
      return new MemberSelectionViewModel(ctx) {
          Selection = new MemberSelection(ctx.DataEngine.InitMember(conn, member.UniqueName), default (MemberSelectionType), 0)
        };
    }

    private MemberSelection? _selection;
    private bool _isDragHover;
  }
}
