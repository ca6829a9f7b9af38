/*
 * Pairs one book permission with a display name and an allowed setting for binding; name and
 * permission kind are fixed, while the allowed setting notifies on change.
 */
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
    public class WebPermissionViewModel : ViewModelBase
    {
        public WebPermissionViewModel(ApplicationContext ctx, BookPermissions bookPermission, PermissionAllowed perm, string name)
            : base(ctx)
        {
            BookPermission = bookPermission;
            Name = name;
            Permission = perm;
        }

        public BookPermissions BookPermission { get; private set; }
        public string Name { get; private set; }

        private PermissionAllowed _permission;
        public PermissionAllowed Permission
        { 
            get { return _permission; }
            set
            {
                // A repeated assignment of the same value raises no event, including the
                // constructor's first assignment of a default value.
                if (value != Permission)
                {
                    _permission = value;
                    OnPropertyChanged("Permission");
                }
            }
        }
    }
}
