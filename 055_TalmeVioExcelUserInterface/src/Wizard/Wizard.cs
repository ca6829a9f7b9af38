using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Wizard
{
    /// <summary>
    /// Hosts WizardPages one at a time with Back / Next (Finish on the last page) / Cancel buttons.
    /// A page's CloseFromNext handler may set e.Page to choose another page, or its own page to
    /// stay. Next on the last page only raises CloseFromNext: the form closes itself.
    /// </summary>
    public class Wizard : UserControl
    {
        private readonly Panel _buttons = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        private readonly Button _back = new Button { Text = "< Back", Width = 80 };
        private readonly Button _next = new Button { Text = "Next >", Width = 80 };
        private readonly Button _cancel = new Button { Text = "Cancel", Width = 80 };
        private int _pageIndex = -1;

        public Wizard()
        {
            _buttons.Controls.AddRange(new Control[] { _back, _next, _cancel });
            _buttons.Resize += (s, e) => LayoutButtons();
            _back.Click += (s, e) => Back();
            _next.Click += (s, e) => Next();
            _cancel.Click += (s, e) => { if (FindForm() is Form f) { f.DialogResult = DialogResult.Cancel; f.Close(); } };
            Controls.Add(_buttons);
        }

        public List<WizardPage> Pages { get; } = new List<WizardPage>();

        public WizardPage Page => _pageIndex >= 0 && _pageIndex < Pages.Count ? Pages[_pageIndex] : null;

        public int PageIndex
        {
            get => _pageIndex;
            set => ActivatePage(value);
        }

        public void Next()
        {
            if (Page == null)
                return;
            var e = new PageEventArgs(_pageIndex + 1 < Pages.Count ? Pages[_pageIndex + 1] : null);
            Page.OnCloseFromNext(e);
            if (e.Page != null && Pages.Contains(e.Page))
                ActivatePage(Pages.IndexOf(e.Page));
        }

        public void Back()
        {
            if (Page == null || _pageIndex == 0)
                return;
            ActivatePage(_pageIndex - 1);
        }

        private void ActivatePage(int index)
        {
            if (index < 0 || index >= Pages.Count)
                return;
            _pageIndex = index;
            foreach (var page in Controls.OfType<WizardPage>())
                page.Visible = page == Pages[index];
            _back.Enabled = index > 0;
            _next.Text = index == Pages.Count - 1 || Pages[index].IsFinishPage ? "Finish" : "Next >";
        }

        private void LayoutButtons()
        {
            _cancel.Location = new System.Drawing.Point(_buttons.Width - _cancel.Width - 8, 8);
            _next.Location = new System.Drawing.Point(_cancel.Left - _next.Width - 8, 8);
            _back.Location = new System.Drawing.Point(_next.Left - _back.Width, 8);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Docked last in z-order, so the button strip is laid out before the filling pages.
            _buttons.SendToBack();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ActivatePage(Math.Max(0, Math.Min(_pageIndex, Pages.Count - 1)));
        }
    }

    /// <summary>
    /// One page of a Wizard.
    /// </summary>
    public class WizardPage : Panel
    {
        /// <summary>Shows Finish instead of Next on this page.</summary>
        public bool IsFinishPage { get; set; }

        public event PageEventHandler CloseFromNext;

        protected internal virtual void OnCloseFromNext(PageEventArgs e) => CloseFromNext?.Invoke(this, e);
    }
}
