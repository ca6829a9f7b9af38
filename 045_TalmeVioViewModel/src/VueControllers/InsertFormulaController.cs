using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels.Options;

namespace TalmeVio.ViewModel.VueControllers
{
  /// <summary>
  /// Base of the insert-formula dialog's controller: holds the formula's view-model and hands
  /// the dialog's requests on to its connection and hierarchy controllers.
  /// </summary>
  public class InsertFormulaController : VueController
  {
    public InsertFormulaController(ApplicationContext ctx, IVueController ctrl, InsertFormulaViewModel vm) : base(ctx, ctrl) {
      ViewModel = vm;
    }

    /// <summary>
    /// The view-model of the formula being inserted or edited (member, lookup, property…).
    /// </summary>
    public InsertFormulaViewModel ViewModel { get; protected set; }

    /// <summary>
    /// The view-model as each kind of formula; null when the dialog edits another kind.
    /// </summary>
    protected InsertMemberLookupViewModel MemberLookup => ViewModel as InsertMemberLookupViewModel;
    protected InsertLookupViewModel Lookup => ViewModel as InsertLookupViewModel;
    protected InsertMemberPropertyViewModel PropertyLookup => ViewModel as InsertMemberPropertyViewModel;
    protected InsertMemberNavigateViewModel MemberNavigate => ViewModel as InsertMemberNavigateViewModel;

    /// <summary>
    /// Writes the dialog's formula into its destination cells and answers where it went; a host that keeps its
    /// own cells (the web workbook) overrides this. The base has no cells to write, so it answers null.
    /// </summary>
    protected virtual string UpdateCellFormula() {
      return null;
    }

    /// <summary>
    /// Adds the connection and hierarchy controllers, once, so their requests are served too.
    /// </summary>
    protected void CreateControllers(ConnectionVueController connection, HierarchyVueController hierarchy) {
      if (!Controllers.Contains(connection))
        Controllers.Add(connection);
      if (!Controllers.Contains(hierarchy))
        Controllers.Add(hierarchy);
    }
  }
}
