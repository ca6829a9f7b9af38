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
    /// Builds the formula of the view-model and puts it in its destination; returns the formula
    /// for the dialog. The Excel host writes the cell through its own dialog, so the base has none.
    /// </summary>
    protected virtual string UpdateCellFormula() => null;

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
