/*
 * One member node in a lazily loaded tree. A new node holds a single shared placeholder child so
 * the view shows it as expandable. Expanding a node whose only child is still the placeholder
 * fetches its real children from the data engine on a background task and swaps in the new
 * collection. The caption comes either from the dictionary the node was built from or from a
 * GetMemberProps lookup whenever Connection or UniqueName changes.
 */
using TalmeVio.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Model;
#nullable enable
namespace TalmeVio.ViewModel
{
  public class MemberViewModel : ViewModelBase, IMember, ITreeViewItem
  {
    public MemberViewModel() {
    }

    public MemberViewModel(ApplicationContext ctx, MemberViewModel? parent) : base(ctx) {
      this.Parent = parent;
      this.Children = new ObservableCollection<MemberViewModel>();
      // HasDummyChild checks for this placeholder, which is replaced rather than removed when the
      // children load.
      this.Children.Add(MemberViewModel.DummyChild);
    }

    /// <summary>
    /// Each setter runs Init. Setting Connection first finds no unique name yet and leaves Caption
    /// null; setting UniqueName then looks the caption up, provided neither value is null.
    /// </summary>
    public MemberViewModel(ApplicationContext ctx, MemberViewModel? parent, Connection? conn, string? un) : this(ctx, parent) {
      this.Connection = conn;
      this.UniqueName = un;
    }

    public MemberViewModel(ApplicationContext ctx, MemberViewModel? parent, Connection? conn, Dictionary<string, string> member) : this(ctx, parent) {
      // Writes the backing fields directly, so the setters' Init and its extra GetMemberProps
      // query do not run; the caption is read from the MEMBER_CAPTION entry instead. A missing
      // MEMBER_UNIQUE_NAME key throws KeyNotFoundException.
      this._conn = conn;
      this._un = member["MEMBER_UNIQUE_NAME"];
      this.Init(member);
    }

    public MemberViewModel? Parent { get; private set; }

    public ObservableCollection<MemberViewModel>? Children {
      get {
        return this._children;
      }
      set {
        if (this._children == value)
          return;
        this._children = value;
        this.OnPropertyChanged("Children");
      }
    }

    private bool HasDummyChild {
      get {
        return this.Children!.Count == 1 && this.Children[0] == MemberViewModel.DummyChild;
      }
    }

    public bool IsSelected {
      get {
        return this._isSel;
      }
      set {
        if (this._isSel == value)
          return;
        this._isSel = value;
        this.OnPropertyChanged("IsSelected");
      }
    }

    public bool? IsChecked {
      get {
        return this._isChk;
      }
      set {
        bool? isChk = this._isChk;
        bool? nullable = value;
        // The two values count as equal only when both are null or both hold the same bool, so the
        // three states true, false and null are told apart.
        if (isChk.GetValueOrDefault() == nullable.GetValueOrDefault() && isChk.HasValue == nullable.HasValue)
          return;
        this._isChk = value;
        this.OnPropertyChanged("IsChecked");
      }
    }

    public bool IsExpanded {
      get {
        return this._isExp;
      }
      set {
        if (this._isExp == value)
          return;
        this._isExp = value;
        this.OnPropertyChanged("IsExpanded");
        // Children load only while the placeholder is still the sole child, so collapsing and
        // expanding again after a load does not fetch again. The task is not awaited, so the
        // setter returns at once.
        if (!this.HasDummyChild)
          return;
        this.LoadChildren();
      }
    }

    public bool Loading {
      get {
        return this._loading;
      }
      set {
        if (this._loading == value)
          return;
        this._loading = value;
        this.OnPropertyChanged("Loading");
      }
    }

    private void Init() {
      if (this.UniqueName == null || this.Connection == null) {
        this.Caption = (string?) null;
      } else {
        Dictionary<string, string> memberProps = this.DataEngine.GetMemberProps(this.Connection, this.UniqueName);
        this.Init(memberProps);
      }
    }

    private void Init(Dictionary<string, string> member) {
      this.Caption = member["MEMBER_CAPTION"];
    }

    private async Task LoadChildren() {
      try {
        this.Loading = true;
        // The query and the building of child nodes run off the calling thread. The new collection
        // replaces Children as a whole, which raises a single Children change. Loading is reset in
        // finally even when the query throws.
        this.Children = await Task.Factory.StartNew<ObservableCollection<MemberViewModel>>((() => {
          var memberChildren = this.DataEngine.GetMemberChildren(this.Connection, this.UniqueName);
          return new ObservableCollection<MemberViewModel>(memberChildren.Select<Dictionary<string, string>, MemberViewModel>(this.CreateMember));
        }));
      } finally {
        this.Loading = false;
      }
    }

    private MemberViewModel CreateMember(Dictionary<string, string> child) {
      return MemberViewModel.CreateMember(this.Context, this, this.Connection, child);
    }

    internal static MemberViewModel CreateMember(ApplicationContext ctx, MemberViewModel? parent, Connection? conn, Dictionary<string, string> child) {
      return new MemberViewModel(ctx, parent, conn, child);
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

    public string? UniqueName {
      get {
        return this._un;
      }
      set {
        if (this._un == value)
          return;
        this._un = value;
        this.OnPropertyChanged("UniqueName");
        this.Init();
      }
    }

    public string? Caption {
      get {
        return this._cap;
      }
      private set {
        if (this._cap == value)
          return;
        this._cap = value;
        this.OnPropertyChanged("Caption");
      }
    }

    ITreeViewItem? ITreeViewItem.Parent {
      get {
        return this.Parent;
      }
    }

    IEnumerable<ITreeViewItem>? ITreeViewItem.Children {
      get {
        // Tree walkers see no children while the node is unloaded, rather than seeing the
        // placeholder.
        return this.Children!.Count == 0 || this.HasDummyChild ? (IEnumerable<ITreeViewItem>) Enumerable.Empty<ITreeViewItem>() : (IEnumerable<ITreeViewItem>) this.Children;
      }
    }

    /// <summary>
    /// One placeholder instance is shared by every node and is compared by reference.
    /// </summary>
    private static MemberViewModel DummyChild = new MemberViewModel();
    private ObservableCollection<MemberViewModel>? _children;
    private bool _isSel;
    private bool? _isChk;
    private bool _isExp;
    private bool _loading;
    private Connection? _conn;
    private string? _un;
    private string? _cap;
  }
}
