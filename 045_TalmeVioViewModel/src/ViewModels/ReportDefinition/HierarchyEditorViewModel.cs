/*
 * Wraps one Dimension for an edit dialog. A SetContext overload hands the dimension, with either a
 * connection or a linked report, to the shared HierarchyView and makes it the base class's editing
 * object. Apply clears drills, runs the caller's action and starts a new edit. AcceptEdit and
 * CancelEdit each finish the edit; cancelling also rebuilds the dimension, and the report if one
 * is set, through the data engine.
 */
using System;
using System.Windows.Input;
using TalmeVio.Controller;
using Action = System.Action;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public class HierarchyEditorViewModel : SerialisableObjectViewModelBase
    {
        private Dimension _hierarchy;
        private ILinkedReport _linkedReport;
        private Action _applyAction;

        public HierarchyViewModel HierarchyView { get; } = new HierarchyViewModel();

        public override string HelpUrl => "https://help.example/hierarchy-editor-3e2cdb5e-0cf2-4cd6-9551-4741a0e4519e";

        private string _formCaption = TextResources.GetString("DimensionDesigner");

        public HierarchyEditorViewModel()
        {
            // Apply can run only after SetContext has supplied both an action and a hierarchy.
            // OnApply checks the same pair again because Execute can be called without first
            // asking CanExecute.
            Apply = new RelayCommand(
                _ =>
                {
                    OnApply();
                },
                _ => _applyAction != null && _hierarchy != null);
        }

        public ICommand Apply { get; }

        private void OnApply()
        {
            if (_applyAction == null || _hierarchy == null)
            {
                return;
            }

            // Drills are cleared before the caller's action runs. BeginEdit afterwards opens a
            // fresh edit session on the same object, so the dialog stays editable after applying.
            _hierarchy.ClearDrills();

            _applyAction();

            BeginEdit();
        }

        public void SetContext(Connection connection, Dimension hierarchy, Action applyAction)
        {
            HierarchyView.Connection = connection;

            SetContext(hierarchy, applyAction);
        }

        public void SetContext(ILinkedReport report, Dimension hierarchy, Action applyAction)
        {
            _linkedReport = report;
            // Setting HierarchyView.Report also sets its Connection from the report, so this
            // overload needs no connection argument.
            HierarchyView.Report = report.Report;

            SetContext(hierarchy, applyAction);
        }

        private void SetContext(Dimension hierarchy, Action applyAction)
        {
            _applyAction = applyAction;

            // The chained assignment points the base editing object, the private field and
            // HierarchyView at the same Dimension.
            EditingObject = _hierarchy = HierarchyView.Hierarchy = hierarchy;

            // For a hierarchy captioned "Sales", the caption becomes the DimensionDesigner text
            // followed by " - Sales".
            FormCaption = hierarchy != null
                ? $"{TextResources.GetString("DimensionDesigner")} - {hierarchy.Caption}"
                : TextResources.GetString("DimensionDesigner");
        }

        public string FormCaption
        {
            get => _formCaption;
            set
            {
                if (_formCaption != value)
                {
                    _formCaption = value;
                    OnPropertyChanged(nameof(FormCaption));
                }
            }
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // The base AcceptEdit has already run, so without a connection or hierarchy only the
            // extra drill clearing and link update are skipped.
            if (HierarchyView.Connection == null || _hierarchy == null)
            {
                return;
            }

            _hierarchy.ClearDrills();

            if (_linkedReport != null)
            {
                // Custom selection links are updated only when the editor was opened through the
                // linked-report overload.
                new ReportLinkController(Context.Workbook).UpdateCustomSelectionLinks(_linkedReport);
            }
        }

        public override void CancelEdit()
        {
            base.CancelEdit();

            if (HierarchyView.Connection == null || _hierarchy == null)
            {
                return;
            }

            // Cancelling rebuilds the dimension from the connection, and the report too when
            // HierarchyView has one.
            DataEngine.RebuildDimension(HierarchyView.Connection, _hierarchy);
            if (HierarchyView.Report != null)
            {
                DataEngine.RebuildReport(HierarchyView.Report);
            }
        }
    }
}
