using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// Holds either a worksheet range or a list choice. _isRange decides which one SelectedItem
    /// returns.
    /// </summary>
    public class ExcelRangeComboPicker : ExcelRangePicker
    {
        //The combo and range boxes are mutually exlusive - you either enter a range or a combo value
        //so need to know which one is selected so it can be used.
        private bool _isRange = false; 

        public ExcelRangeComboPicker()
        {
            InitializeComponent();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ComboBox Combo
        {
            get { return this.cboSelection; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override string TypedText
        {
            // Reads the combo's text, but writes the value to both the base picker and the combo.
            get { return this.cboSelection.Text; }
            set { 
                base.TypedText = value;
                this.cboSelection.Text = value;
            }
        }

        /// <summary>
        /// Set the selected item.  May be a Range or any other sort of object.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object SelectedItem
        {
            get { return GetSelectedItem(); }
            set { SetSelectedItem(value); }
        }

        /// <summary>
        /// A Range value switches to range mode. Any other value, including null, switches to list
        /// mode.
        /// </summary>
        private void SetSelectedItem(object value)
        {
            if(value is Model.Range)
            {
                _isRange = true;
                this.SetSelection((Model.Range)value);
            }
            else
            {
                _isRange = false;
                this.cboSelection.SelectedItem = value;
            }
        }

        /// <summary>
        /// In range mode this returns SelectionRange even when it is null, and never falls back to
        /// the list item.
        /// </summary>
        private object GetSelectedItem()
        {
            return _isRange ? this.SelectionRange as object : this.cboSelection.SelectedItem;
        }

        protected override void OnRangeSelected(EventArgs e)
        {
            // Set before the base event is raised so that its handlers already see the range from
            // SelectedItem.
            _isRange = true;
            base.OnRangeSelected(e);
            this.OnSelectionChanged(e);
        }

        private void cboSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            _isRange = false;

            this.OnSelectionChanged(e);
        }

        /// <summary>
        /// Typing a valid address switches to range mode. Other text never switches back; only
        /// choosing a list item does.
        /// </summary>
        private void cboSelection_TextChanged(object sender, EventArgs e)
        {
            if (this.CheckTypedAddress(this.cboSelection.Text))
            {
                _isRange = true;
            }
        }

        public event EventHandler SelectionChanged;

        protected virtual void OnSelectionChanged(EventArgs e)
        {
            // Make a temporary copy of the event to avoid a race condition
            // if the last subscriber is unsubscribing
            var tempEvent = SelectionChanged;
            // Event will be null if there are no subscribers
            if (tempEvent != null)
                tempEvent(this, e);
        }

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

		#region Component Designer generated code
		private void InitializeComponent()
		{
            this.cboSelection = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // cboSelection
            // 
            this.cboSelection.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) 
                | AnchorStyles.Right)); //needed for docking to work in an Excel custom task pane - don't know why
            this.cboSelection.FormattingEnabled = true;
            this.cboSelection.Location = new System.Drawing.Point(0, 0);
            this.cboSelection.Name = "cboSelection";
            this.cboSelection.Size = new System.Drawing.Size(281, 21);
            this.cboSelection.TabIndex = 2;
            this.cboSelection.SelectedIndexChanged += new System.EventHandler(this.cboSelection_SelectedIndexChanged);
            this.cboSelection.TextChanged += new System.EventHandler(this.cboSelection_TextChanged);
            // 
            // ExcelRangeComboPicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cboSelection);
            this.Name = "ExcelRangeComboPicker";
            this.Controls.SetChildIndex(this.txtAddress, 0); //change the tab order so the range text edit is first
            this.Controls.SetChildIndex(this.cboSelection, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion


        #region Fields        

        private System.Windows.Forms.ComboBox cboSelection;
        private System.ComponentModel.IContainer components = null;

        #endregion Fields
    }
}
