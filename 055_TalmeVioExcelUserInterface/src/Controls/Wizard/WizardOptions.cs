/*
 * Shows wizard choices as radio buttons stacked above a group box that describes the option last
 * entered or checked. Every change to Items rebuilds the buttons, and SelectedItem reads or sets
 * the checked state by comparing each button's item Value. A derived class fills the collection
 * with a fixed set and then picks a default. That order is needed because SelectedItem only
 * searches buttons that already exist.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls.Wizard
{
    public class WizardOptions : UserControl
    {
        private GroupBox groupBox1;
        private FlowLayoutPanel flowOptions;
        private Label lblDescription;
        private System.ComponentModel.IContainer components = null;

        public WizardOptions()
        {
            InitializeComponent();
            Items = new WizardOptionItemCollection();
            Items.CollectionChanged += new System.EventHandler(Items_CollectionChanged);
        }
        /// <summary>
        /// Makes the designer serialize the items inside the collection rather than assign the
        /// property, whose setter is private.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public WizardOptionItemCollection Items { get; private set; }

        void Items_CollectionChanged(object sender, System.EventArgs e)
        {
            flowOptions.Controls.ClearAndDispose();
            foreach (WizardOptionItem item in Items)
            {
                WizardOptionRadioButton oOpt = new WizardOptionRadioButton(item);
                // Using the full panel width puts each button on its own row of the flow layout.
                oOpt.Width = flowOptions.Width;
                oOpt.Enter += oOpt_Enter;
                oOpt.CheckedChanged += oOpt_CheckedChanged;
                flowOptions.Controls.Add(oOpt);
            }
        }

        void oOpt_CheckedChanged(object sender, System.EventArgs e)
        {
            // CheckedChanged also fires for the button being unchecked, and this check stops its
            // description from replacing the new one.
            if (((RadioButton)sender).Checked)
                oOpt_Enter(sender, e);
        }

        void oOpt_Enter(object sender, System.EventArgs e)
        {
            // Description holds a resource key that is looked up when the text is shown.
            lblDescription.Text = TextResources.GetString(((WizardOptionRadioButton)sender).Item.Description);
        }
        private void flowOptions_ClientSizeChanged(object sender, System.EventArgs e)
        {
        }
        public string SelectedItem
        {
            // Returns the Value of the first checked button in panel order, or null when nothing
            // is checked or there are no buttons.
            get
            {
                foreach (System.Windows.Forms.Control oOpt in flowOptions.Controls)
                {
                    if(oOpt as WizardOptionRadioButton != null)
                    {
                        WizardOptionRadioButton oRB = (WizardOptionRadioButton)oOpt;
                        if (oRB.Checked)
                        {
                            { 
                                return oRB.Item.Value;
                            }
                        }
                    }
                }
                return null;
            }
            set
            {
                foreach (System.Windows.Forms.Control oOpt in flowOptions.Controls)
                {
                    if (oOpt as WizardOptionRadioButton != null)
                    {
                        WizardOptionRadioButton oRB = (WizardOptionRadioButton)oOpt;
                        if (oRB.Item.Value ==value)
                        {
                            oRB.Checked = true;
                        }
                        // A null or empty value clears the selection by unchecking every checked
                        // button.
                        if (string.IsNullOrEmpty(value))
                        {
                            if (oRB.Checked)
                                oRB.Checked = false;
                        }
                    }
                }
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
        /// Docking runs from the last-added control backward, so flowOptions takes the top edge and
        /// groupBox1 fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.flowOptions = new FlowLayoutPanel();
            this.lblDescription = new Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lblDescription);
            this.groupBox1.Dock = DockStyle.Fill;
            this.groupBox1.Location = new Point(10, 10);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new Padding(20, 10, 3, 3);
            this.groupBox1.Size = new Size(362, 175);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Description";
            // 
            // flowOptions
            // 
            this.flowOptions.AutoSize = true;
            this.flowOptions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flowOptions.Dock = DockStyle.Top;
            this.flowOptions.Location = new Point(10, 10);
            this.flowOptions.Name = "flowOptions";
            this.flowOptions.Size = new Size(362, 0);
            this.flowOptions.TabIndex = 1;
            this.flowOptions.ClientSizeChanged += new System.EventHandler(this.flowOptions_ClientSizeChanged);
            // 
            // lblDescription
            // 
            this.lblDescription.Dock = DockStyle.Fill;
            this.lblDescription.Location = new Point(20, 23);
            this.lblDescription.Margin = new Padding(3, 10, 3, 3);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new Size(339, 149);
            this.lblDescription.TabIndex = 0;
            this.lblDescription.Text = "Description";
            // 
            // WizardOptions
            // 
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.flowOptions);
            this.Name = "WizardOptions";
            this.Padding = new Padding(10);
            this.Size = new Size(382, 195);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    class WizardOptionsFinishSet : WizardOptions
    {
        public WizardOptionsFinishSet() : base()
        {
            
        }
        public void InitFinishSet()
        {
            // Clearing first lets InitFinishSet run again without duplicating the options.
            Items.Clear();
            Items.Add(new WizardOptionItem("wizSetEndFinish", "wizSetEndFinishDesc"));
            Items.Add(new WizardOptionItem("wizSetEndRank", "wizSetEndRankDesc"));
            Items.Add(new WizardOptionItem("wizSetEndFilter", "wizSetEndFilterDesc"));
            Items.Add(new WizardOptionItem("wizSetEndSort", "wizSetEndSortDesc"));
            // Preselects the option with this Value; it comes after the Adds so that its button
            // already exists.
            SelectedItem = "wizSetEndFinish";
        }
    }
}
