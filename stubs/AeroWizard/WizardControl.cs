// Stand-in for AeroWizard's WizardControl, WizardPage and WizardPageConfirmEventArgs, built on WinForms
// UserControl and Panel: a title, one page shown at a time, and Back / Next (Finish) / Cancel buttons.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AeroWizard
{
	public class WizardPageConfirmEventArgs : CancelEventArgs
	{
		public WizardPageConfirmEventArgs(WizardPage page) { Page = page; }
		public WizardPage Page { get; private set; }
	}

	public class WizardPage : Panel
	{
		bool _allowNext = true, _allowBack = true, _allowCancel = true;

		public WizardPage() { Dock = DockStyle.Fill; }

		/// <summary>Raised when Next or Finish is pressed on this page; cancelling it keeps the page.</summary>
		public event EventHandler<WizardPageConfirmEventArgs> Commit;

		public WizardPage NextPage { get; set; }
		public bool IsFinishPage { get; set; }
		public bool AllowNext { get { return _allowNext; } set { _allowNext = value; Owner?.UpdateButtons(); } }
		public bool AllowBack { get { return _allowBack; } set { _allowBack = value; Owner?.UpdateButtons(); } }
		public bool AllowCancel { get { return _allowCancel; } set { _allowCancel = value; Owner?.UpdateButtons(); } }
		internal WizardControl Owner { get; set; }

		internal bool CommitPage()
		{
			var e = new WizardPageConfirmEventArgs(this);
			Commit?.Invoke(this, e);
			return !e.Cancel;
		}
	}

	public class WizardPageCollection : Collection<WizardPage>
	{
		readonly WizardControl _owner;
		internal WizardPageCollection(WizardControl owner) { _owner = owner; }

		protected override void InsertItem(int index, WizardPage item)
		{
			base.InsertItem(index, item);
			_owner.PageAdded(item);
		}
	}

	public class WizardControl : UserControl, ISupportInitialize
	{
		readonly Label _title = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font(SystemFonts.CaptionFont.FontFamily, 12F), TextAlign = ContentAlignment.MiddleLeft };
		readonly Panel _content = new Panel { Dock = DockStyle.Fill };
		readonly FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
		readonly Button _back = new Button { Text = "< Back" }, _next = new Button { Text = "Next >" }, _cancel = new Button { Text = "Cancel" };
		readonly System.Collections.Generic.Stack<WizardPage> _history = new System.Collections.Generic.Stack<WizardPage>();
		WizardPage _selected;

		public WizardControl()
		{
			Pages = new WizardPageCollection(this);
			_buttons.Controls.AddRange(new Control[] { _cancel, _next, _back });
			Controls.Add(_content);
			Controls.Add(_buttons);
			Controls.Add(_title);
			_next.Click += (s, e) => Next();
			_back.Click += (s, e) => PreviousPage();
			// Cancel closes the form at once, whereas AeroWizard first raises its Cancelling
			// event, which can stop the close.
			_cancel.Click += (s, e) => CloseForm(DialogResult.Cancel);
		}

		public WizardPageCollection Pages { get; private set; }
		public string Title { get { return _title.Text; } set { _title.Text = value; } }
		/// <summary>
		/// TitleIcon and ShowProgressInTaskbarIcon are only stored here, whereas AeroWizard draws
		/// the icon in its title area and shows progress on the taskbar button.
		/// </summary>
		public Icon TitleIcon { get; set; }
		public bool ShowProgressInTaskbarIcon { get; set; }
		public WizardPage SelectedPage { get { return _selected; } }

		public event EventHandler SelectedPageChanged;

		internal void PageAdded(WizardPage page)
		{
			page.Owner = this;
			page.Visible = false;
			_content.Controls.Add(page);
			if (_selected == null)
				Show(page);
		}

		/// <summary>Goes to the given page (or the one after the current), committing the current page first unless skipCommit.</summary>
		public void NextPage(WizardPage nextPage = null, bool skipCommit = false)
		{
			if (_selected != null && !skipCommit && !_selected.CommitPage())
				return;
			var target = nextPage ?? _selected?.NextPage ?? After(_selected);
			if (target == null)
				return;
			if (_selected != null)
				_history.Push(_selected);
			Show(target);
		}

		public void PreviousPage()
		{
			if (_history.Count > 0)
				Show(_history.Pop());
		}

		void Next()
		{
			// Finish commits the page and then closes the form with OK; no Finished event is
			// raised, as AeroWizard would raise one.
			if (_selected != null && (_selected.IsFinishPage || After(_selected) == null && _selected.NextPage == null))
			{
				if (_selected.CommitPage())
					CloseForm(DialogResult.OK);
				return;
			}
			NextPage();
		}

		WizardPage After(WizardPage page)
		{
			int i = page == null ? -1 : Pages.IndexOf(page);
			return i + 1 < Pages.Count ? Pages[i + 1] : null;
		}

		void Show(WizardPage page)
		{
			if (_selected != null)
				_selected.Visible = false;
			_selected = page;
			page.Visible = true;
			UpdateButtons();
			SelectedPageChanged?.Invoke(this, EventArgs.Empty);
		}

		internal void UpdateButtons()
		{
			if (_selected == null)
				return;
			_back.Enabled = _selected.AllowBack && _history.Count > 0;
			_next.Enabled = _selected.AllowNext;
			_cancel.Enabled = _selected.AllowCancel;
			_next.Text = _selected.IsFinishPage || After(_selected) == null && _selected.NextPage == null ? "Finish" : "Next >";
		}

		void CloseForm(DialogResult result)
		{
			var form = FindForm();
			if (form == null)
				return;
			form.DialogResult = result;
			form.Close();
		}

		public void BeginInit() { }
		public void EndInit() { UpdateButtons(); }
	}
}
