using System.Collections.Generic;
using System.ComponentModel;

namespace TalmeVio.ViewModel.ViewModels
{
    /// <summary>
    /// Keeps the tri-state checkboxes in step: a parent pushes its state down to its children, and
    /// children pull the parent up to checked, unchecked or mixed.
    /// </summary>
    class CheckedThreeStateController : CheckedTreeController
    {
        /// <summary>
        /// These re-entrancy flags stop the push down and the pull up from setting off each other
        /// without end.
        /// </summary>
        protected bool checkingChildren = false;
        protected bool checkingParent = false;


        public CheckedThreeStateController()
        {
        }

        public CheckedThreeStateController(ListItemViewModelBase obj)
            : base(obj)
        { }

        public CheckedThreeStateController(IEnumerable<ListItemViewModelBase> objs)
            : base(objs)
        { }

        /// <summary>
        /// check the children items to match my tri-state
        /// </summary>
        private void CheckChildren(ListItemWithChildrenViewModelBase parent)
        {
            foreach (var child in parent.Children)
            {
                if (child != null)
                {
                    child.IsCheckedThreeState = parent.IsCheckedThreeState;
                }
            }
        }

        protected override void Obj_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes caused by recomputing a parent from its children are not pushed back down to
            // those children.
            if (checkingParent)
                return;

            string propertyName = e.PropertyName;

            switch (propertyName)
            {
                case nameof(ListItemWithChildrenViewModelBase.IsLoading):
                    {
                        var obj = (ListItemWithChildrenViewModelBase)sender;
                        // we only go through here for realized nodes, could be lazy loading when we are first loaded
                        if (!obj.IsLoading && obj.ChildrenLoaded)
                        {
                            bool doneChecking = false;
                            try
                            {
                                // Only the outermost call clears the flag, so nested calls leave
                                // it set until the whole cascade is done.
                                if (!checkingChildren)
                                {
                                    checkingChildren = true;
                                    doneChecking = true;
                                }

                                CheckChildren(obj);

                                // we also need to make sure that when the children are updated we hook them
                                HookChildren(obj);
                            }
                            finally
                            {
                                if (doneChecking)
                                {
                                    checkingChildren = false;
                                }
                            }
                        }
                        break;
                    }

                case nameof(ListItemViewModelBase.IsChecked):
                case nameof(ListItemViewModelBase.IsCheckedThreeState):
                    {
                        // we're probably checking children so make sure we're not causing a stack overflow!
                        if (sender is ListItemWithChildrenViewModelBase parent && parent.ChildrenLoaded)
                        {
                            bool doneChecking = false;
                            try
                            {
                                if (!checkingChildren)
                                {
                                    checkingChildren = true;
                                    doneChecking = true;
                                }

                                CheckChildren(parent);
                            }
                            finally
                            {
                                if (doneChecking)
                                {
                                    checkingChildren = false;
                                }
                            }
                        }

                        break;
                    }

                default:
                    break;
            }
        }

        /// <summary>
        /// Checks and unchecks our parent based on the state of their descendants
        /// </summary>
        protected override void Child_ItemPropertyChanged(ListItemWithChildrenViewModelBase parent, object sender, PropertyChangedEventArgs e)
        {
            // While a parent is pushing its state down, child changes must not recompute that same
            // parent halfway through.
            if (checkingChildren)
                return;

            string propertyName = e.PropertyName;

            if (propertyName == nameof(ListItemViewModelBase.IsChecked)
                || propertyName == nameof(ListItemViewModelBase.IsCheckedThreeState))
            {
                // let's check our parent
                bool hasChecked = false, hasUnchecked = false, hasNull = false;
                foreach (var child in parent.Children)
                {
                    if (child != null)
                    {
                        var triStateValue = child.IsCheckedThreeState;
                        // A child whose tri-state value is null makes the parent null, so the scan
                        // stops at once.
                        if (!triStateValue.HasValue)
                        {
                            // if we've got a null then we're done - the parent has to be null
                            hasNull = true;
                            break;
                        }
                        else if (child.IsChecked)
                            hasChecked = true;
                        else
                            hasUnchecked = true;

                        if (hasChecked && hasUnchecked)
                            break;  // then we're done, we don't need to check further
                    }
                }

                bool checkedDone = false;
                try
                {
                    if (!checkingParent)
                    {
                        checkingParent = true;
                        checkedDone = true;
                    }

                    // now we decide how to set our parents state
                    if (hasNull || hasChecked && hasUnchecked)
                    {
                        // null indicates the parent should be empty. mixed state of true and false also leaves it empty
                        parent.IsCheckedThreeState = null;
                    }
                    else if (hasChecked)
                    {
                        parent.IsCheckedThreeState = true;
                    }
                    else
                        parent.IsCheckedThreeState = false;
                }
                finally
                {
                    if (checkedDone)
                    {
                        checkingParent = false;
                    }
                }
            }
        }
    }
}
