/*
 * Wraps a pivot-definition hierarchy for editing. It keeps a view-model list of levels in step
 * with the model's level list, and keeps the model hierarchy registered in its parent dimension's
 * hierarchy list. Construction makes sure there is at least one level, then builds each
 * LevelViewModel from a model level by matching the level's field name against the database's
 * fields. Dropping fields or levels onto the hierarchy adds or moves levels. The HierarchyAndLevel
 * properties edit the hierarchy together with its first level. Turning on parent-child mode hides
 * the Levels list and opens a dialog for the parent-child definition.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.Specialized;
using TalmeVio.Collections;

using PD = TalmeVio.Data.PivotDefinition;

using TalmeVio.Resources;

using TalmeVio.ViewModel.Forms;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class HierarchyViewModel : PivotDefViewModelBase
    {
        SyncedObservableCollection<PD.Level, LevelViewModel> _levels;
        PD.Hierarchy _hier;
        DimensionViewModel _dim;

        public HierarchyViewModel()
            : this(ServiceProvider.Current.GetInstance<ApplicationContext>(), null, new PD.Hierarchy())
        {
        }

        public HierarchyViewModel(ApplicationContext ctx, DimensionViewModel dim, PD.Hierarchy hier)
              : base(ctx)
        {
            // Validation / testing requires at least one level
            if (hier.Levels.Count == 0)
            {
                // This changes the hierarchy passed in, so the caller's model also gains the empty
                // level.
                hier.Levels.Add(new PD.Level());
            }

            // Hierarchy must be set before Dimension, because the Dimension setter adds Hierarchy
            // to the dimension's hierarchy list; in the reverse order it would register null.
            Hierarchy = hier;
            Dimension = dim;

            // The first delegate turns a model level into a LevelViewModel. It passes this
            // hierarchy and the FieldViewModel whose FieldName equals the level's Field, or null
            // when the level has no field or nothing matches. The second delegate maps back to the
            // model level. The delegate uses Database, which goes through Dimension, so this step
            // has to follow the Dimension assignment.
            Levels = new SyncedObservableCollection<PD.Level, LevelViewModel>(Hierarchy.Levels,
              (PD.Level lvl) =>
              {
                  return new LevelViewModel(Context, this, lvl,
                      lvl.Field.IsNullOrEmpty() ? null : Database.Fields.FirstOrDefault(fvm => fvm.FieldName == lvl.Field));
              },
                (LevelViewModel lvm) => { return lvm.Level; }
            );

            Delete = new RelayCommand((_) => { Cube.DeleteHierarchy(this); });
            EditParentChildDef = new RelayCommand((_) => OnEditParentChildDef());
        }

        void OnEditParentChildDef()
        {
            this.ShowDialog<IPivotViewParentChildDef>(f => f.SetContext(this, Database));
        }

        /// <summary>
        /// A parent-child hierarchy has no visible level list, so it rejects every drop.
        /// </summary>
        protected override bool CanDropOn(PivotDefViewModelBase c)
        {
            return (c is LevelViewModel || c is FieldViewModel) && !Hierarchy.IsParentChild;
        }

        protected override void OnDroppedOn(PivotDefViewModelBase c)
        {
            if ((c as LevelViewModel) is LevelViewModel lvl)
            {
                // Passes -1 as the position. A LevelViewModel drop target passes its own index
                // instead.
                MoveLevel(lvl, this, -1);
            }
            if ((c as FieldViewModel) is FieldViewModel fld)
            {
                AddLevel(fld, this, -1);
            }
        }

        internal CubeViewModel Cube { get { return Dimension.Cube; } }

        internal DatabaseViewModel Database { get { return Cube.Database; } }

        public SyncedObservableCollection<PD.Level, LevelViewModel> Levels
        {
            set
            {
                // The handler is moved from the old collection to the new one, so only the current
                // collection reports added items here.
                if (Levels != value)
                {
                    if (Levels != null)
                        Levels.CollectionChanged -= Levels_CollectionChanged;
                    _levels = value;
                    if (Levels != null)
                        Levels.CollectionChanged += Levels_CollectionChanged;
                    OnPropertyChanged("Levels");
                }
            }
            get
            {
                // Returns null while the hierarchy is parent-child, so bindings and callers must
                // handle null. The underlying collection is kept, and the levels reappear when the
                // mode is switched off.
                return Hierarchy.IsParentChild ? null : _levels;
            }
        }

        /// <summary>
        /// A newly added LevelViewModel with no owner is attached to this hierarchy. Items that
        /// already name a hierarchy keep it.
        /// </summary>
        private void Levels_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (LevelViewModel lvm in e.NewItems)
                {
                    if (lvm.Hierarchy == null)
                    {
                        lvm.Hierarchy = this;
                    }
                }
            }
        }

        public PD.Hierarchy Hierarchy
        {
            set
            {
                if (Hierarchy != value)
                {
                    _hier = value;
                    // Raising the change with a null property name refreshes every binding, since
                    // each wrapper property reads from the hierarchy.
                    EditingObject = Hierarchy;
                    OnPropertyChanged(null);
                }
            }
            get { return _hier; }
        }

        public DimensionViewModel Dimension
        {
            set
            {
                if (Dimension != value)
                {
                    // When the hierarchy moves to another dimension, it is taken out of the old
                    // dimension's list and added to the new one only if it is not already there.
                    // For example, moving from A to B leaves A without it.
                    if (_dim != null)
                        _dim.Dimension.Hierarchies.Remove(Hierarchy);
                    _dim = value;
                    if (Dimension != null && !Dimension.Dimension.Hierarchies.Contains(Hierarchy))
                        Dimension.Dimension.Hierarchies.Add(Hierarchy);
                    OnPropertyChanged("Dimension");
                }
            }
            get { return _dim; }
        }

        public string UniqueName
        {
            set
            {
                if (UniqueName != value)
                {
                    Hierarchy.UniqueName = value;
                    OnPropertyChanged("UniqueName");
                }
            }
            get { return Hierarchy.UniqueName; }
        }

        public override string Caption
        {
            set
            {
                if (Caption != value)
                {
                    Hierarchy.Caption = value;
                    // The dimension caption is overwritten too, so the dimension and this
                    // hierarchy share one caption.
                    Dimension.Caption = value;
                    OnPropertyChanged("Caption");
                }
            }
            get { return Hierarchy?.Caption; }
        }

        public string DisplayFolder
        {
            set
            {
                if (DisplayFolder != value)
                {
                    Hierarchy.DisplayFolder = value;
                    OnPropertyChanged("DisplayFolder");
                }
            }
            get { return Hierarchy.DisplayFolder; }
        }

        public string HierarchyAndLevelCaption
        {
            set
            {
                // Compares against Caption, which returns the same value as this property's
                // getter. The new caption is then copied to the first level.
                if (Caption != value)
                {
                    Hierarchy.Caption = value;
                    if (Levels.Count > 0)
                    {
                        Levels[0].Caption = Hierarchy.Caption;
                    }
                    OnPropertyChanged("HierarchyAndLevelCaption");
                }
            }
            get { return Hierarchy.Caption; }
        }


        public FieldViewModel HierarchyAndLevelField
        {
            set
            {
                if (HierarchyAndLevelField != value)
                {
                    if (Levels.Count > 0)
                    {
                        // Assigning the level's Field also stores the field name on the model
                        // level and may reset its calculation. That is why the
                        // calculation-availability notification follows.
                        Levels[0].Field = value;
                    }
                    OnPropertyChanged("HierarchyAndLevelField");
                    OnPropertyChanged("HierarchyAndLevelCanHaveCalculation");
                }
            }
            get { return Levels?.FirstOrDefault()?.Field; }
        }

        public CalculationTypes HierarchyAndLevelCalculation
        {
            set
            {
                if (HierarchyAndLevelCalculation != value)
                {
                    if (Levels.Count > 0)
                    {
                        Levels[0].Calculation = value;
                    }
                    OnPropertyChanged("HierarchyAndLevelCalculation");
                }
            }
            // Falls back to None when there are no levels or the hierarchy is parent-child.
            get { return Levels?.FirstOrDefault()?.Calculation ?? CalculationTypes.None; }
        }

        public override bool CanHaveParentChildSetup
        {
            // Parent-child setup is offered only for MOLAP storage.
            get { return Database?.StorageMode == PD.StorageModes.Molap; }
        }

        public ICommand EditParentChildDef { get; set; }

        public bool IsParentChildType
        {
            set
            {
                if (Hierarchy.IsParentChild != value)
                {
                    if (value)
                    {
                        // Turning the mode on starts with a fresh, empty definition and opens the
                        // editing dialog at once. Turning it off discards the definition.
                        Hierarchy.ParentChildDef = new PD.ParentChildDef();
                        OnEditParentChildDef();
                    }
                    else
                    {
                        Hierarchy.ParentChildDef = null;
                    }

                    OnPropertyChanged("IsParentChildType");
                    OnPropertyChanged("CanDropOn");
                    OnPropertyChanged("Levels");
                    // The null name refreshes every binding, including Levels, which now switches
                    // between null and the collection.
                    OnPropertyChanged(null);
                }
            }
            get { return Hierarchy.IsParentChild; }
        }

        /// <summary>
        /// True only when a first level exists and reports that it can take a calculation.
        /// </summary>
        public bool HierarchyAndLevelCanHaveCalculation { get { return Levels?.FirstOrDefault()?.CanHaveCalculation == true; } }
    }
}
