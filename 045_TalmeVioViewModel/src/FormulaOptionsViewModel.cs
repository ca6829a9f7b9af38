/*
 * Presents a FormulaOptions object as a set of bindable boolean and string properties for an
 * options editor. Every property reads and writes through the GetValue and SetValue helpers
 * inherited from ObjectPropertiesBaseViewModel, and the base constructor receives the options
 * object. The class adds no validation, no derived values and no change handling of its own.
 */
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel
{
    public class FormulaOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Only passes the context and options to the base class; nothing is cached here, so every
        /// property value comes from the base helpers.
        /// </summary>
        public FormulaOptionsViewModel(ApplicationContext ctx, FormulaOptions options) : base(ctx, options)
        {
        }
        public bool ReplaceNullValues
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// The replacement text is stored independently of ReplaceNullValues; nothing here clears
        /// it or checks it when that flag is false.
        /// </summary>
        public string ReplaceNullValuesWith
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public bool SuppressNullsOnDrill
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool SuppressZerosOnDrill
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool AutoResizeColumnsOnDrill
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// Like the other flags, a change is reported only through SetValue, so no other property
        /// is notified when this one changes.
        /// </summary>
        public bool EnabledWriteback
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool IndentOnDrill
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool ValidateMembers
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool ValidateMemberHierarchies
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool TrimGridPrefix
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool LightenBackgroundOnDrill
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool ParseTM1DBRWUsingCubewiseRules
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool WhereClauseUseExisting
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }
    }
}
