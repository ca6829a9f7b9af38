/*
 * Wraps one workbook aspect for editing. The constructor registers the aspect as the edited object
 * and binds a command that saves the live workbook's current parameters into it, then re-announces
 * the parameter text. Name edits go straight to the aspect.
 */
using System;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels
{
    public class WorkbookAspectViewModel : SerialisableObjectViewModelBase
    {
        public WorkbookAspectViewModel ( ApplicationContext ctx, WorkbookAspect aspect )
        {
            EditingObject = aspect;
            Aspect = aspect;
            CopyFromLive = new RelayCommand(_ => OnCopyFromLive());
        }

        private void OnCopyFromLive()
        {
            Aspect.SaveParameters(Workbook);
            OnPropertyChanged("ParameterList");
        }

        /// <summary>
        /// Renders one line per parameter as name=(v1; v2). For example, a parameter Region with
        /// values North and null gives Region=(North; ), because a null value becomes empty text in
        /// the join.
        /// </summary>
        public string ParameterList => String.Join("\n", Aspect.Parameters.Select(p => p.Name + "=(" + string.Join("; ", p.Values.Select(v => v?.ToString())) + ")"));

        public String Name
        {
            get { return Aspect.Name; }
            set
            {
                if ( Name != value ) {
                    Aspect.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public WorkbookAspect Aspect { get; private set; }

        public ICommand CopyFromLive { get; set; }
    }
}
