using System.ComponentModel;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes.Comments
{
    /// <summary>
    /// A read-only rich text box used as a label: when clicked it hands the focus to GetFocus, so
    /// no caret shows in the text.
    /// </summary>
    public class RichTextLabel : RichTextBox
    {
        public RichTextLabel(IContainer container)
        {
            container?.Add(this);
            ReadOnly = true;
            TabStop = false;
        }

        /// <summary>The control that takes the focus instead of this one; null leaves it here.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public Control GetFocus { get; set; }

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            GetFocus?.Focus();
        }
    }
}
