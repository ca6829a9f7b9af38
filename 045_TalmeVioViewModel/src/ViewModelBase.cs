/*
 * Common base for the view models. It gives access to the application context and its data engine,
 * workbook, settings and logger. It wires the OK and Cancel commands to AcceptEdit and CancelEdit,
 * and lets a view supply a CloseAction that AcceptEdit calls with true. It also defines the
 * drag-and-drop format used between view models, an array of ViewModelBase keyed by its own type,
 * along with helpers for localised strings and the synchronisation context.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.Resources;
using IDataObject = System.Windows.IDataObject;

#nullable enable
namespace TalmeVio.ViewModel
{
  public class ViewModelBase : NotifyPropertyChangedBase
  {
    protected ApplicationContext _ctx;
    private SynchronizationContext? _sc;
    private bool _isDraggingOver;

    /// <summary>
    /// Without a context argument, the ApplicationContext is taken from the current service
    /// provider.
    /// </summary>
    public ViewModelBase()
      : this(ServiceProvider.Current.GetInstance<ApplicationContext>()) {
    }

    public ViewModelBase(ApplicationContext ctx) {
      _ctx = ctx;
      Cancel = new RelayCommand(_ => CancelEdit());
      OK = new RelayCommand(_ => AcceptEdit());
    }

    internal ApplicationContext Context {
      get { return _ctx; }
      set { _ctx = value; }
    }

    internal ILaunchDarklyFeatureService FeatureService {
      get { return _ctx.FeatureService; }
    }

    public void CheckAndUpdateContext(ApplicationContext ctx) {
      // Keeps the current context while its workbook is still valid and is the same as the new
      // context's workbook; otherwise the new context is adopted.
      if (Context.Workbook != null && Context.Workbook.IsValid && Context.Workbook == ctx.Workbook)
        return;
      Context = ctx;
    }

    public DataEngine DataEngine {
      get { return _ctx.DataEngine; }
    }

    public Workbook? Workbook {
      get { return _ctx.Workbook; }
    }

    protected IUserSettings Settings {
      get { return _ctx.Settings; }
    }

    protected ITalmeVioLogger Logger {
      get { return _ctx.Logger; }
    }

    protected bool GetDataPresent(IDataObject dataObject) {
      return dataObject.GetDataPresent(ViewModelBase.DragDropType);
    }

    protected ViewModelBase[]? GetData(IDataObject dataObject) {
      return (ViewModelBase[]?) dataObject.GetData(ViewModelBase.DragDropType);
    }

    /// <summary>
    /// Packs the items as one array, so GetData on the receiving side gets them back in the same
    /// order.
    /// </summary>
    protected System.Windows.DataObject GetDataObject(params ViewModelBase[] items) {
      return new System.Windows.DataObject(ViewModelBase.DragDropType, (object) items);
    }

    public Action<bool>? ActivateAction { get; set; }

    public Action<bool?>? CloseAction { get; set; }

    /// <summary>
    /// Does nothing when no view has set CloseAction.
    /// </summary>
    public void CloseView(bool? result = null) {
      Action<bool?>? closeAction = this.CloseAction;
      if (closeAction == null)
        return;
      closeAction(result);
    }

    public ICommand Cancel { get; internal set; }

    public ICommand OK { get; internal set; }

    public bool IsOkVisible {
      get {
        return _isOkVisible;
      }
      set {
        if (_isOkVisible == value)
          return;
        _isOkVisible = value;
        this.OnPropertyChanged("IsOkVisible");
      }
    }

    public bool IsCancelVisible {
      get {
        return _isCancelVisible;
      }
      set {
        if (_isCancelVisible == value)
          return;
        _isCancelVisible = value;
        this.OnPropertyChanged("IsCancelVisible");
      }
    }

    public virtual void BeginEdit() {
    }

    public virtual void CancelEdit() {
    }

    public virtual void AcceptEdit() {
      this.CloseView(new bool?(true));
    }

    protected string GetString(string key) {
      return ViewModelBase.GetString(key, this.Settings.LanguageID);
    }

    /// <summary>
    /// Static, so callers without an instance can pass the language ID themselves.
    /// </summary>
    protected internal static string GetString(string key, int langID) {
      return TextResources.GetString(key, langID);
    }

    public static SynchronizationContext? DefaultSynchronizationContext { get; set; }

    public SynchronizationContext? SynchronizationContext {
      get {
        // An explicitly set context wins, then the shared default, then the context of the calling
        // thread.
        return _sc ?? ViewModelBase.DefaultSynchronizationContext ?? SynchronizationContext.Current;
      }
      set {
        _sc = value;
      }
    }

    public bool IsDraggingOver {
      get {
        return _isDraggingOver;
      }
      set {
        if (IsDraggingOver == value)
          return;
        _isDraggingOver = value;
        this.OnPropertyChanged("IsDraggingOver");
      }
    }

    internal static void InvalidateRequerySuggested() {
      // Skipped when ApplicationContext.IsWeb is set. Otherwise an exception is swallowed if
      // FindException locates a SecurityException in it, and rethrown if not.
      if (ApplicationContext.IsWeb) {
        return;
      }
      try {
        CommandManager.InvalidateRequerySuggested();
      } catch (Exception ex) {
        SecurityException? securityException = ex.FindException<SecurityException>();
        if (securityException == null) {
          throw;
        }
      }
    }

    public bool IsDebug {
      get {
        return false;
      }
    }

    public virtual string? HelpUrl {
      get {
        return null;
      }
    }

    /// <summary>
    /// The format key for drag data. GetDataPresent, GetData and GetDataObject all use it, so only
    /// ViewModelBase arrays pass between view models this way.
    /// </summary>
    private static Type DragDropType = typeof (ViewModelBase[]);
    private bool _isOkVisible = true;
    private bool _isCancelVisible = true;
  }
}
