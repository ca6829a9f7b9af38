using System.Windows.Forms;

namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
    /// <summary>
    /// A list box that shows, as a tool tip, the ToolTipMember value of the item under the mouse.
    /// </summary>
    public class ListBoxWithToolTip : ListBox
    {
        private readonly ToolTip _toolTip = new ToolTip();
        private int _toolTipIndex = -1;

        /// <summary>Property of the bound items whose value is shown as the tool tip.</summary>
        public string ToolTipMember { get; set; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = IndexFromPoint(e.Location);
            if (index == _toolTipIndex)
                return;
            _toolTipIndex = index;
            string text = index < 0 || string.IsNullOrEmpty(ToolTipMember) ? null : FilterItemOnProperty(Items[index], ToolTipMember)?.ToString();
            _toolTip.SetToolTip(this, text);
        }
    }
}
