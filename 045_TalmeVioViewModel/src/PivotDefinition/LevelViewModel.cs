/*
 * Wraps one pivot-definition level for editing inside a HierarchyViewModel, linking it to a
 * FieldViewModel whose name is stored on the model level. Setting Field resets the calculation
 * when the field does not allow calculations. Setting Calculation rewrites the caption if it still
 * looks like a default. Dropping a field or level onto a level inserts at that level's position.
 * Delete asks for confirmation unless given false, then removes the view model from its
 * hierarchy's Levels.
 */
using System;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using TalmeVio.Collections;

using PD = TalmeVio.Data.PivotDefinition;
using DD = TalmeVio.Data.PivotDefinition;
using TalmeVio.Resources;

using TalmeVio.Data;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class LevelViewModel : PivotDefViewModelBase
    {
        public LevelViewModel()
            : this(ServiceProvider.Current.GetInstance<ApplicationContext>(), null, new PD.Level(), null)
        {
        }

        public LevelViewModel(ApplicationContext ctx, HierarchyViewModel hier, PD.Level level, FieldViewModel field)
              : base(ctx)
        {
            // Hierarchy and Level are set before Field because the Field setter writes Level.Field
            // and may set Calculation, which reads Level, Caption and Hierarchy.
            Hierarchy = hier;
            Level = level;
            Field = field;
            Delete = new RelayCommand((c) => { OnDelete(c); });
        }

        /// <summary>
        /// A bool argument of false skips the confirmation. Any other argument, including null or a
        /// non-bool, prompts first.
        /// </summary>
        void OnDelete(object prompt)
        {
            // Prompt by default
            bool DoPrompt = true;
            // If a bool is passed use that
            if (prompt is bool bprompt)
                DoPrompt = bprompt;
            // But if set to prompt and they don't confirm, bail out
            if (DoPrompt && !(Forms.FormExtensions.MessageBox(this.GetString("DeleteLevel")) == true))
            {
                return;
            }
            // Proceed
            Hierarchy?.Levels?.Remove(this);
        }

        protected override bool CanDropOn(PivotDefViewModelBase c)
        {
            return (c is FieldViewModel || c is LevelViewModel);
        }

        protected override bool CanDrag(PivotDefViewModelBase c)
        {
            return true;
        }

        public override string Tooltip
        {
            get { return Level?.Field; }
        }
        protected override void OnDroppedOn(PivotDefViewModelBase c)
        {
            if ((c as LevelViewModel) is LevelViewModel lvl)
            {
                // Uses this level's index as the target, so the dropped level or field lands at
                // this level's position in the hierarchy.
                MoveLevel(lvl, Hierarchy, Hierarchy.Levels.IndexOf(this));
            }
            if ((c as FieldViewModel) is FieldViewModel fld)
            {
                AddLevel(fld, Hierarchy, Hierarchy.Levels.IndexOf(this));
            }
        }

        internal DimensionViewModel Dimension { get { return Hierarchy.Dimension; } }

        internal CubeViewModel Cube { get { return Dimension.Cube; } }

        internal DatabaseViewModel Database { get { return Cube.Database; } }

        internal HierarchyViewModel Hierarchy { get; set; }




        public int LevelNumer
        {
            // The addition binds tighter than the null-coalescing operator, so the result is a
            // 1-based position, or 0 when there is no hierarchy. For example, index 2 gives 3, and
            // a level not found (index -1) also gives 0.
            get { return 1 + Hierarchy?.Levels.IndexOf(this) ?? 0; }
        }


        public PD.Level Level
        {
            set
            {
                if (Level != value)
                {
                    _level = value;
                    // Raising the change with a null name refreshes every binding, since all
                    // wrapper properties read from the new level.
                    EditingObject = Level;
                    OnPropertyChanged(null);
                }
            }
            get { return _level; }
        }
        PD.Level _level;

        public string UniqueName
        {
            set
            {
                if (UniqueName != value)
                {
                    Level.UniqueName = value;
                    OnPropertyChanged("UniqueName");
                }
            }
            get { return Level.UniqueName; }
        }


        public override string Caption
        {
            set
            {
                if (Caption != value)
                {
                    Level.Caption = value;
                    OnPropertyChanged("Caption");
                }
            }
            get { return Level?.Caption; }
        }

        public FieldViewModel Field
        {
            set
            {
                if (Field != value)
                {
                    _field = value;
                    // Clearing the field stores a null field name. A null field, or one that
                    // disallows calculations, also resets the calculation to None.
                    Level.Field = Field?.FieldName;
                    if (Field?.AllowsCalculations != true)
                        Calculation = CalculationTypes.None;
                    OnPropertyChanged("Field");
                    OnPropertyChanged("CanHaveCalculation");
                }
            }
            get { return _field; }
        }
        FieldViewModel _field;

        public CalculationTypes Calculation
        {
            set
            {
                if (Calculation != value)
                {
                    Level.Calculation = value;
                    OnPropertyChanged("Calculation");
                    // The caption is replaced only when it still equals one of the two default
                    // level captions formatted with the field name. The new caption is the
                    // hierarchy caption, a space, and the localized name of the calculation type.
                    // After the first rewrite the caption no longer matches a default, so later
                    // calculation changes leave it alone.
                    if (Caption == string.Format(this.GetString("pivotViewDefaultLevelCaption"), Level.Field) || Caption == string.Format(this.GetString("pivotViewDefaultDuplicateLevelCaption"), Level.Field))
                        Caption = Hierarchy.Caption + " " + TextResources.GetString("CalculationTypes." + value.ToString());
                }
            }
            get { return Level.Calculation; }
        }

        public override bool CanHaveCalculation
        {
            get
            {
                // Requires a field that allows calculations plus either MOLAP storage, or ROLAP
                // storage whose data source is an ITableQuery with a relational connection whose
                // provider supports both EXPR_IN_SUB_SELECT and REL_CALC_TYPES.
                return Field?.AllowsCalculations == true &&
                        (((Database?.StorageMode == PD.StorageModes.Rolap) && (Database.DataSource as ITableQuery)?.RelationalConnection is var conn && conn != null && DataEngine.GetProviderSupportsProp(conn, "EXPR_IN_SUB_SELECT") && DataEngine.GetProviderSupportsProp(conn, "REL_CALC_TYPES"))
                       || (Database?.StorageMode == PD.StorageModes.Molap)
                       );
            }
        }
    }
}
