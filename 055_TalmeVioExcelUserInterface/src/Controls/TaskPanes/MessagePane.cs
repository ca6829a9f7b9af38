using System.Windows.Forms;
using System.Runtime.InteropServices;
using TalmeVio.Excel.UserInterface.Interop;
using System.ComponentModel;
using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    [ComVisible(true)]
    [Guid("08634C2C-C1EE-4948-BEA9-AB8DBC387BBF")]
    [ProgId("TalmeVio.Excel.UserInterface.MessagePane")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IMessagePane))]
    public partial class MessagePane : CustomTaskPaneBase, IMessagePane
    {
        #region Construction

        /// <summary>
        /// Initialize the taskpane.
        /// </summary>
        /// <param name="dockPosition">The dock position</param>
        public override void Initialise(int dockPosition)
        {
            // The base call comes first so DockPosition is set before the controls are built.
            base.Initialise(dockPosition);

            // The label is created here, not in the constructor, so Message fails until Initialise
            // has run.
            InitializeComponent();

            // Runs after InitializeComponent so the designer-created controls exist.
            BaseForm.UpdateControls(Controls);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Get or set the message being shown to users.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Message
        {
            get { return message.Text; }
            set { message.Text = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clear the Taskpane - this will keep the same Excel objects
        /// </summary>
        public override void Clear()
        {
            // Setting a WinForms Text to null leaves it empty.
            Message = null;
        }

        #endregion

        #region Dispose

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
