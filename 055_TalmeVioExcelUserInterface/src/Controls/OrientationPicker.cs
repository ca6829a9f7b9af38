/*
 * Lets the user pick a text rotation angle from five preset values (90, 45, 0, -45, -90), each
 * shown with an image in a drop-down list. The current angle appears as text on a toolstrip
 * drop-down button. Both the button docked beside it and a click on the toolstrip open the list.
 * Picking an entry sets Angle from the item's Tag, which updates the shown text and raises
 * AngleChanged.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Properties;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class OrientationPicker : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Backing value for Angle. It is not limited to the preset values, because the setter
        /// accepts any int.
        /// </summary>
        private int _angle;

        private System.Windows.Forms.Button _dropdownButton;
        private BaseToolStrip _toolstrip;
        private System.Windows.Forms.ToolStripDropDownButton _mainDropdown;
        private System.ComponentModel.IContainer components = null;

        public OrientationPicker()
        {
            InitializeComponent();
            PopulateDropdown();
        }

        [DefaultValue(0)]
        public int Angle
        {
            get
            {
                return _angle;
            }
            set
            {
                // There is no equality check, so assigning the same value still raises
                // AngleChanged.
                _angle = value;
                _mainDropdown.Text = _angle.ToString();
                OnAngleChanged(EventArgs.Empty);
            }
        }

        private void PopulateDropdown()
        {
            _mainDropdown.DropDownItems.Clear();
            _mainDropdown.DropDownItems.AddRange(
                            new ToolStripItem[]
                            {
                                CreateDropDownItem(90, Properties.Resources.Orientation_90),
                                CreateDropDownItem(45, Properties.Resources.Orientation_45),
                                CreateDropDownItem(0, Properties.Resources.Orientation_0),
                                CreateDropDownItem(-45, Properties.Resources.Orientation_Minus45),
                                CreateDropDownItem(-90, Properties.Resources.Orientation_Minus90)
                            });
        }

        private ToolStripButton CreateDropDownItem(int angle, System.Drawing.Image img)
        {
            // The angle is stored in Tag as a boxed int, which ToolStripButton_Click unboxes. Each
            // item has a fixed 77 by 45 size, with its image left-aligned and unscaled.
            ToolStripButton retVal = new ToolStripButton(angle.ToString(), img, ToolStripButton_Click)
            {
                ImageScaling = ToolStripItemImageScaling.None,
                ImageAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Tag = angle,
                AutoSize = false,
                Size = new System.Drawing.Size(77, 45)
            };
            return retVal;
        }

        private void ToolStripButton_Click(object sender, EventArgs e)
        {
            // Senders that are not toolstrip buttons are ignored.
            ToolStripButton btn = sender as ToolStripButton;
            if (btn == null)
            {
                return;
            }
            Angle = (int)btn.Tag;
        }

        private void _dropdownButton_Click(object sender, EventArgs e)
        {
            _mainDropdown.ShowDropDown();
        }

        private void _toolstrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            _mainDropdown.ShowDropDown();
        }

        public event EventHandler AngleChanged;
        protected virtual void OnAngleChanged(EventArgs e)
        {
            // The delegate is copied to a local before the null check, so a handler removed
            // between the check and the call cannot cause a null invocation.
            EventHandler handler = AngleChanged;
            if (handler != null)
            {
                handler(this, e);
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
        /// Builds the child controls: the button docked right, the toolstrip filling the rest, and
        /// the main drop-down starting at the text "0" with its arrow hidden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OrientationPicker));
            this._dropdownButton = new System.Windows.Forms.Button();
            this._toolstrip = new TalmeVio.Excel.UserInterface.BaseToolStrip();
            this._mainDropdown = new System.Windows.Forms.ToolStripDropDownButton();
            this._toolstrip.SuspendLayout();
            this.SuspendLayout();
            // _dropdownButton
            this._dropdownButton.Dock = System.Windows.Forms.DockStyle.Right;
            this._dropdownButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.dropdown;
            this._dropdownButton.Location = new System.Drawing.Point(49, 0);
            this._dropdownButton.Name = "_dropdownButton";
            this._dropdownButton.Size = new System.Drawing.Size(21, 19);
            this._dropdownButton.TabIndex = 5;
            this._dropdownButton.UseVisualStyleBackColor = true;
            this._dropdownButton.Click += new System.EventHandler(this._dropdownButton_Click);
            // _toolstrip
            this._toolstrip.BackColor = System.Drawing.SystemColors.Window;
            this._toolstrip.Dock = System.Windows.Forms.DockStyle.Fill;
            this._toolstrip.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._toolstrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolstrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._mainDropdown});
            this._toolstrip.Location = new System.Drawing.Point(0, 0);
            this._toolstrip.Name = "_toolstrip";
            this._toolstrip.Size = new System.Drawing.Size(70, 19);
            this._toolstrip.TabIndex = 6;
            this._toolstrip.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this._toolstrip_ItemClicked);
            // _mainDropdown
            this._mainDropdown.AutoSize = false;
            this._mainDropdown.AutoToolTip = false;
            this._mainDropdown.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this._mainDropdown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this._mainDropdown.Image = ((System.Drawing.Image)(resources.GetObject("_mainDropdown.Image")));
            this._mainDropdown.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._mainDropdown.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this._mainDropdown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._mainDropdown.Margin = new System.Windows.Forms.Padding(0);
            this._mainDropdown.Name = "_mainDropdown";
            this._mainDropdown.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this._mainDropdown.ShowDropDownArrow = false;
            this._mainDropdown.Size = new System.Drawing.Size(50, 19);
            this._mainDropdown.Text = "0";
            this._mainDropdown.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // OrientationPicker
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this._dropdownButton);
            this.Controls.Add(this._toolstrip);
            this.Name = "OrientationPicker";
            this.Size = new System.Drawing.Size(70, 19);
            this._toolstrip.ResumeLayout(false);
            this._toolstrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
