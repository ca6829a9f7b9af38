/*
 * Shows a fixed drop-down list of aggregate types and exposes the chosen one as an AggregateTypes
 * value. Items are wrapped and unwrapped through DropDownWrapperItemHelper, and replacing the
 * allowed list rebuilds the items while trying to keep the current choice.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class AggregateComboBox : ComboBox
    {
        private AggregateTypes[] _allowedAggregateTypes;

        public AggregateComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public IEnumerable<AggregateTypes> AllowedAggregateTypes
        {
            get => _allowedAggregateTypes;
            set
            {
                _allowedAggregateTypes = value.ToArray();
                // The selection is read before Items.Clear() and reapplied after the rebuild; what
                // happens when that value is no longer allowed is up to SetSelectedItem.
                var currAgg = Aggregate;
                Items.Clear();
                foreach (AggregateTypes at in _allowedAggregateTypes)
                    Items.Add(DropDownWrapperItemHelper.Create(at));
                Aggregate = currAgg;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public AggregateTypes Aggregate
        {
            get => DropDownWrapperItemHelper.GetSelectedValue<AggregateTypes>(this);
            set => DropDownWrapperItemHelper.SetSelectedItem(this, value);
        }
    }
}
