/*
 * Hosts the add-in's task panes inside one WinForms control exposed to COM through IContainerPane,
 * and shows one chosen pane at a time. The constructor builds the designer-made WinForms panes,
 * then wraps each pane control resolved from ServiceProvider in a WPFTaskPane host.
 * UserSettings.UseNewGridTaskPane picks the grid and dynamic chart implementations. The private
 * TaskPanes sequence is the shared list that Initialise, Clear, Dispose and the CurrentPane setter
 * walk over. Setting CurrentPane hides every pane in that list, then reveals the one GetTaskPane
 * maps to the chosen TaskPaneTypes value.
 */
namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	using TalmeVio.Excel.Model.Settings;
	using TalmeVio.Extensions;
	using TalmeVio.ViewModel;
	using TalmeVio.ViewModel.Interfaces;

	/// <summary>Container pane for all the TalmeVio custom task panes required</summary>
	[Guid("4E429D9A-B466-4BB1-83EC-219C8B77F140")]
	[ProgId("TalmeVio.Excel.UserInterface.ContainerPane")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IContainerPane))]
	[ComVisible(true)]
	public class ContainerPane : CustomTaskPaneBase, IContainerPane
	{
		/// <summary>The different possible values of the task pane</summary>
		public enum TaskPaneTypes
		{
			/// <summary>
			/// None has no case in GetTaskPane, so selecting it leaves every pane in TaskPanes
			/// hidden.
			/// </summary>
			None,
			Grid,
			SmallMultipleChart,
			SmallMultipleTableChart,
			SmallMultipleFormatting,
			DynamicChart,
			Tabular,
			Message,
			TreemapCube,
			Comments,
			ChatGPTPane,
			TableTemplate,
		}

		/// <summary>
		/// WPF hosts built by NewWpfTaskPane in the constructor; each is yielded by TaskPanes, so
		/// it is hidden, initialised, cleared and disposed with the rest.
		/// </summary>
		private WPFTaskPane newGridPane;
		private WPFTaskPane newSMCPane;
		private WPFTaskPane newTableSMCPane;
		private WPFTaskPane smcFormattingPane;
		private WPFTaskPane dynamicChartPane;
		private WPFTaskPane vueTabularPane;
		private WPFTaskPane tableTemplatePane;
		private WPFTaskPane chatGPTPane;

		/// <summary>
		/// The location and size set here are replaced once the constructor's loop docks each
		/// listed pane with DockStyle.Fill.
		/// </summary>
		private WPFTaskPane NewWpfTaskPane(ITaskPaneControl ctrl, string name, int tabIndex)
		{
			WPFTaskPane taskPane = new WPFTaskPane();
			taskPane.InitHost(ctrl);
			taskPane.Location = new Point(20, 31);
			taskPane.Name = name;
			taskPane.Size = new Size(150, 150);
			taskPane.TabIndex = tabIndex;
			Controls.Add(taskPane);

			return taskPane;
		}

		/// <summary>
		/// Set by the first Initialise call, so later calls return at once.
		/// </summary>
		private bool _inited = false;
		private TaskPaneTypes _currentPane;
		private IContainer components = null;
		/// <summary>
		/// Created in InitializeComponent; gridPane, smallMultiplePane and smallMultipleTablePane
		/// are not yielded by TaskPanes, so the constructor hides them directly and nothing in this
		/// class shows them again.
		/// </summary>
		private GridPane gridPane;
		private SmallMultiplePane smallMultiplePane;
		private SmallMultipleTablePane smallMultipleTablePane;
		private TabularPane tabularPane;
		private MessagePane messagePane;
		private TreemapCubePane treemapCubePane;
		private CommentsPane commentsPane;

		/// <summary>Initialises a new instance of the <see cref="ContainerPane"/> class.</summary>
		public ContainerPane()
		{
			this.InitializeComponent();
			if (UserSettings == null)
			{
				TalmeVio.ViewModel.ApplicationContext appContext = ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.ApplicationContext>();
				// The cast throws InvalidCastException if the application context's Settings
				// object is not a UserSettings.
				UserSettings = (UserSettings)appContext.Settings;
			}

			// GetTaskPane reads this flag again for Tabular, so changing it after construction
			// switches Tabular between vueTabularPane and tabularPane but keeps the grid and
			// dynamic chart hosts built here.
			if (UserSettings.UseNewGridTaskPane)
			{
				this.newGridPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<IGridReactPane>(), "newGridPane", 0);
				this.dynamicChartPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<IVueDynamicChartTaskPane>(), "dynamicChartPane", 1);
			}
			else
			{
				this.newGridPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<IGridTaskPane>(), "newGridPane", 0);
				this.dynamicChartPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<IDynamicChartTaskPane>(), "dynamicChartPane", 1);
			}

			// Hidden here because TaskPanes skips it and the loop below would not reach it.
			this.gridPane.Visible = false;

			this.chatGPTPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<IChatGPTPane>(), "chatGPTPane", 0);
			this.newSMCPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<ISmallMultipleTaskPane>(), "newSMCPane", 1);
			this.smallMultiplePane.Visible = false;

			this.newTableSMCPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<ITableSmallMultipleTaskPane>(), "newSMCPane", 1);
			this.smallMultipleTablePane.Visible = false;

			this.smcFormattingPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<ISmallMultipleFormattingPane>(), "SMCFormattingPane", 1);

			this.vueTabularPane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<IVueTableEditorTaskPane>(), "vueTabularPane", 0);
			this.tableTemplatePane = this.NewWpfTaskPane(ServiceProvider.Current.GetInstance<IVueTableTemplateTaskpane>(), "vueTableTemplatePane", 0);

			// Fill docking lets whichever pane is made visible take the whole container.
			foreach (CustomTaskPaneBase taskPane in this.TaskPanes)
			{
				taskPane.Visible = false;
				taskPane.Dock = DockStyle.Fill;
			}

			// _currentPane already defaults to None, so the setter returns at its equality check;
			// the loop above has already hidden the listed panes.
			this.CurrentPane = TaskPaneTypes.None;
		}

		/// <summary>Gets or sets the UserSettings</summary>
		public UserSettings UserSettings { get; set; }

		// Override to call the taskpanes
		/// <inheritdoc/>
		public override void Initialise(int dockPosition)
		{
			// Makes Initialise run once per instance, whatever dock position later calls pass.
			if (_inited)
			{
				return;
			}

			_inited = true;
			// The container initialises first, then each listed pane receives the same
			// dockPosition.
			base.Initialise(dockPosition);

			foreach (CustomTaskPaneBase taskPane in this.TaskPanes)
			{
				taskPane.Initialise(dockPosition);
			}
		}

		/// <inheritdoc/>
		public override void Clear()
		{
			// Forwards to each listed pane; CurrentPane and visibility stay as they are.
			foreach (CustomTaskPaneBase taskPane in this.TaskPanes)
			{
				taskPane.Clear();
			}
		}

		/// <summary>
		/// Yield order is the order panes are hidden, initialised, cleared and disposed; each
		/// enumeration reads the fields afresh.
		/// </summary>
		private IEnumerable<CustomTaskPaneBase> TaskPanes
		{
			get
			{
				yield return this.newGridPane;
				yield return this.newSMCPane;
				yield return this.smcFormattingPane;
				yield return this.newTableSMCPane;
				yield return this.tabularPane;
				yield return this.messagePane;
				yield return this.treemapCubePane;
				yield return this.commentsPane;
				yield return this.dynamicChartPane;
				yield return this.vueTabularPane;
				yield return this.tableTemplatePane;
				yield return this.chatGPTPane;
			}
		}

		/// <summary>Gets the GridPane.</summary>
		public IGridTaskPane GridPane
		{
			get
			{
				// The as-cast yields null when the hosted control does not implement
				// IGridTaskPane, which can happen if the IGridReactPane control chosen under
				// UseNewGridTaskPane does not also implement it.
				return this.newGridPane.HostedControl as IGridTaskPane;
			}
		}

		/// <summary>Gets the SmallMultiplePane.</summary>
		public ISmallMultipleTaskPane SmallMultiplePane
		{
			get
			{
				return this.newSMCPane.HostedControl as ISmallMultipleTaskPane;
			}
		}

		/// <summary>Gets the SmallMultipleTablePane.</summary>
		/// <returns>The pane.</returns>
		public ITableSmallMultipleTaskPane SmallMultipleTablePane
		{
			get
			{
				return this.newTableSMCPane.HostedControl as ITableSmallMultipleTaskPane;
			}
		}

		public ISmallMultipleFormattingPane SmallMultipleFormattingPane
		{
			get
			{
				return this.smcFormattingPane.HostedControl as ISmallMultipleFormattingPane;
			}
		}
		
		public IDynamicChartTaskPane DynamicChartPane
		{
			get
			{
				// Null under the same rule when the hosted IVueDynamicChartTaskPane control does
				// not also implement IDynamicChartTaskPane.
				return this.dynamicChartPane.HostedControl as IDynamicChartTaskPane;
			}
		}

		public IVueTableEditorTaskPane VueTabularPane
		{
			get
			{
				return this.vueTabularPane.HostedControl as IVueTableEditorTaskPane;
			}
		}

		public IVueTableTemplateTaskpane TableTemplatePane
		{
			get
			{
				return this.tableTemplatePane.HostedControl as IVueTableTemplateTaskpane;
			}
		}

		/// <summary>Gets the TabularPane.</summary>
		public TabularPane TabularPane
		{
			get
			{
				// Returns the WinForms pane even when the Tabular selection shows vueTabularPane
				// instead.
				return this.tabularPane;
			}
		}

		/// <summary>Gets the MessagePane.</summary>
		public MessagePane MessagePane
		{
			get
			{
				return this.messagePane;
			}
		}

		/// <summary>Gets the TreemapCubePane.</summary>
		public TreemapCubePane TreemapCubePane
		{
			get
			{
				return this.treemapCubePane;
			}
		}

		/// <summary>Gets the CommentsPane.</summary>
		public CommentsPane CommentsPane
		{
			get
			{
				return this.commentsPane;
			}
		}

		public WPFTaskPane NewGridPange
		{
			get
			{
				// Unlike GridPane, returns the WPF host itself rather than its hosted control.
				return newGridPane;
			}
		}
		public WPFTaskPane ChatGPTPane
		{
			get
			{
				return chatGPTPane;
			}
		}

		private CustomTaskPaneBase GetTaskPane(TaskPaneTypes type)
		{
			// Switches on the stored field, not the argument; the CurrentPane setter assigns the
			// field before calling, so the two match there.
			switch (this._currentPane)
			{
				case TaskPaneTypes.Grid: return this.newGridPane;
				case TaskPaneTypes.SmallMultipleChart: return this.newSMCPane;
				case TaskPaneTypes.SmallMultipleTableChart: return this.newTableSMCPane;
				case TaskPaneTypes.SmallMultipleFormatting: return this.smcFormattingPane;
				case TaskPaneTypes.DynamicChart: return this.dynamicChartPane;
				// The cast gives both branches one type; with UseNewGridTaskPane true, Tabular
				// maps to vueTabularPane, otherwise to tabularPane.
				case TaskPaneTypes.Tabular: return this.UserSettings.UseNewGridTaskPane ? (CustomTaskPaneBase)this.vueTabularPane : this.tabularPane;
				case TaskPaneTypes.Message: return this.messagePane;
				case TaskPaneTypes.TreemapCube: return this.treemapCubePane;
				case TaskPaneTypes.Comments: return this.commentsPane;
				case TaskPaneTypes.ChatGPTPane: return this.chatGPTPane;
				case TaskPaneTypes.TableTemplate: return this.tableTemplatePane;

				default: return null;
			}
		}

		/// <summary>Gets or sets the current pane.</summary>
		/// <remarks>Setter sets the visible flag to false for all task panes and then makes the one required to be visible.</remarks>
		public TaskPaneTypes CurrentPane
		{
			get
			{
				return this._currentPane;
			}

			set
			{
				// Re-setting the current value does nothing, so a selected pane hidden by other
				// code is not shown again this way.
				if (this._currentPane == value)
				{
					return;
				}

				// Must be stored before GetTaskPane runs, since the lookup reads this field.
				this._currentPane = value;
				foreach (CustomTaskPaneBase taskPane in this.TaskPanes)
				{
					taskPane.Visible = false;
				}

				// For example, setting Comments hides all twelve listed panes and then makes
				// commentsPane visible.
				var pane = GetTaskPane(value);
				if (pane != null)
				{
					pane.Visible = true;
				}
			}
		}

		/// <summary>Clean up any resources being used.</summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}

			// Child panes are disposed whatever disposing is, and the null-conditional call skips
			// any entry that is null.
			foreach (CustomTaskPaneBase taskPane in this.TaskPanes)
			{
				taskPane?.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.gridPane = new GridPane();
			this.smallMultiplePane = new SmallMultiplePane();
			this.smallMultipleTablePane = new SmallMultipleTablePane();
			this.tabularPane = new TabularPane();
			this.messagePane = new MessagePane();
			this.treemapCubePane = new TreemapCubePane();
			this.commentsPane = new CommentsPane();
			this.SuspendLayout();
			//
			// gridPane
			//
			this.gridPane.Location = new System.Drawing.Point(20, 31);
			this.gridPane.Name = "gridPane";
			this.gridPane.Size = new System.Drawing.Size(150, 150);
			this.gridPane.TabIndex = 0;
			//
			// smallMultiplePane
			//
			this.smallMultiplePane.Location = new System.Drawing.Point(281, 31);
			this.smallMultiplePane.Name = "smallMultiplePane";
			this.smallMultiplePane.Size = new System.Drawing.Size(150, 150);
			this.smallMultiplePane.TabIndex = 1;
			//
			// smallMultipleTablePane
			//
			this.smallMultipleTablePane.Location = new System.Drawing.Point(281, 31);
			this.smallMultipleTablePane.Name = "smallMultipleTablePane";
			this.smallMultipleTablePane.Size = new System.Drawing.Size(150, 150);
			this.smallMultipleTablePane.TabIndex = 2;
			//
			// tabularPane
			//
			this.tabularPane.Location = new System.Drawing.Point(64, 260);
			this.tabularPane.Name = "tabularPane";
			this.tabularPane.Size = new System.Drawing.Size(150, 150);
			this.tabularPane.TabIndex = 3;
			//
			// messagePane
			//
			this.messagePane.Location = new System.Drawing.Point(413, 313);
			this.messagePane.Name = "messagePane";
			this.messagePane.Size = new System.Drawing.Size(140, 75);
			this.messagePane.TabIndex = 4;
			//
			// treemapCubePane
			//
			this.treemapCubePane.Location = new System.Drawing.Point(413, 313);
			this.treemapCubePane.Name = "treemapCubePane";
			this.treemapCubePane.Size = new System.Drawing.Size(140, 75);
			this.treemapCubePane.TabIndex = 5;
			//
			// commentsPane
			//
			this.commentsPane.Location = new System.Drawing.Point(413, 313);
			this.commentsPane.Name = "commentsPane";
			this.commentsPane.Size = new System.Drawing.Size(140, 75);
			this.commentsPane.TabIndex = 5;
			//
			// ContainerPane
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.messagePane);
			this.Controls.Add(this.tabularPane);
			this.Controls.Add(this.smallMultiplePane);
			this.Controls.Add(this.smallMultipleTablePane);
			this.Controls.Add(this.gridPane);
			this.Controls.Add(this.treemapCubePane);
			this.Controls.Add(this.commentsPane);
			this.Name = "ContainerPane";
			this.Size = new System.Drawing.Size(613, 440);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
