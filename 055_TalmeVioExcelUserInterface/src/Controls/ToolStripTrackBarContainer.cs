using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Wraps the TrackBar in a UserControl so the toolbar host sizes the container, not the
    /// TrackBar directly.
    /// </summary>
    public class ToolStripTrackBarContainer : UserControl
    {
        private System.Windows.Forms.TrackBar trackBar1;
        private System.ComponentModel.IContainer components = null;

        public ToolStripTrackBarContainer()
        {
            InitializeComponent();
        }

        public System.Windows.Forms.TrackBar TrackBar
        {
            get
            {
                return this.trackBar1;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoSize is off and the TrackBar is anchored left and right, so it stretches with the
        /// container's width at a fixed height of 20 in a 22-high container.
        /// </summary>
        private void InitializeComponent()
        {
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
            this.SuspendLayout();
            // 
            // trackBar1
            // 
            this.trackBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trackBar1.AutoSize = false;
            this.trackBar1.Location = new System.Drawing.Point(0, 0);
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Size = new System.Drawing.Size(80, 20);
            this.trackBar1.TabIndex = 0;
            this.trackBar1.TickStyle = System.Windows.Forms.TickStyle.None;
            // 
            // ToolStripTrackBarContainer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.trackBar1);
            this.Name = "ToolStripTrackBarContainer";
            this.Size = new System.Drawing.Size(80, 22);
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
            this.ResumeLayout(false);
        }
    }


    //This Class is required because the AutoSize of TrackBar is disabled so that the user can resize the Track Bar
    //But disabling it triggers ResizeMode settings of the Toolstrip to choke at run-time. Using a proxy
    //Toolstrip Host is a hacky way of adding a TrackBar instead of using the Ribbon Tool stripItem and using DropdownMenu

    [System.Windows.Forms.Design.ToolStripItemDesignerAvailability(System.Windows.Forms.Design.ToolStripItemDesignerAvailability.ToolStrip | System.Windows.Forms.Design.ToolStripItemDesignerAvailability.StatusStrip)]
    public class ToolStripTrackBarItem : ToolStripControlHost
    {
        public System.Windows.Forms.TrackBar TrackBar
        {
            get
            {
                // The constructor always passes a ToolStripTrackBarContainer, so this cast holds.
                return ((ToolStripTrackBarContainer)this.Control).TrackBar;
            }

        }
        public ToolStripTrackBarItem()
            : base(new ToolStripTrackBarContainer())
        {
        }
    }




}
