/*
 * Wraps one scheduled render range so it can be edited and reordered by drag and drop in the
 * parent WorkbookOptionsViewModel's SchedulingRenderRanges list. The constructor creates editors
 * for the source range and the output name. DroppedOn moves a dropped item so it sits just before
 * this one. AcceptEdit writes the edited values back, storing the output name as a range variable
 * or as a plain string.
 */
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class SchedulingRenderRangeViewModel : ListItemViewModelBase
    {
        private WorkbookOptionsViewModel _parentVm;

        public SchedulingRenderRange RenderRange { get; private set; }

        public SchedulingRenderRangeViewModel(ApplicationContext ctx, SchedulingRenderRange renderRange, WorkbookOptionsViewModel parentVm)
        {
            EditingObject = RenderRange = renderRange;
            _parentVm = parentVm;

            SourceRange = new RangeViewModel(ctx, RenderRange.SourceRange,false,null);
            OutputNameRange = new StringRangeViewModel(ctx, RenderRange.OutputName, true);

            // Dragging has an empty handler; only DroppedOn changes the list.
            Dragging = new RelayCommand(o =>
            {

            });

            DroppedOn = new RelayCommand(o => OnDroppedOn(o),o => CanDropOn(o));
        }

        public RangeViewModel SourceRange { get; private set; }
        public StringRangeViewModel OutputNameRange { get; private set; }

        public ICommand Dragging { get; }
        public ICommand DroppedOn { get; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// A drop is allowed only from another item of this type, never from the item onto itself.
        /// </summary>
        private bool CanDropOn(object o)
        {
            return o != this && o is SchedulingRenderRangeViewModel;
        }

        private void OnDroppedOn(object o)
        {
            if (!CanDropOn(o))
            {
                return;
            }

            SchedulingRenderRangeViewModel source = o as SchedulingRenderRangeViewModel;
            if (source != null)
            {
                // The dragged item is removed first and IndexOf(this) is read afterwards, so the
                // index allows for the shift. For example, with A, B, C and A dropped on C:
                // removing A gives B, C; C is at 1, so the result is B, A, C.
                source._parentVm.SchedulingRenderRanges.Remove(source);
                _parentVm.SchedulingRenderRanges.Insert(_parentVm.SchedulingRenderRanges.IndexOf(this), source);
            }
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();
            RenderRange.SourceRange = SourceRange.Range;
            // When a range was picked the output name follows that range; otherwise the typed text
            // is stored as a fixed string.
            if (OutputNameRange.Range != null)
            {
                RenderRange.OutputName = new StringRangeVariable(OutputNameRange.Range);
            }
            else
            {
                RenderRange.OutputName = new StringVariable(OutputNameRange.StringValue);
            }
        }
    }
}
