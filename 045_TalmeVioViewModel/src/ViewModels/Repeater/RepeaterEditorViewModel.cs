/*
 * Edits a repeater's report definition through ReportEditorViewModelBase, using the report of the
 * given repeater data source. Accepting the edit refreshes the custom selection links of that data
 * source. Cancelling reloads its report through Workbook.UpdateConnection. In both cases the base
 * class handles the edit first.
 */
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.Reports;

namespace TalmeVio.ViewModel.ViewModels.Repeater
{
    using System.Windows.Input;

    public class RepeaterEditorViewModel : TalmeVio.ViewModel.ReportDefinition.ReportEditorViewModelBase
    {
        public override string HelpUrl => "https://help.docs.example/create-repeaters";

        public Model.Repeater Repeater { get; private set; }

        public Model.Repeater.DataSource DataSource { get; private set; }

        public RepeaterEditorViewModel(ApplicationContext ctx, Model.Repeater repeater, Model.Repeater.DataSource ds)
            : base(ctx, ds.Report)
        {
            EditingObject = repeater;
            Repeater = repeater;
            DataSource = ds;

            EditColumnAxisFilter = new RelayCommand(_ => OnEditColumnAxisFilter());
        }

        #region Commands

        public ICommand EditColumnAxisFilter { get; set; }

        #endregion

        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // Update all custom selection links
            var ctlr = new ReportLinkController(Workbook);
            ctlr.UpdateCustomSelectionLinks(DataSource);
        }

        public override void CancelEdit()
        {
            base.CancelEdit();

            // Restore (UpdateConnection deals with filter aliases)
            Workbook.UpdateConnection(DataSource.Report, true);
        }

        /// <summary>
        /// Called after a dimension is dragged, so the view re-reads IsColumnsEmpty.
        /// </summary>
        public void DimensionDragged()
        {
            OnPropertyChanged("IsColumnsEmpty");
        }

        public bool? IsColumnsEmpty
        {
            // If Report or its inner report is null, a null count is compared with 0, which gives
            // false; despite the bool? type, the result is never null.
            get { return Report?.Report?.Axes[Axes.Columns].Dimensions.Count == 0; }
        }

        private string _columnAxisToolTip;

        public string ColumnAxisToolTip
        {
            get
            {
                string message;
                // Any message about operations on the column axis goes before the localised
                // prompt, separated by a blank line.
                Report.Report.AxisHasOperations(Axes.Columns, out message);

                if (!string.IsNullOrEmpty(message))
                {
                    message = message + "\n\n";
                }

                // The field is overwritten on every read, so a value set through the setter is
                // replaced the next time the getter runs.
                _columnAxisToolTip = message + GetString("repEditAxisPrompt");

                return _columnAxisToolTip;
            }


            set
            {
                if (_columnAxisToolTip != value)
                {
                    _columnAxisToolTip = value;
                    OnPropertyChanged("ColumnAxisToolTip");
                }
            }
        }

        void OnEditColumnAxisFilter()
        {
            // Passes this tooltip's property name, together with the column axis, to the base
            // handler.
            OnEditAxisFilter(Axes.Columns, "ColumnAxisToolTip");
        }
    }
}
