using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A text box that displays the current page number in the pagination 
    /// dialogue. Allows the user to enter a new page number.
    /// </summary>
    public class PagingTextBox : NumericTextBox
    {
        /// <summary>
        /// The background color to set when the
        /// input box has input focus.
        /// </summary>
        private Color _highBgColor;
        /// <summary>
        /// The standard background color to return to
        /// after focus has been lost.
        /// </summary>
        private Color _stdBgColor;

        /// <summary>
        /// Flag to prevent overwriting of the standard background color
        /// when performing a temporary color change.
        /// </summary>
        private bool _settingBgColor;

        private IButtonControl _accept, _cancel;
        /// <summary>
        /// Both values are zero-based internally; the text shows the page number plus one.
        /// </summary>
        private int _pageCount;
        private int _currentPage;

        public PagingTextBox() : base()
        {
            // Only whole numbers are accepted as page numbers.
            base.IntegersOnly = true;
            this._settingBgColor = false;
            this._highBgColor = Color.AliceBlue;
            this._stdBgColor = this.BackColor;
            this.TextAlign = HorizontalAlignment.Left;
            AcceptsReturn = true;
            SetupPageDescription();
        }

        [DefaultValue(0)]
        public int PageCount
        {
            get
            {
                return _pageCount;
            }
            set
            {
                _pageCount = value;
                SetupPageDescription();
            }
        }

        [DefaultValue(0)]
        public int CurrentPage
        {
            get
            {
                return _currentPage;
            }
            set
            {
                // The text is refreshed on every set, but the event fires only when the page
                // actually changes.
                bool wasChanged = _currentPage != value;
                _currentPage = value;
                SetupPageDescription();
                if (wasChanged)
                {
                    OnCurrentPageChange();
                }
            }
        }
       

        public event EventHandler CurrentPageChange;

        protected void OnCurrentPageChange()
        {
            if (CurrentPageChange != null)
                CurrentPageChange(this, EventArgs.Empty);
        }

        /// <summary>
        /// Alters the text displayed in the input box to
        /// denote the current page number and how many pages
        /// in total.
        /// </summary>
        public void SetupPageDescription()
        {
            // Example: CurrentPage 0 with PageCount 5 shows page 1 of 5. With PageCount 0 the raw
            // value is shown, giving 0 of 0.
            int currentPage = PageCount == 0 ? CurrentPage : CurrentPage + 1;
            Text = string.Format(
                TextResources.GetString("pageXofY"),
                currentPage, PageCount);
        }

        /// <summary>
        /// While editing, only the bare one-based number is shown, e.g. "3" for CurrentPage 2, so
        /// the user can type over it.
        /// </summary>
        public void SetupCurrentPageDescription()
        {
            Text = (CurrentPage + 1).ToString();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            // Only outside changes update the remembered colour. The temporary focus highlight
            // sets _settingBgColor so it is not remembered.
            if (!_settingBgColor)
            {
                _stdBgColor = base.BackColor;
            }
            base.OnBackColorChanged(e);
        }

        /// <summary>
        /// Return submits the page number here instead of reaching the form.
        /// </summary>
        protected override bool ProcessKeyEventArgs(ref Message m)
        {
            Keys key = (Keys)m.WParam.ToInt32();
            if (key == Keys.Return)
            {
                SubmitTextboxValue();
                return true;
            }
            else
                return base.ProcessKeyEventArgs(ref m);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                SubmitTextboxValue();
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                e.Handled = true;
                SubmitTextboxValue();
            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Deal with the return key being pressed. Validates and then moves onto
        /// updating the display.
        /// </summary>
        private void SubmitTextboxValue()
        {
            // Validation is run directly because pressing Return does not move focus away.
            CancelEventArgs cancelEvent = new CancelEventArgs();
            base.OnValidating(cancelEvent);
            if (!cancelEvent.Cancel)
            {
                // Passing true keeps the highlight and leaves the form buttons detached, since
                // focus stays in the box.
                PostValidate(true);
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            try
            {
                _settingBgColor = true;
                base.BackColor = _highBgColor;
            }
            finally
            {
                _settingBgColor = false;
            }

            SetupCurrentPageDescription();
            HighlightAll();
            
            Form parent = FindForm();
            if (parent != null)
            {
                // The form's accept and cancel buttons are detached while editing, so Return and
                // Escape stay in this box. They are restored in PostValidate(false).
                _accept = parent.AcceptButton;
                _cancel = parent.CancelButton;
                parent.AcceptButton = null;
                parent.CancelButton = null;
            }
            base.OnEnter(e);
        }

        public void HighlightAll()
        {
            base.SelectionStart = 0;
            base.SelectionLength = base.Text.Length;            
        }

        protected override void OnValidated(EventArgs e)
        {
            PostValidate(false);
            base.OnValidated(e);
        }

        /// <summary>
        /// When a new value has been validated, makes any updates
        /// to the control. Numbers are the indices of pages in the page range control.
        /// </summary>
        /// <param name="fromReturnKey">true if the return key has been pressed and validated</param>
        private void PostValidate(bool fromReturnKey)
        {
            if (!fromReturnKey)
            {
                try
                {
                    _settingBgColor = true;
                    base.BackColor = _stdBgColor;
                }
                finally
                {
                    _settingBgColor = false;
                }
            }
            // The typed number is one-based: "3" gives index 2. Empty text gives -1, and values
            // outside 1..PageCount leave the page unchanged; the text then reverts to the current
            // page.
            int newPage = (ValueInteger ?? 0) - 1;
            if (newPage > -1 && newPage < PageCount)
            {
                CurrentPage = newPage;
            }
            SetupPageDescription();
            HighlightAll();

            if (!fromReturnKey)
            {
                Form f = FindForm();
                if (f != null)
                {
                    f.AcceptButton = _accept;
                    f.CancelButton = _cancel;
                }
            }
        }

        /// <summary>
        /// Property hidden to prevent designer code interfering with the
        /// page settings.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public new String Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                base.Text = value;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public new decimal? ValueDecimal
        {
            get
            {
                return base.ValueDecimal;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public new double? ValueDouble
        {
            get
            {
                return base.ValueDouble;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public new int? ValueInteger
        {
            get
            {
                return base.ValueInteger;
            }
        }
    }
}
