/*
 * Fills a member picker from a supplied list of nodes, passing null to the base constructor. It
 * then restores the current selection: a StringVariable selects the member whose UniqueName equals
 * its value, and a StringRangeVariable sets its range instead.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.ViewModel.ViewModels
{
    public class FakeMemberPickerViewModel : MemberPickerViewModel
    {
        public FakeMemberPickerViewModel(ApplicationContext ctx, IEnumerable<OlapNodeViewModel> memberList, IVariable<string> curselection)
            : base(ctx, null)
        {
            Items.Clear();
            Items.AddRange(memberList);

            if (curselection is StringVariable)
                MemberSelected(memberList.FirstOrDefault(mem => mem.UniqueName == curselection.Value));

            if (curselection is TalmeVio.Model.StringRangeVariable)
                SetRange(((TalmeVio.Model.StringRangeVariable)curselection).Range); 
        }

        /// <summary>
        /// The getter reads the _isEnabled field directly, while the setter goes through the base
        /// setter.
        /// </summary>
        public override bool IsEnabled
        {
            get => _isEnabled; 
            set
            {
                base.IsEnabled = value;
            }
        }
    }
}
