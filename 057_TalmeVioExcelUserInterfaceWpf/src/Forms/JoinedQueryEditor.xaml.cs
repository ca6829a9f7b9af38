/*
 * Edits a joined query through a JoinedQueryViewModel that WindowBase.InitialiseWindow installs as
 * DataContext and QueryVm reads back. Each delete button in the item templates identifies its row
 * by the button's own DataContext, and the handler passes that row to the matching view model
 * method.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data.Relational;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.ViewModel.JoinedQueryViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class JoinedQueryEditor : Window, IJoinedQueryEditor
	{
		public JoinedQueryEditor(ApplicationContext ctx)
		{
			InitializeComponent();
			WindowBase.InitialiseWindow(this, new JoinedQueryViewModel(ctx));
		}

		private JoinedQueryViewModel QueryVm
		{
			get { return DataContext as JoinedQueryViewModel; }
		}

		public async Task SetQuery(JoinedQuery query, Guid tableGuid)
		{
			await QueryVm.SetQuery(query, tableGuid);
		}

		public SerialisableObjectViewModelBase ViewModel { get { return QueryVm; } }

		private async void DeleteQuery(object sender, RoutedEventArgs e)
		{
			// A click from anything other than a button bound to a joined-query row is ignored.
			var queryVm = (sender as Button)?.DataContext as JoinedQueryWithJoinViewModel;
			if (queryVm != null)
			{
				await QueryVm.DeleteQuery(queryVm);
			}
		}

		private void DeleteJoin(object sender, RoutedEventArgs e)
		{
			var joinVm = (sender as Button)?.DataContext as JoinClauseViewModel;
			if (joinVm != null)
			{
				// Joins are removed from the currently selected query, not from the top-level view
				// model.
				QueryVm.SelectedQuery.DeleteJoin(joinVm);
			}
		}

		private void DeleteCalculation(object sender, RoutedEventArgs e)
		{
			var calculation = (sender as Button)?.DataContext;
			QueryVm.DeleteCalculation(calculation);
		}

		private void DeleteCoaleasedField(object sender, RoutedEventArgs e)
		{
			var field = (sender as Button)?.DataContext;
			QueryVm.DeleteCoaleasedField(field);
		}
	}
}
