/*
 * Wraps one grid permission with a display name and an allowed setting for binding; only the
 * allowed setting can change after construction, and a change raises a notification.
 */
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
    public class GridPermissionViewModel : ViewModelBase
    {
        public GridPermissionViewModel(ApplicationContext ctx, GridPermissions gridPermission, PermissionAllowed perm, string name)
            : base(ctx)
        {
            GridPermission = gridPermission;
            Name = name;
            Permission = perm;
        }

        public GridPermissions GridPermission { get; private set; }
        public string Name { get; private set; }

        private PermissionAllowed _permission;
        public PermissionAllowed Permission
        { 
            get { return _permission; }
            set
            {
                // Notifies only on a real change, so the constructor raises nothing when perm
                // equals the field's default.
                if (value != Permission)
                {
                    _permission = value;
                    OnPropertyChanged("Permission");
                }
            }
        }
    }
}
