using System.Drawing;
using System.Linq;
using System.Windows.Input;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.ViewModel.PivotDefinition
{
    /// <summary>
    /// Base class for all items in PivotDef tree
    /// See also: <seealso cref="CalcItemViewModelBase"/>
    /// </summary>
    public class PivotDefViewModelBase : ListItemViewModelBase
    {
        /// <summary>
        /// The parameterless constructor creates no commands, so Dragging, DroppedOn and Rename
        /// stay null.
        /// </summary>
        public PivotDefViewModelBase()
        {

        }

        public PivotDefViewModelBase(ApplicationContext ctx) : base(ctx, null)
        {
            // The command parameter is cast with as. A parameter of any other type reaches the
            // handlers as null.
            Dragging = new RelayCommand(c => OnDragging(c as PivotDefViewModelBase), c => CanDrag(c as PivotDefViewModelBase));
            DroppedOn = new RelayCommand(c => OnDroppedOn(c as PivotDefViewModelBase), c => CanDropOn(c as PivotDefViewModelBase));
            Rename = new RelayCommand(_ => OnRename());
        }

        private void OnRename()
        {
            IsRenaming = true;
        }

        protected virtual bool CanDropOn(PivotDefViewModelBase c)
        {
            return false;
        }

        protected virtual void OnDroppedOn(PivotDefViewModelBase c)
        {
        }

        protected virtual bool CanDrag(PivotDefViewModelBase c)
        {
            return false;
        }

        protected virtual void OnDragging(PivotDefViewModelBase c)
        {
        }
        public ICommand DroppedOn { get; set; }
        public ICommand Dragging { get; set; }

        public void AddLevel(FieldViewModel field, HierarchyViewModel dest, int index = -1)
        {
            var level = new TalmeVio.Data.PivotDefinition.Level();
            level.Field = field.FieldName;
            // The default caption is built by formatting the field caption into a localized
            // template.
            level.Caption = string.Format(this.GetString("pivotViewDefaultLevelCaption"), field.Caption);
            AddLevel(dest, index, level);
        }

        public void MoveLevel(LevelViewModel level, HierarchyViewModel dest, int index = -1)
        {
            // The model and the old hierarchy are captured before Delete runs, because the delete
            // detaches the level view model.
            var lm = level.Level;
            var h = level.Hierarchy;
            // The target is asked before the delete, so a refused move keeps the level.
            if (dest != h && !CanAddLevel(dest))
            {
                return;
            }
            level.Delete.Execute(false);
            AddLevel(dest, index, lm, h);
        }

        private void DeDupeLevelNames(DatabaseViewModel db)
        {
            // Only hierarchies with more than one level are checked. A level caption that equals
            // its hierarchy caption gets reformatted with the duplicate-level template.
            foreach (var h in db.CurrentCube.Hierarchies.Where(h => h.Levels.Count > 1))
            {
                // Rename any level whose caption matches the caption of its hierarchy.
                foreach (var l in h.Levels.Where(l => l.Caption == h.Caption))
                {
                    if (l != null)
                    {
                        l.Caption = string.Format(this.GetString("pivotViewDefaultDuplicateLevelCaption"), l.Caption);
                    }
                }
            }
        }

        private void UpdateCubeMode(DatabaseViewModel db)
        {
            db.TypeAndStorageMode = TypeAndStorageModes.AnalysisServicesMolap;
            DeDupeLevelNames(db);
        }

        private bool CanAddLevel(HierarchyViewModel dest)
        {
            // Mode checks only apply when the target hierarchy already has levels. The first level
            // is always added.
            if (dest.Levels.Any())
            {
                if (dest.Database.TypeAndStorageMode == TypeAndStorageModes.PivotTableRolap)
                {
                    // ROLAP pivot views refuse multi-level hierarchies outright, and nothing is
                    // added.
                    FormExtensions.MessageBox(this.GetString("notValidForRolapPivotView"));
                    return false;
                }
                if (dest.Database.TypeAndStorageMode == TypeAndStorageModes.PivotTableMolap)
                {
                    // In MOLAP pivot mode the user must confirm a switch to Analysis Services
                    // MOLAP. Declining or dismissing the dialog adds nothing.
                    if (FormExtensions.MessageBox(this.GetString("switchPivotViewMode"), null, true) != true)
                    {
                        return false;
                    }
                    UpdateCubeMode(dest.Database);
                }
            }
            return true;
        }

        private void AddLevel(HierarchyViewModel dest, int index, Data.PivotDefinition.Level model, HierarchyViewModel oldhierarch = null)
        {
            if (!CanAddLevel(dest))
            {
                return;
            }
            // UniqueName is reset so it can be assigned again for the new position. A moved level
            // therefore never keeps its old identity.
            model.UniqueName = null;
            // An index of -1 appends the level. Any other value is passed to Insert unchecked.
            if (index == -1)
            {
                dest.Levels.Add(model);
            }
            else
            {
                dest.Levels.Insert(index, model);
            }
            dest.IsExpanded = true;

            // Level names are de-duplicated again after every add in this mode, because the new
            // level may share its hierarchy's caption.
            if (dest.Database.TypeAndStorageMode == TypeAndStorageModes.AnalysisServicesMolap)
            {
                DeDupeLevelNames(dest.Database);
            }
            // Image returns the item itself. Raising its change notification on both the source
            // and destination levels refreshes combo boxes that bind to it.
            foreach (LevelViewModel l in dest.Levels)
            {
                l.OnPropertyChanged(() => Image);
            }
            if (oldhierarch != null)
            {
                foreach (LevelViewModel l in oldhierarch.Levels)
                {
                    l.OnPropertyChanged(() => Image);
                }
            }
        }
        

        /// <summary>
        /// True if this is the root item and IsMeasures is true
        /// </summary>
        public virtual bool IsMeasure => false;


        private bool _isExpanded;
        /// <summary>
        /// Check whether this item is expanded in the tree view
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (IsExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(() => IsExpanded);
                }
            }
        }

        private bool _isRenaming;
        /// <summary>
        /// Check whether this item should be displayed within a text box for renaming
        /// </summary>
        public bool IsRenaming
        {
            get => _isRenaming;
            set
            {
                if (IsRenaming != value)
                {
                    _isRenaming = value;
                    OnPropertyChanged(() => IsRenaming);
                }
            }
        }

        /// <summary>
        /// Indicates whether this item can have calculations
        /// </summary>
        public virtual bool CanHaveCalculation => false;

        /// <summary>
        /// Indicates whether this item can have a parent child setup
        /// </summary>
        public virtual bool CanHaveParentChildSetup => false;


        /// <summary>
        /// Combo box requires 'Image' (a special hack named property) to get an object to use as the selected item.
        /// </summary>
        public object Image => this;


        public ICommand Rename { get; set; }

        public ICommand Delete { get; set; }
    }
}
