/*
 * Turns a ComboBox into a colour chooser whose native list is replaced by a ToolStripDropDown
 * hosting a ColourPickerDropdown. Window messages that would open the native list, and plain
 * clicks, open the hosted picker instead, and _isDroppedDown tracks whether it is showing. A pick
 * in the picker flows through the Color setter, which pushes the value back into the picker,
 * repaints this box's background and raises ColorChanged before the popup is closed. Init hands a
 * WorkbookSet to the picker, and typed keys are swallowed so the text cannot be edited.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;


namespace TalmeVio.Excel.UserInterface.Controls
{
    public class ColorPickerDDLB : ComboBox, IColorSelectionControl, ILocalisableControl
    {
        private ToolStripControlHost _treeViewHost;
        private ToolStripDropDown _dropDown;
        /// <summary>
        /// True while the hosted popup is treated as open. ShowDropDown sets it. HideDropDown, the
        /// Closed handler and a left click made while it is set all clear it. WndProc reads it to
        /// decide whether a click opens the popup.
        /// </summary>
        private bool _isDroppedDown = false;
        protected ColourPickerDropdown ColourPicker { get; private set; }
      
        private WorkbookSet _workbookSet;
        private Color _color;
        /// <summary>
        /// Kept here as well as in the picker because Init writes it to AllowNone again, so a value
        /// set before Init survives.
        /// </summary>
        private bool _showClearButton = true;
        private DragDropHelper _dragDropHelper = new DragDropHelper();

        public ColorPickerDDLB()
        {
            this.DropDownStyle = ComboBoxStyle.DropDown;
            // Enlarges the inherited height by half, so 106 becomes 159. ShowDropDown sizes the
            // hosted picker from this value instead of letting a native list use it.
            this.DropDownHeight = (int)(this.DropDownHeight * 1.5);

            this.ColourPicker = new ColourPickerDropdown();
            this.ColourPicker.BorderStyle = BorderStyle.Fixed3D;
            this.ColourPicker.AfterSelect += new EventHandler(ColourPicker_AfterSelect);
            this.ColourPicker.ColourCleared += new EventHandler(OnColourCleared);

            // Wrapping the picker in a ToolStripControlHost lets a ToolStripDropDown show it as a
            // popup under the box. Zero margins and padding plus the borderless renderer keep the
            // popup edge flush with the picker's own 3D border.
            this._treeViewHost = new ToolStripControlHost(this.ColourPicker);
            this._treeViewHost.Margin = Padding.Empty;

            this._dropDown = new ToolStripDropDown();
            this._dropDown.Padding = Padding.Empty;
            this._dropDown.Renderer = new BorderlessToolStripRenderer();
            // Tag points back at the owning combo so code holding only the popup can reach it.
            this._dropDown.Tag = this;

            this._dropDown.Items.Add(this._treeViewHost);
            // Closed keeps _isDroppedDown in step when the popup closes by itself, and Closing is
            // vetoed while the picker has a nested popup open.
            this._dropDown.Closed += new ToolStripDropDownClosedEventHandler(this._dropDown_Closed);
            this._dropDown.GotFocus += new EventHandler(this._dropDown_GotFocus);
            this._dropDown.Closing += new ToolStripDropDownClosingEventHandler(_dropDown_Closing);
        }

        void ILocalisableControl.LocaliseControl()
        {
            if (ColourPicker != null)
            {
                BaseForm.UpdateControl(ColourPicker);
            }
        }

        private void _dropDown_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // While the picker has its own popup showing, the close is cancelled so the host stays
            // open under it. HideDropDown applies the same test.
            if (ColourPicker.PopupShowing)
            {
                e.Cancel = true;
            }
        }

        private void ColourPicker_AfterSelect(object sender, EventArgs e)
        {
            // Going through the Color setter instead of the field makes the box repaint and raises
            // ColorChanged before the popup closes.
            this.Color = this.ColourPicker.Colour;

            HideDropDown();
        }

        public void Init(WorkbookSet workbookSet)
        {
            this._workbookSet = workbookSet;
            this.ColourPicker.Init(this._workbookSet);
            this.ColourPicker.AllowNone = _showClearButton;
        }

        public Color Color
        {
            get { return _color; }

            set
            {
                // Every assignment, even of an unchanged colour, updates the picker, repaints and
                // raises ColorChanged. A ColorChanged handler that sets Color again
                // unconditionally would therefore re-enter itself.
                this._color = value;
                this.ColourPicker.Colour = value;
                this.ColourPicker.UpdateColours();
                this.DrawImage();
                this.OnColorChanged();

            }
        }

        [System.ComponentModel.DefaultValue(true)]
        public bool ShowClearButton
        {
            get
            {
                return _showClearButton;
            }
            set
            {
                _showClearButton = value;
                if (this.ColourPicker != null)
                {
                    this.ColourPicker.AllowNone = value;
                }
            }
        }

        public void SetClearButtonCaption(string caption)
        {
            this.ColourPicker.SetClearButtonCaption(caption);
        }

        public event EventHandler ColorChanged;

        protected virtual void OnColorChanged()
        {
            if (ColorChanged != null)
            {
                ColorChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ColourCleared;

        private void OnColourCleared(object sender, EventArgs e)
        {
            OnColourCleared();
        }

        protected virtual void OnColourCleared()
        {
            if (ColourCleared != null)
            {
                ColourCleared(this, EventArgs.Empty);
            }
        }

        private void DrawImage()
        {
            // Fully transparent and empty colours both become Color.Empty, which returns BackColor
            // to its default. A partly transparent colour is made opaque, so ARGB(128, 200, 0, 0)
            // becomes ARGB(255, 200, 0, 0), because the control does not accept a translucent
            // BackColor.
            Color drawColor = (DrawingExtensions.EqualsArgb(Color, Color.Transparent) || DrawingExtensions.EqualsArgb(Color, Color.Empty)) ? Color.Empty : Color;
            if (drawColor.A > 0 && drawColor.A < 255)
            {
                drawColor = Color.FromArgb(255, drawColor);
            }
            this.BackColor = drawColor;
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            this.Color = NoneColor;
            OnColourCleared();
        }

        public Color NoneColor
        {
            set
            {
                this.ColourPicker.NoneColor = value;
            }
            get
            {
                return this.ColourPicker.NoneColor;
            }
        }




        public void ShowDropDown()
        {
            // Does nothing when disabled. The host is resized on each open so changes to
            // DropDownWidth or DropDownHeight take effect. The popup is placed at the box's left
            // edge, Height pixels below its top.
            if (this._dropDown != null && this.Enabled)
            {
                this._treeViewHost.Width = this.DropDownWidth;
                this._treeViewHost.Height = this.DropDownHeight;

                this._dropDown.Show(this, 0, this.Height);

                _isDroppedDown = true;

                this.ColourPicker.Dropped();
            }
        }

        public void HideDropDown()
        {
            // Skipped while the picker's own popup is showing, and in that case _isDroppedDown
            // also stays true.
            if (this._dropDown != null && this.ColourPicker != null && !this.ColourPicker.PopupShowing)
            {
                this._dropDown.Close();

                _isDroppedDown = false;
            }
        }

        /// <summary>
        /// Returns the upper 16 bits of a message parameter, so 0x00070000 gives 7, the
        /// CBN_DROPDOWN notification code.
        /// </summary>
        public static int HIWORD(int n)
        {
            return (n >> 16) & 0xffff;
        }

        const int WM_USER = 0x0400;
        /// <summary>
        /// Reflected messages arrive offset by 0x2000, so a reflected WM_COMMAND is 0x2111.
        /// </summary>
        const int WM_REFLECT = WM_USER + 0x1c00;
        const int WM_COMMAND = 0x0111;
        const int CBN_DROPDOWN = 7;
        const int WM_LBUTTONDOWN = 0x0201;


        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // A reflected CBN_DROPDOWN and a left button press open the hosted popup instead, and
            // neither reaches base.WndProc, so the native list never opens. A press while the
            // popup is marked open only clears the flag, letting the next press open it again.
            if (m.Msg == (WM_REFLECT + WM_COMMAND) && (HIWORD(m.WParam.ToInt32()) == CBN_DROPDOWN))
            {
                if (!_isDroppedDown)
                {
                    ShowDropDown();
                }
            }
            else if (m.Msg == WM_LBUTTONDOWN)
            {
                if (!_isDroppedDown)
                {
                    ShowDropDown();
                }
                else
                {
                    _isDroppedDown = false;
                }
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        void _dropDown_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _isDroppedDown = false;
        }

        void _dropDown_GotFocus(object sender, EventArgs e)
        {
            // If focus lands on the popup while it is not marked open, it is handed back to the
            // owning form.
            if (!_isDroppedDown)
            {
                Form f = this.FindForm();
                if (f != null)
                {
                    f.Select();
                }
            }
        }

        #region Mouse Handling
        [System.ComponentModel.DefaultValue(false)]
        public bool AllowDrag
        {
            get;
            set;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            HandleMouseDown(this, e);
        }

        private void HandleMouseDown(object sender, MouseEventArgs e)
        {
            if (AllowDrag)
            {
                this._dragDropHelper.RegisterMouseDown(e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            HandleMouseMove(this, e);
        }
        private void HandleMouseMove(object sender, MouseEventArgs e)
        {
            // A drag begins only after the helper has seen a press and enough movement. The data
            // carries this control itself, with a Move effect.
            if (this._dragDropHelper.ShouldDragOnMouseMove(e))
            {
                if (AllowDrag)
                {
                    this.DoDragDrop(new DataObject(this), System.Windows.Forms.DragDropEffects.Move);
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            HandleMouseUp(this, e);
        }

        private void HandleMouseUp(object sender, MouseEventArgs e)
        {
            if (AllowDrag)
            {
                this._dragDropHelper.RegisterMouseUp(e);
            }
        }
        #endregion

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Every key press is marked handled and base is not called, so nothing can be typed
            // into the text portion.
            e.Handled = true;
        }

        protected override void OnClick(EventArgs e)
        {
            // Clearing the text selection keeps the box from showing highlighted text. Because
            // base.OnClick is not called, Click subscribers are not raised.
            Select(0, 0);

            this.ShowDropDown();
        }


        [System.ComponentModel.DefaultValue(false)]
        [System.ComponentModel.Browsable(true)]
        public bool HasTransparency
        {
            get
            {
                // Passes straight through to the picker, with no backing field here.
                return this.ColourPicker.HasTransparency;
            }
            set
            {
                this.ColourPicker.HasTransparency = value;
            }
        }
    }
}
