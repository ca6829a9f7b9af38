/*
 * Edits a workbook's collection of aspects. Aspects pairs each model aspect with a
 * WorkbookAspectViewModel: the factory builds one from a model, and vm.Aspect maps back to the
 * model. The current selection decides whether Delete can run and which aspect the default flag
 * refers to. The user-aspects flag is read from the workbook on construction and written back only
 * in AcceptEdit.
 */
using System;
using System.Windows.Input;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ViewModels
{
    public class WorkbookAspectsViewModel : SerialisableObjectViewModelBase
    {
        private bool _allowUserAspects;
        private WorkbookAspectViewModel _selectedAspect;

        public override string HelpUrl => "https://help.example/workbook-aspects-4bf7d477-b6e8-4b55-a52a-04d59e20e898";

        public WorkbookAspectsViewModel ( ApplicationContext ctx, WorkbookAspectCollection aspects )
        {
            EditingObject = aspects;

            this.Aspects = new SyncedObservableCollection<WorkbookAspect, WorkbookAspectViewModel>( aspects, m => new WorkbookAspectViewModel( ctx, m ), vm => vm.Aspect );

            Add = new RelayCommand( _ => OnAdd() );
            Delete = new RelayCommand( _ => OnDelete(), _ => HasSelectedAspect );

            // Held in a local field until AcceptEdit, so toggling it alone does not write to the
            // workbook.
            AllowUserAspects = Workbook.AllowUserAspects;
        }

        private WorkbookAspectCollection AspectsModel => EditingObject as WorkbookAspectCollection;

        public override void AcceptEdit()
        {
            base.AcceptEdit();
            Workbook.AllowUserAspects = AllowUserAspects;
        }

        public bool IsDefaultAspect
        {
            get { return AspectsModel.DefaultAspect == SelectedAspect?.Aspect?.Guid; }
            set
            {
                if ( IsDefaultAspect != value ) {
                    if ( value ) {
                        // Guid.Empty is also what clearing the default stores, so setting true
                        // with nothing selected leaves no default instead of failing.
                        AspectsModel.DefaultAspect = SelectedAspect?.Aspect?.Guid ?? Guid.Empty;
                    }
                    else {
                        AspectsModel.DefaultAspect = Guid.Empty;
                    }

                    OnPropertyChanged("IsDefaultAspect");
                }
            }
        }

        public bool AllowUserAspects
        {
            get { return _allowUserAspects; }
            set
            {
                if ( AllowUserAspects != value ) {
                    _allowUserAspects = value;
                    OnPropertyChanged("AllowUserAspects");
                }
            }
        }

        public bool HasSelectedAspect => SelectedAspect != null;

        private void OnAdd()
        {
            // The view model returned for the new aspect becomes the selection, which also
            // re-announces HasSelectedAspect and IsDefaultAspect.
            SelectedAspect = Aspects.Add( new WorkbookAspect() );
        }

        private void OnDelete()
        {
            // Only reachable while an aspect is selected, because Delete's can-execute check is
            // HasSelectedAspect.
            Aspects.Remove( SelectedAspect );
        }

        public WorkbookAspectViewModel SelectedAspect
        {
            get { return _selectedAspect; }
            set
            {
                if ( _selectedAspect != value ) {
                    _selectedAspect = value;
                    // Both HasSelectedAspect and IsDefaultAspect are computed from the selection,
                    // so they must be re-announced whenever it changes.
                    OnPropertyChanged("SelectedAspect");
                    OnPropertyChanged("HasSelectedAspect");
                    OnPropertyChanged("IsDefaultAspect");
                }
            }
        }

        public SyncedObservableCollection<WorkbookAspect, WorkbookAspectViewModel> Aspects { get; private set; }

        public ICommand Add { get; set; }

        public ICommand Delete { get; set; }
    }
}
