/*
 * Edits a workbook's dependency list through a WorkbookDependenciesViewModel bound as DataContext.
 * GatherRequiredDependencies refreshes the dependency data by running the repository file
 * generator, or builds a default tree when Shift is held, and then repopulates the view model.
 * Buttons in the list move or delete an item through the view model. RegenerateDependencies_Click
 * forces a full gather by clearing the manual flags for its duration.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class WorkbookDependenciesEditor : Window, IWorkbookDependenciesEditor
	{
		#region Initialise

		public WorkbookDependenciesEditor(ApplicationContext ctx)
		{
			_ctx = ctx;
			InitializeComponent();
			WindowBase.InitialiseWindow(this, new ViewModel.Dependencies.WorkbookDependenciesViewModel(_ctx));
		}

		#endregion Initialise

		#region Events

		public void GatherRequiredDependencies()
		{
			// With Shift held, a default tree is built only when the tree is empty and the
			// workbook has TalmeVio content, after the tree and every worksheet's required objects
			// are marked manual. Without Shift, a gather runs unless the workbook is fully manual.
			if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
			{
				if (_ctx.Workbook.DependencyTree.Count == 0 && _ctx.Workbook.HasTalmeVioContent)
				{
					_ctx.Workbook.DependencyTree.IsManual = true;
					foreach (var ws in _ctx.Workbook.Worksheets)
					{
						ws.RequiredObjects.IsManual = true;
					}
					GatherDefaultDependencyTree();
				}
			}
			else if (!_ctx.Workbook.DependenciesFullManual)
			{
				GatherDependencies();
			}

			// Runs on every path, including after a gather that failed and showed its error.
			ViewModel.Populate();
		}

		#endregion

		#region Properties

		public ViewModel.Dependencies.WorkbookDependenciesViewModel ViewModel => DataContext as ViewModel.Dependencies.WorkbookDependenciesViewModel;

		#endregion

		#region Event handling

		private void MoveDependencyItemUp(object sender, RoutedEventArgs e)
		{
			MoveDependencyItem(sender, e, true);
		}

		private void MoveDependencyItemDown(object sender, RoutedEventArgs e)
		{
			MoveDependencyItem(sender, e, false);
		}

		private void MoveDependencyItem(object sender, RoutedEventArgs e, bool moveUp)
		{
			var item = (sender as Button)?.DataContext as ViewModel.Dependencies.DependentItemViewModel;
			if (item != null)
			{
				ViewModel.MoveDependencyItem(item, moveUp);
			}
		}

		private void DeleteDependencyItem(object sender, RoutedEventArgs e)
		{
			var item = (sender as Button)?.DataContext as ViewModel.Dependencies.DependentItemViewModel;
			if (item != null)
			{
				ViewModel.DeleteDependencyItem(item);
			}
		}

		#endregion

		#region Functions

		private void GatherDependencies()
		{
			try
			{
				Excel.Model.Workbook workbook = ((Excel.Model.Workbook)_ctx.Workbook);
				Excel.Model.WorkbookSet ws = ServiceProvider.Current.GetInstance<WorkbookSet>();
				Microsoft.Office.Interop.Excel.Application excelApp = workbook.ExcelWorkbook.Application;
				// Generation runs inside an ExcelHideUpdate scope over the Excel application,
				// which is disposed even if the generator throws.
				using (var noUpdate = new ExcelHideUpdate(excelApp))
				{
					RepositoryFileGenerator generator = new Publication.RepositoryFileGenerator(null);
					var generatedFiles = generator.GenerateFiles(ws, workbook, excelApp.Calculation,
						null, _ctx.Settings, "name", "description", Publication.SelectionType.Whole, runScript: RunScriptType.NoScripts);
				}
			}
			catch (Exception ex)
			{
				// Errors are shown rather than rethrown, so callers carry on and repopulate.
				ex.MessageBox();
			}
		}
		private void GatherDefaultDependencyTree()
		{
			try
			{
				Excel.Model.Workbook workbook = ((Excel.Model.Workbook)_ctx.Workbook);
				Excel.Model.WorkbookSet ws = ServiceProvider.Current.GetInstance<WorkbookSet>();
				using (var noUpdate = new ExcelHideUpdate(workbook.ExcelWorkbook.Application))
				{
					RepositoryFileGenerator generator = new Publication.RepositoryFileGenerator(null);
					generator.GenerateDefaultDependencyTree(ws, workbook);
				}
			}
			catch (Exception ex)
			{
				ex.MessageBox();
			}
		}

		private void RegenerateDependencies_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Excel.Model.Workbook workbook = ((Excel.Model.Workbook)_ctx.Workbook);
				bool isManual = workbook.DependencyTree.IsManual;
				// Each worksheet's manual flag is saved by sheet name so that the finally block
				// can put it back.
				var existingWSIsManual = workbook.Worksheets.Select(ws => ws).ToDictionary(ws => ws.Name, ws => ws.RequiredObjects.IsManual);
				try
				{
					// Flags are cleared only for the duration of the gather; the finally block
					// restores them even if the gather throws.
					workbook.DependencyTree.IsManual = false;
					foreach (Excel.Model.Worksheet ws in workbook.Worksheets)
					{
						ws.RequiredObjects.IsManual = false;
					}
					GatherDependencies();
				}
				finally
				{
					workbook.DependencyTree.IsManual = isManual;
					foreach (Excel.Model.Worksheet ws in workbook.Worksheets)
					{
						ws.RequiredObjects.IsManual = existingWSIsManual[ws.Name];
					}
				}
				// Repopulates only after the original manual flags are back in place.
				ViewModel.Populate();
			}
			catch (Exception ex)
			{
				ex.MessageBox();
			}
		}
		#endregion

		private ApplicationContext _ctx;
	}
}
