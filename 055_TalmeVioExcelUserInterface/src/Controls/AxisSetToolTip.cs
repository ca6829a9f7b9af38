using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Class used to display tool tips.
    /// </summary>
    internal class AxisSetToolTip : ToolTip
    {
        /// <summary>
        /// Initialise an instance of the view axes tool tip.
        /// </summary>
        /// <param name="cont"></param>
        public AxisSetToolTip(IContainer cont)
            : base(cont)
        {
            IsBalloon = true;
        }

        /// <summary>
        /// Makes sure the tool tip reflects any changes to the axis in the report.
        /// </summary>
        /// <param name="oControl">The control  supplying the tooltip message</param>
        /// <param name="oAxis">The axis displayed by this control</param>
        /// <param name="oReport">The report containing the axis set</param>
        public bool UpdateToolTip(Control oControl, Axis oAxis, Report oReport)
        {
            string? tooltip;

            // Only row and column axes get this tooltip. For any other axis, or when the axis has
            // no operations, false is returned and the control's tooltip is left as it was.
            if (oAxis.ID != Axes.Rows && oAxis.ID != Axes.Columns) return false;

            if (TalmeVio.View.Reports.ReportExtensions.AxisHasOperations(oReport, oAxis.ID, out tooltip))
            {
                // The text is the operations summary, a blank line, then the prompt to edit the
                // axis.
                SetToolTip(oControl, tooltip + "\n\n" + TalmeVio.Resources.TextResources.GetString("repEditAxisPrompt"));
                return true;
            }
            return false;
        }
    }
}
