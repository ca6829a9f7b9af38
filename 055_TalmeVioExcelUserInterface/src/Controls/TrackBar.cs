using System.Windows.Forms;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface.Controls
{
    //This control is required because the AutoSize of TrackBar is disabled so that the user can resize the Track Bar
    //But disabling it triggers exception of Toolstrip to choke at run-time.
    public class TrackBar : System.Windows.Forms.TrackBar
    {
        protected override void OnCreateControl()
        {
            // Enables transparent back colours before the parent's colour is copied on creation.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            if (this.Parent != null) BackColor = this.Parent.BackColor;
            base.OnCreateControl();
        }

        /// <summary>
        /// This property hides the base one rather than overriding it, so the filter applies only
        /// to calls made through this type.
        /// </summary>
        public new Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                // Transparent is ignored and the current colour kept.
                if (value != System.Drawing.Color.Transparent)
                {
                    base.BackColor = value;

                }

            }
        }
    }
}
