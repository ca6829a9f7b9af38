/*
 * Offers comparison operators as a drop-down list with localized captions, each item pairing an
 * operator with its text. Setting AllowNone or AllowBetweens rebuilds the list. None is added
 * first, and Between and NotBetween are added last. SelectedOperator maps between the selection
 * and the enum value, and each rebuild tries to restore the operator chosen before it.
 */
using System;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    // This combo box doesn't deal with matches.  ie. Login ends in.  That is dealt with by a separate control.
    public class ComparisonOperatorsComboBox : ComboBox
    {
        private bool _allowNone = false;
        private bool _allowBetweens = false;


        public ComparisonOperatorsComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            // With both flags false, the list starts with the six basic operators and nothing
            // selected.
            PopulateCombo();
        }


        public bool AllowNone 
        {
            get { return _allowNone; } 
            set 
            {
                _allowNone = value;
                PopulateCombo();
            }
        }

        public bool AllowBetweens
        {
            get { return _allowBetweens; }
            set
            {
                _allowBetweens = value;
                PopulateCombo();
            }
        }

        private void PopulateCombo()
        {
            // Captured before Items.Clear resets the selection. If the operator is gone after the
            // rebuild, for example Between after AllowBetweens is turned off, no item is selected
            // and the getter returns None.
            ComparisonOperators oOp = SelectedOperator;
            Items.Clear();
            if (AllowNone)
            {
                // None's caption comes from its own resource key, which is not in the
                // ComparisonOperators group.
                PopulateCombo(ComparisonOperators.None, TextResources.GetString("PrefilterComparisonOperators.None"));
            }

            PopulateCombo(ComparisonOperators.EqualTo, TextResources.GetString("ComparisonOperators.EqualTo"));
            PopulateCombo(ComparisonOperators.LessThan, TextResources.GetString("ComparisonOperators.LessThan"));
            PopulateCombo(ComparisonOperators.LessThanOrEqualTo, TextResources.GetString("ComparisonOperators.LessThanOrEqualTo"));
            PopulateCombo(ComparisonOperators.GreaterThan, TextResources.GetString("ComparisonOperators.GreaterThan"));
            PopulateCombo(ComparisonOperators.GreaterThanOrEqualTo, TextResources.GetString("ComparisonOperators.GreaterThanOrEqualTo"));
            PopulateCombo(ComparisonOperators.NotEqualTo, TextResources.GetString("ComparisonOperators.NotEqualTo"));
            if (AllowBetweens)
            {
                PopulateCombo(ComparisonOperators.Between, TextResources.GetString("ComparisonOperators.Between"));
                PopulateCombo(ComparisonOperators.NotBetween, TextResources.GetString("ComparisonOperators.NotBetween"));
            }

            SelectedOperator = oOp;
        }

        private void PopulateCombo(ComparisonOperators op, string text)
        {
            Items.Add(new ComboItem(op, text));
        }



        /// <summary>
        /// The getter returns None both for the None item and when nothing is selected. The setter
        /// leaves the selection unchanged when no item carries the given operator.
        /// </summary>
        public ComparisonOperators SelectedOperator
        {
            get 
            {
                var item = SelectedItem as ComboItem;
                return item == null ? ComparisonOperators.None : item.Operator;
            }
            set 
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    if (((ComboItem)Items[i]).Operator == value)
                    {
                        SelectedIndex = i;
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// List item whose ToString supplies the caption the combo box displays, while Operator
        /// carries the value.
        /// </summary>
        private class ComboItem
        {
            internal ComparisonOperators Operator;
            internal string Text;


            internal ComboItem(ComparisonOperators op, string text)
            {
                Operator = op;
                Text = text;
            }

            public override string ToString()
            {
                return Text;
            }




        }
    }
}
