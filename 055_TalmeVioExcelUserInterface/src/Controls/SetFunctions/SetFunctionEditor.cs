/*
 * Opens a modal editing dialog for a set function, choosing the form by the function's runtime
 * type. Callers set SetFunction, Report, Dimension and, for some forms, ReportContext before
 * calling ShowDialog. Report's connection and the stored workbook set are handed to every form
 * except the aggregate one. The dialog's OK result is turned into true. Show, Hide and Close have
 * empty bodies, so ShowDialog is the only way this class displays anything.
 */
using System;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.SetFunctions
{
    /// <summary>
    /// Wrapper for the set function editor
    /// </summary>
    public class SetFunctionEditor : ISetFunctionEditor, IForm
    {
        ApplicationContext _ctx;
        /// <summary>
        /// Workbook set passed into each chosen form except the aggregate form.
        /// </summary>
        WorkbookSet _wbs;

        /// <summary>
        /// Constructur
        /// </summary>
        public SetFunctionEditor(ApplicationContext ctx, WorkbookSet wbs)
        {
            _ctx = ctx;
            _wbs = wbs;
        }

        /// <summary>
        /// The set function being edited
        /// </summary>
        public SetFunction SetFunction { get; set; }

        /// <summary>
        /// The report to which the set function belongs
        /// </summary>
        public Report Report { get; set; }

        /// <summary>
        /// The dimension to which the set function belongs
        /// </summary>
        public Dimension Dimension { get; set; }

        /// <summary>
        /// The report context
        /// </summary>
        public ReportContext ReportContext { get; set; }

        /// <summary>
        /// Closing event handler
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Do nothing
        /// </summary>
        public void Close() { }

        /// <summary>
        /// Do Nothing
        /// </summary>
        public void Hide() { }

        /// <summary>
        /// Do Nothing
        /// </summary>
        public void Show() { }

        /// <summary>
        /// Open the dialog
        /// </summary>
        public bool? ShowDialog()
        {
            // Each matching branch below assigns this form; Distinct returns before it is used.
            BaseForm f = null;

            // Type tests run in order and the first match wins, so a type matching several tests
            // gets the earliest form.
            if (SetFunction is Filter)
            {
                // Report.Connection is read here, so Report must be set before ShowDialog.
                f = new SetFunctionFilterForm((Filter)SetFunction, _wbs, Report.Connection, Report, Dimension, ReportContext);
            }
            else if (SetFunction is Ranking)
            {
                f = new SetFunctionRankForm((Ranking)SetFunction, _wbs, Report.Connection, Report, Dimension, ReportContext);
            }
            else if (SetFunction is Sorting)
            {
                f = new SetFunctionSortForm((Sorting)SetFunction, _wbs, Report.Connection, Report, Dimension, ReportContext);
            }
            else if (SetFunction is Search)
            {
                // The Search, NonEmpty, Exists and Subset forms are built without the report
                // context.
                f = new SetFunctionSearchForm((Search)SetFunction, _wbs, Report.Connection, Report, Dimension);
            }
            else if (SetFunction is SubsetGrouping)
            {
                f = new SetFunctionSubsetGroupingForm((SubsetGrouping)SetFunction, _wbs, Report.Connection, Report, Dimension, ReportContext);
            }
            else if (SetFunction is NonEmpty)
            {
                f = new SetFunctionNonEmptyForm((NonEmpty)SetFunction, _wbs, Report.Connection, Report, Dimension);
            }
            else if (SetFunction is Exists)
            {
                // Exists functions are edited with the same form type as NonEmpty.
                f = new SetFunctionNonEmptyForm((Exists)SetFunction, _wbs, Report.Connection, Report, Dimension);
            }
            else if (SetFunction is Subset)
            {
                f = new SetFunctionSubsetForm((Subset)SetFunction, _wbs, Report.Connection, Report, Dimension);
            }
            else if (SetFunction is AggregateSetMember)
            {
                // This form receives only the set function.
                f = new SetFunctionAggregateForm((AggregateSetMember)SetFunction);
            }
            else if (SetFunction is Data.ReportDefinition.Distinct)
            {
                // Distinct reports success without opening any form.
                return true;
            }

            // The active form owns the dialog; only DialogResult.OK yields true, and any other
            // result, such as Cancel, yields false.
            return f.SafeShowDialog(System.Windows.Forms.Form.ActiveForm) == System.Windows.Forms.DialogResult.OK;
        }
    }
}
