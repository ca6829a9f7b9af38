using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A very standard checkbox, except that the native focus rectangle is eliminated.
    /// </summary>
    public class FlatCheckBox : System.Windows.Forms.CheckBox
    {
        public FlatCheckBox()
            : base()
        {
        }

        /// <summary>
        /// Always false, so no focus rectangle is drawn, even during keyboard navigation.
        /// </summary>
        protected override bool ShowFocusCues
        {
            get
            {
                return false;
            }
        }
    }
}
