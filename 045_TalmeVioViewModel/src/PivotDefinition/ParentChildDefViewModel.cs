/*
 * Edits a parent-child hierarchy definition. The constructor keeps the model object and takes its
 * field list from the database view model. It then sets two on/off switches from whether the model
 * names a unary operator field and a custom rollup field. The field-name properties are stored
 * through the base class's GetValue/SetValue. Turning a switch off clears its matching field name,
 * so a disabled option cannot keep a stale field.
 */
using System.Collections.ObjectModel;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class ParentChildDefViewModel : ObjectPropertiesBaseViewModel
    {
        public override string HelpUrl => @"https://help.docs.example/pivot-view-multi-level-hierarchies-2510446f-2d0e-4bcd-b847-1beaf7a6abca";

        public ParentChildDefViewModel(ApplicationContext ctx, 
            ParentChildDef def, DatabaseViewModel database) : base(ctx,def)
        {
            ParentChildDef = def;
            // This assigns the database's own collection reference, so changes to the database's
            // fields show here without copying.
            Fields = database.Fields;

            // A non-empty name counts as on: a UnaryOperatorField of "" or null starts the switch
            // off, and "Sign" starts it on.
            UseUnaryOperator = !string.IsNullOrEmpty(def.UnaryOperatorField);
            UseCustomRollup = !string.IsNullOrEmpty(def.CustomRollupField);
        }


        /// <summary>
        /// Gets the list of fields
        /// </summary>
        public ObservableCollection<FieldViewModel> Fields { get; private set; }


        /// <summary>
        /// See <see cref="ParentChildDef.CustomRollupField"/>
        /// </summary>
        public string CustomRollupField
        {
            get => GetValue<string>();
            set => SetValue(value);
        }


        /// <summary>
        /// See <see cref="ParentChildDef.DescriptionField"/>
        /// </summary>
        public string DescriptionField
        {
            get => GetValue<string>();
            set => SetValue(value);
        }


        /// <summary>
        /// See <see cref="ParentChildDef.KeyField"/>
        /// </summary>
        public string KeyField
        {
            get => GetValue<string>();
            set => SetValue(value);
        }


        /// <summary>
        /// See <see cref="ParentChildDef.ParentKeyField"/>
        /// </summary>
        public string ParentKeyField
        {
            get => GetValue<string>();
            set => SetValue(value);
        }


        private bool _useCustomRollup;

        /// <summary>
        /// Whether to use a custom rollup function
        /// </summary>
        public bool UseCustomRollup
        {
            get => _useCustomRollup;
            set
            {
                // Assigning the same value returns early, so there is no change notification and
                // the field name is not cleared.
                if (UseCustomRollup != value)
                {
                    _useCustomRollup = value;
                    OnPropertyChanged(() => UseCustomRollup);

                    // Only switching off touches the field name. Switching back on leaves
                    // CustomRollupField null until a field is chosen.
                    if (!_useCustomRollup)
                    {
                        CustomRollupField = null;
                    }
                }
            }
        }


        private bool _useUnaryOperator;

        /// <summary>
        /// Whether to use a unary operator
        /// </summary>
        public bool UseUnaryOperator
        {
            get => _useUnaryOperator;
            set
            {
                if (UseUnaryOperator != value)
                {
                    _useUnaryOperator = value;
                    OnPropertyChanged(() => UseUnaryOperator);
                    // Same rule as the rollup switch: turning this off nulls UnaryOperatorField,
                    // and turning it on leaves it unset.
                    if (!_useUnaryOperator)
                    {
                        UnaryOperatorField = null;
                    }
                }
            }
        }


        /// <summary>
        /// See <see cref="ParentChildDef.UnaryOperatorField"/>
        /// </summary>
        public string UnaryOperatorField
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// The parent-child definition model object
        /// </summary>
        public ParentChildDef ParentChildDef { get; private set; }
    }
}
