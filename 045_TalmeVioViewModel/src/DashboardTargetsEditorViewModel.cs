/*
 * Edits a collection of dashboard targets and offers a fixed list of presets that fill in a new
 * target's orientation, range bounds, ratio and aspect lock. The target collection arrives through
 * SetTargets, which also makes it the object under edit and selects its first entry. The Add and
 * Delete commands then work on that collection and on the selected Target. Presets are built once
 * per instance, with the custom entry first and selected by default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Model;
namespace TalmeVio.ViewModel
{
    public class DashboardTargetsEditorViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Description given to the first preset. DoAdd compares against it to decide whether a
        /// preset's description replaces the generated name.
        /// </summary>
        const string _customPreset = "(Custom)";

        DashboardTargetViewModel _target;
        SyncedSerialisableObservableCollection<DashboardTarget, DashboardTargetViewModel> _targets;
        List<DashboardTargetViewModel> _presets;
        DashboardTargetViewModel _selectedpreset;

        public override string HelpUrl => @"https://help.vendor.example/dashboard-sheets-b51f063a-8d92-4f64-8238-43b7db0f0ecd";

        /// <summary>
        /// Builds the presets only; the Add and Delete commands are created by the constructor that
        /// takes a context.
        /// </summary>
        public DashboardTargetsEditorViewModel()
        {
            CreatePresets();
        }

        public DashboardTargetsEditorViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            CreatePresets();

            Add = new RelayCommand(_ => DoAdd());
            // Delete is enabled only while a target is selected.
            Delete = new RelayCommand(_ => DoDelete(), _ => Target != null);
        }

        private void CreatePresets()
        {
            List<DashboardTargetViewModel> presets = new List<DashboardTargetViewModel>();
            // The custom preset leaves both range bounds null, uses a ratio of 1.0 and does not
            // lock the aspect ratio.
            presets.Add(CreateTarget(_customPreset, true, null, null, 1.0, false));
            // The ranges run 0 to 6, 6 to 14, and 14 with no upper bound, for phone, tablet and
            // desktop. Landscape and portrait of the same size swap the ratio, for example 9/16 =
            // 0.5625 against 16/9 ≈ 1.778.
            presets.Add(CreateTarget("Phone landscape", true, 0, 6, 9 / 16.0, true));
            presets.Add(CreateTarget("Phone portrait", false, 0, 6, 16 / 9.0, true));
            presets.Add(CreateTarget("Tablet landscape", true, 6, 14, 3 / 4.0, true));
            presets.Add(CreateTarget("Tablet portrait", false, 6, 14, 4 / 3.0, true));
            presets.Add(CreateTarget("Desktop", true, 14, null, 4 / 3.0, true));

            Presets = presets;

            SelectedPreset = presets.FirstOrDefault();
        }

        /// <summary>
        /// Wraps a new DashboardTarget model in a view model that shares this view model's Context.
        /// The description passes through GetString before it is stored.
        /// </summary>
        private DashboardTargetViewModel CreateTarget(string description, bool landscape, double? lower, double? upper, double ratio, bool locked)
        {
            return new DashboardTargetViewModel(Context, new DashboardTarget()
            {
                Description = GetString(description),
                IsLandscape = landscape,
                LowerRange = lower,
                UpperRange = upper,
                Ratio = ratio,
                LockAspectRatio = locked
            });
        }

        private void DoAdd()
        {
            // The initializer runs before the add, so the ID and the name use the old collection.
            // With IDs 0 and 2 present, the new ID is 3 and the name is "Target 2"; an empty
            // collection gives ID 0 and "Target 0". The view model returned by Add becomes the
            // selected Target.
            Target = Targets.Add(new DashboardTarget()
            {
                TargetID = Targets.Count == 0 ? 0 : Targets.Max(t => t.TargetID) + 1,
                Description = "Target " + Targets.Count,
                Rows = 5,
                Columns = 5,
            });

            // Apply the preset values to the new Target
            if (Target != null && SelectedPreset != null)
            {
                // Choosing the custom preset keeps the generated name; any other preset overwrites
                // it with the preset's description.
                if (SelectedPreset.Description != _customPreset)
                    Target.Description = SelectedPreset.Description;

                // The remaining preset fields are copied whichever preset is chosen, so the custom
                // preset leaves the new target with null range bounds, ratio 1.0 and no aspect
                // lock.
                Target.IsLandscape = SelectedPreset.IsLandscape;
                Target.LowerRange = SelectedPreset.LowerRange;
                Target.UpperRange = SelectedPreset.UpperRange;
                Target.Ratio = SelectedPreset.Ratio;
                Target.LockAspectRatio = SelectedPreset.LockAspectRatio;
            }
        }

        private void DoDelete()
        {
            if (Target != null)
                Targets.Remove(Target);
        }

        public void SetTargets(SyncedSerialisableObservableCollection<DashboardTarget, DashboardTargetViewModel> targets)
        {
            // The same collection becomes both the edited object and the bound list. The first
            // target is selected, or none when the list is empty, which also disables Delete.
            EditingObject = Targets = targets;
            Target = Targets.FirstOrDefault();
        }

        public ICommand Add { get; set; }

        public ICommand Delete { get; set; }

        public DashboardTargetViewModel Target {
            get { return _target; }
            set 
            {
                // Each setter here raises a change notification only when the new reference
                // differs from the stored one.
                if (_target != value)
                {
                    _target = value;
                    OnPropertyChanged("Target");
                }
            
            } 
        }

        public SyncedSerialisableObservableCollection<DashboardTarget, DashboardTargetViewModel> Targets
        {
            get { return _targets; }
            set
            {
                if (_targets != value)
                {
                    _targets = value;
                    OnPropertyChanged("Targets");
                }

            } 
        }

        public List<DashboardTargetViewModel> Presets
        {
            get { return _presets; }
            set
            {
                if (_presets != value)
                {
                    _presets = value;
                    OnPropertyChanged("Presets");
                }

            }
        }

        public DashboardTargetViewModel SelectedPreset
        {
            get { return _selectedpreset; }
            set
            {
                if (_selectedpreset != value)
                {
                    _selectedpreset = value;
                    OnPropertyChanged("SelectedPreset");
                }

            }
        }


    }
}
