/*
 * An Excel task pane, exposed to COM, that shows the comments a comments web server holds for the
 * published workbook, filtered by the view picked in cboView, and lets the user post a new comment
 * tagged with the active sheet and chosen parameter cells. InitCommentsPane must run first, since
 * it stores the WorkbookSet that every refresh and post reads. UpdateComments re-reads the current
 * workbook and active sheet into _book and _sheet, which the visibility filter and the link-click
 * handler then use. The refresh button, a view change and a post all lead into UpdateComments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using System.Linq;
using TalmeVio.WebServiceClient.Repository;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes.Comments;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Properties;
using System.Runtime.InteropServices;
using TalmeVio.Resources;
using WorkbookComments = TalmeVio.Model.WorkbookComments;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	/// <summary>
	/// Exposed to COM under a fixed Guid and ProgId with no generated class interface, so COM
	/// callers reach it only through ICommentsPane.
	/// </summary>
	[ComVisible(true), Guid("255A7949-11B0-4535-902B-FD6673081C17"), ProgId("TalmeVio.Excel.UserInterface.CommentsPane"),
	ClassInterface(ClassInterfaceType.None), ComDefaultInterface(typeof(ICommentsPane))]
	public class CommentsPane : CustomTaskPaneBase, ICommentsPane
	{
		public override void Initialise(int dockPosition)
		{
			base.Initialise(dockPosition);

			// InitializeComponent has to come before UpdateControls, because Controls holds
			// nothing until the designer code adds splitContainer2.
			InitializeComponent();
			BaseForm.UpdateControls(Controls);
		}

		/// <summary>
		/// Set by UpdateComments and butPost_Click; commentControl_CommentLinkClicked uses whatever
		/// the last of these stored.
		/// </summary>
		private Workbook _book;
		private Worksheet _sheet;
		private WorkbookSet _wbs;

		public CommentsPane()
		{
		}

		/// <summary>
		/// _wbs is stored before the combo is filled because selecting MyComments can raise
		/// SelectedIndexChanged, which calls UpdateComments and reads _wbs. Each label comes from
		/// the TextResources key "CommentView" plus the enum name.
		/// </summary>
		public void InitCommentsPane(WorkbookSet wbs)
		{
			_wbs = wbs;

			cboView.Items.Clear();

			foreach (object enm in System.Enum.GetValues(typeof(WorkbookComments.CommentViewType)))
			{
				var item = DropDownWrapperItemHelper.Create((WorkbookComments.CommentViewType)enm, TextResources.GetString("CommentView" + enm.ToString()));
				cboView.Items.Add(item);
			}
			DropDownWrapperItemHelper.SetSelectedItem(cboView.ComboBox, WorkbookComments.CommentViewType.MyComments);


		}
		
		public override void Clear()
		{
		}

		private void button1_Click(object sender, EventArgs e)
		{
			UpdateComments();
		}

		/// <summary>
		/// True while UpdateComments runs, so a SelectedIndexChanged raised during a refresh does
		/// not start a nested one.
		/// </summary>
		private bool _inUpdateComments = false;
		public void UpdateComments()
		{
			_inUpdateComments = true;
			try
			{
				_book = _wbs.GetWorkbook();
				_sheet = _book.ActiveWorksheet as Worksheet;

				// Comments are shown and posting is enabled only when the workbook has both a
				// published path and a comments server; otherwise the list and tags are cleared
				// and posting is disabled.
				if (!String.IsNullOrEmpty(_book.PublishedPath) && !String.IsNullOrEmpty(_book.CommentsWebServer))
				{
					WorkbookComments.CommentViewType viewType = WorkbookComments.CommentViewType.MyComments;

					if (cboView.SelectedItem != null)
						viewType = DropDownWrapperItemHelper.GetSelectedValue<WorkbookComments.CommentViewType>(cboView.ComboBox);

					using (var proxy = WebServiceClient.GetRepositoryClient(_book.CommentsWebServer))
					{
						var list = proxy.GetWorkbookComments(_book.PublishedPath);
						// All comments for the path are fetched and then filtered here on the
						// client.
						AddComments(list.Where(comm => IsCommentVisible(viewType, comm)).ToList());
					}

					listTags.Items.Clear();
					chkSheet.Text = "Worksheet (" + _sheet.Name + ")";

					// Each valid parameter range becomes a row holding its first-cell value and
					// full address; butPost_Click reads the address back from sub-item 1.
					if (_sheet.CommentParameters != null && _sheet.CommentParameters.Count > 0)
					{
						foreach (Range range in _sheet.CommentParameters)
						{
							if (range.IsValid)
							{
								ListViewItem li = new ListViewItem(new string[] { range.ValueFromFirstCell.ToString(), range.GetAddress(true, true, true) });
								listTags.Items.Add(li);
							}
						}

						listTags.Enabled = true;
					}
					else
					{
						listTags.Enabled = false;
					}

					txtPost.Enabled = true;
					butPost.Enabled = true;
				}
				else
				{
					flowComments.Controls.ClearAndDispose();
					txtPost.Enabled = false;
					butPost.Enabled = false;
					listTags.Clear();
				}

			}
			finally
			{
				_inUpdateComments = false;
			}
		}

		/// <summary>
		/// AllComments passes everything, and ActiveSheet passes comments with no sheet or this
		/// sheet's name. MyComments also needs every parameter's current value to match as text: a
		/// parameter stored with value 5 shows only while evaluating its Item1 gives "5". Any other
		/// view returns false.
		/// </summary>
		private bool IsCommentVisible(WorkbookComments.CommentViewType viewType, WorkbookComment comm)
		{
			if (viewType == WorkbookComments.CommentViewType.AllComments)
				return true;
			else if (viewType == WorkbookComments.CommentViewType.ActiveSheet &&
						(String.IsNullOrEmpty(comm.Sheet) || comm.Sheet == _sheet.Name))
				return true;
			else if (viewType == WorkbookComments.CommentViewType.MyComments)
			{
				if ((String.IsNullOrEmpty(comm.Sheet) || comm.Sheet == _sheet.Name)
					&& (comm.Parameters == null || comm.Parameters.Count == 0 || comm.Parameters.TrueForAll(parm => _sheet.EvaluateValue(parm.Item1).ToString() == parm.Item2.ToString())))
					return true;
			}

			return false;
		}

		private void AddComments(List<WorkbookComment> list)
		{
			// Redrawing is suspended so the panel does not repaint after each item is added.
			using (var suspender = new ControlFlowContainer.ControlUpdateSuspender(flowComments))
			{
				suspender.SuspendControlRedrawing();
				flowComments.Controls.ClearAndDispose();

				foreach (WorkbookComment comment in list.OrderByDescending(com => com.When))
				{
					var commentControl = new CommentsPaneItem(comment);
					commentControl.CommentLinkClicked += commentControl_CommentLinkClicked;
					// The width of 6 less than the client area matches
					// flowComments_ClientSizeChanged, so new and resized items line up.
					commentControl.Width = flowComments.ClientSize.Width - 6;
					flowComments.Controls.Add(commentControl);
				}
			}
		}

		public delegate void CommentLinkEventHandler(object sender, CommentEventArgs e);

		public class CommentEventArgs : EventArgs
		{
			public WorkbookComment Comment { get; private set; }
			public TalmeVio.Model.Workbook Workbook { get; private set; }

			public CommentEventArgs(WorkbookComment comment, TalmeVio.Model.Workbook book)
			{
				Comment = comment;
				Workbook = book;
			}
		}

		public event CommentLinkEventHandler CommentLinkClicked;

		/// <summary>
		/// Does nothing with no subscribers or if the sender is not a CommentsPaneItem. Otherwise
		/// it fetches the comment again from the server by CommentID and raises CommentLinkClicked
		/// with it and _book.
		/// </summary>
		private void commentControl_CommentLinkClicked(object sender, EventArgs e)
		{
			CommentLinkEventHandler handler = CommentLinkClicked;

			if (handler != null)
			{
				var commentControl = sender as CommentsPaneItem;

				if (commentControl != null)
				{
					using (var proxy = WebServiceClient.GetRepositoryClient(_book.CommentsWebServer))
					{
						WorkbookComment comment = proxy.GetWorkbookComment(commentControl.CommentID);
						handler(sender, new CommentEventArgs(comment, _book));
					}
				}
			}
		}

		private void splitContainer1_Panel1_Paint(object sender, PaintEventArgs e)
		{

		}

		/// <summary>
		/// Empty text posts nothing. The sheet name is sent only when chkSheet is checked, and each
		/// checked tag's address is evaluated again, so the posted value is the cell's current
		/// value, not the one shown in the list. The text box is cleared only after a successful
		/// post.
		/// </summary>
		private void butPost_Click(object sender, EventArgs e)
		{
			_book = _wbs.GetWorkbook();
			_sheet = _book.ActiveWorksheet as Worksheet;

			if (!String.IsNullOrEmpty(txtPost.Text))
			{
				if (!String.IsNullOrEmpty(_book.PublishedPath) && !String.IsNullOrEmpty(_book.CommentsWebServer))
				{
					using (var proxy = WebServiceClient.GetRepositoryClient(_book.CommentsWebServer))
					{
						var sheet = chkSheet.Checked ? _sheet.Name : null;

						List<Tuple<string, object>> list = new List<Tuple<string, object>>();

						foreach (ListViewItem list_params in listTags.CheckedItems)
						{
							var range = _sheet.EvaluateRange(list_params.SubItems[1].Text);
							list.Add(new Tuple<string, object>(range.GetAddress(true, true, true), range.ValueFromFirstCell));
						}

						proxy.AddWorkbookComment(_book.PublishedPath, sheet, list, txtPost.Text);
					}

					txtPost.Text = "";
				}
				UpdateComments();
			}
		}

		private void toolStripButton1_Click(object sender, EventArgs e)
		{
			UpdateComments();
		}

		/// <summary>
		/// Set while chkSheet_CheckedChanged unchecks the tags, so listTags_ItemChecked does not
		/// check the sheet box again.
		/// </summary>
		bool _inSheetChecked = false;
		/// <summary>
		/// Together with chkSheet_CheckedChanged this keeps the rule that checked tags imply a
		/// checked sheet box, so tags are never posted without a sheet name.
		/// </summary>
		private void listTags_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			if (listTags.CheckedItems.Count > 0 && !_inSheetChecked)
			{
				chkSheet.Checked = true;
			}
		}

		private void chkSheet_CheckedChanged(object sender, EventArgs e)
		{
			if (!chkSheet.Checked)
			{
				_inSheetChecked = true;

				while (listTags.CheckedItems.Count > 0)
				{
					// Index 0 is read each time because unchecking an item removes it from
					// CheckedItems.
					listTags.CheckedItems[0].Checked = false;
				}

				_inSheetChecked = false;
			}
		}

		private void flowComments_ClientSizeChanged(object sender, EventArgs e)
		{
			foreach (Control ctrl in flowComments.Controls)
				ctrl.Width = flowComments.ClientSize.Width - 6;
		}

		private void cboView_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Raised both by the user and by InitCommentsPane.
		/// </summary>
		private void cboView_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (!_inUpdateComments)
				UpdateComments();
		}


		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components = null;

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

		private void InitializeComponent()
		{
			this.splitContainer2 = new System.Windows.Forms.SplitContainer();
			this.flowComments = new System.Windows.Forms.FlowLayoutPanel();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
			this.cboView = new System.Windows.Forms.ToolStripComboBox();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.txtPost = new System.Windows.Forms.TextBox();
			this.listTags = new System.Windows.Forms.ListView();
			this.chkSheet = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.butPost = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer2
			// 
			this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer2.Location = new System.Drawing.Point(0, 0);
			this.splitContainer2.Name = "splitContainer2";
			this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer2.Panel1
			// 
			this.splitContainer2.Panel1.Controls.Add(this.flowComments);
			this.splitContainer2.Panel1.Controls.Add(this.toolStrip1);
			// 
			// splitContainer2.Panel2
			// 
			this.splitContainer2.Panel2.Controls.Add(this.splitContainer1);
			this.splitContainer2.Size = new System.Drawing.Size(416, 376);
			this.splitContainer2.SplitterDistance = 228;
			this.splitContainer2.TabIndex = 3;
			// 
			// flowComments
			// 
			this.flowComments.AutoScroll = true;
			this.flowComments.BackColor = System.Drawing.Color.White;
			this.flowComments.Dock = System.Windows.Forms.DockStyle.Fill;
			this.flowComments.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.flowComments.Location = new System.Drawing.Point(0, 25);
			this.flowComments.Name = "flowComments";
			this.flowComments.Size = new System.Drawing.Size(416, 203);
			this.flowComments.TabIndex = 4;
			this.flowComments.WrapContents = false;
			this.flowComments.ClientSizeChanged += new System.EventHandler(this.flowComments_ClientSizeChanged);
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton1,
            this.cboView});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(416, 25);
			this.toolStrip1.TabIndex = 3;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// toolStripButton1
			// 
			this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton1.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.refresh;
			this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButton1.Name = "toolStripButton1";
			this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
			this.toolStripButton1.Text = "commentsRefresh";
			this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);
			// 
			// cboView
			// 
			this.cboView.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboView.Name = "cboView";
			this.cboView.Size = new System.Drawing.Size(160, 25);
			this.cboView.SelectedIndexChanged += new System.EventHandler(this.cboView_SelectedIndexChanged);
			this.cboView.Click += new System.EventHandler(this.cboView_Click);
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.txtPost);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.listTags);
			this.splitContainer1.Panel2.Controls.Add(this.chkSheet);
			this.splitContainer1.Panel2.Controls.Add(this.label1);
			this.splitContainer1.Panel2.Controls.Add(this.butPost);
			this.splitContainer1.Size = new System.Drawing.Size(416, 144);
			this.splitContainer1.SplitterDistance = 55;
			this.splitContainer1.TabIndex = 2;
			// 
			// txtPost
			// 
			this.txtPost.AcceptsReturn = true;
			this.txtPost.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtPost.Location = new System.Drawing.Point(0, 0);
			this.txtPost.Multiline = true;
			this.txtPost.Name = "txtPost";
			this.txtPost.Size = new System.Drawing.Size(416, 55);
			this.txtPost.TabIndex = 0;
			// 
			// listTags
			// 
			this.listTags.CheckBoxes = true;
			this.listTags.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listTags.Location = new System.Drawing.Point(0, 33);
			this.listTags.Name = "listTags";
			this.listTags.Size = new System.Drawing.Size(416, 29);
			this.listTags.TabIndex = 2;
			this.listTags.UseCompatibleStateImageBehavior = false;
			this.listTags.View = System.Windows.Forms.View.List;
			this.listTags.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listTags_ItemChecked);
			// 
			// chkSheet
			// 
			this.chkSheet.AutoSize = true;
			this.chkSheet.Dock = System.Windows.Forms.DockStyle.Top;
			this.chkSheet.Location = new System.Drawing.Point(0, 16);
			this.chkSheet.Name = "chkSheet";
			this.chkSheet.Size = new System.Drawing.Size(416, 17);
			this.chkSheet.TabIndex = 4;
			this.chkSheet.Text = "Worksheet";
			this.chkSheet.UseVisualStyleBackColor = true;
			this.chkSheet.CheckedChanged += new System.EventHandler(this.chkSheet_CheckedChanged);
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Top;
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(416, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "commentTags";
			// 
			// butPost
			// 
			this.butPost.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.butPost.Location = new System.Drawing.Point(0, 62);
			this.butPost.Name = "butPost";
			this.butPost.Size = new System.Drawing.Size(416, 23);
			this.butPost.TabIndex = 1;
			this.butPost.Text = "Post";
			this.butPost.UseVisualStyleBackColor = true;
			this.butPost.Click += new System.EventHandler(this.butPost_Click);
			// 
			// CommentsPane
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer2);
			this.Name = "CommentsPane";
			this.Size = new System.Drawing.Size(416, 376);
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel1.PerformLayout();
			this.splitContainer2.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
			this.splitContainer2.ResumeLayout(false);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel1.PerformLayout();
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
		private SplitContainer splitContainer2;
		private Button butPost;
		private TextBox txtPost;
		private ToolStrip toolStrip1;
		private ToolStripButton toolStripButton1;
		private ToolStripComboBox cboView;
		private FlowLayoutPanel flowComments;
		private SplitContainer splitContainer1;
		private ListView listTags;
		private Label label1;
		private CheckBox chkSheet;
	}
}
