using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Renders a tool strip (such as a picker's drop-down) without its border.
    /// </summary>
    public class BorderlessToolStripRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }
    }
}
