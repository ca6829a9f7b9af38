/*
 * Supplies the top-level members of a hierarchy to a tree view and lets them be dragged out.
 * Setting Connection, Hierarchy or IsLevelMode reloads Items on a background task. Results from a
 * reload that a later one has superseded are discarded, so the last setting wins.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TalmeVio.Data;
#nullable enable
namespace TalmeVio.ViewModel
{
  public class MemberTreeViewViewModel : ViewModelBase
  {
    public MemberTreeViewViewModel() {
    }

    public MemberTreeViewViewModel(ApplicationContext ctx) : base(ctx) {
    }

    public ObservableCollection<ViewModelBase>? Items {
      get {
        return this._items;
      }
      set {
        if (this._items == value)
          return;
        this._items = value;
        this.OnPropertyChanged("Items");
      }
    }

    public bool IsLevelMode {
      get {
        return this._lvlMode;
      }
      set {
        if (this._lvlMode == value)
          return;
        this._lvlMode = value;
        this.OnPropertyChanged("IsLevelMode");
        this.Init();
      }
    }

    public Connection? Connection {
      get {
        return this._conn;
      }
      set {
        if (this._conn == value)
          return;
        this._conn = value;
        this.OnPropertyChanged("Connection");
        this.Init();
      }
    }

    public string? Hierarchy {
      get {
        return this._hier;
      }
      set {
        if (this._hier == value)
          return;
        this._hier = value;
        this.OnPropertyChanged("Hierarchy");
        this.Init();
      }
    }

    private async void Init() {
      // Each call takes a new version number, and only the newest call may publish its result. For
      // example, setting Hierarchy twice starts calls 1 and 2; if call 1 finishes last, 1 != 2 and
      // its result is dropped.
      int version = ++this._initVersion;
      Connection? conn = this.Connection;
      string? hier = this.Hierarchy;
      if (conn != null && hier != null) {
        List<Dictionary<string, string>> memberList;
        try {
          memberList = await System.Threading.Tasks.Task.Factory.StartNew<List<Dictionary<string, string>>>((() => this.DataEngine.GetLevelMembers(conn, hier, 0)));
        } catch (System.Exception) {
          return;
        }
        if (version != this._initVersion)
          return;
        // Top-level members have no parent, and their children load when they are expanded.
        this.Items = new ObservableCollection<ViewModelBase>(memberList.Select((m => MemberViewModel.CreateMember(this.Context, null, conn, m))));
      }
    }

    /// <summary>
    /// Only tree members can be dragged, and the payload is the one dragged member in the shared
    /// drag format.
    /// </summary>
    public DragDropEffects GetDragEffects(object? dataContext, object? subContext) {
      return subContext is MemberViewModel ? DragDropEffects.All : DragDropEffects.None;
    }

    public object GetData(object? dataContext, object? subContext) {
      return (object) this.GetDataObject((ViewModelBase) subContext!);
    }

    private ObservableCollection<ViewModelBase>? _items;
    private bool _lvlMode;
    private Connection? _conn;
    private string? _hier;
    private int _initVersion;
  }
}
