using System;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;
using System.Windows.Controls;
using GemBox.Document;
using TalmeVio.Data.Relational;
using TalmeVio.Data;

#if EXCELCUBED
	using TalmeVio.Excel.UserInterface.Wpf.ExcelViewModel;
#endif

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for QueryParameterEditor.xaml
	/// </summary>
	public partial class QueryParameterEditor : System.Windows.Window, IQueryParameterEditor
	{
		private ApplicationContext _ctx;

		public QueryParameterEditor(ApplicationContext ctx)
		{
			InitializeComponent();

			_ctx = ctx;

			WindowBase.InitialiseWindow(this, ViewModel);
		}

		public ITableQuery Query
		{
			get
			{
				var vm = ViewModel;
				return (vm as QueryEditorViewModel)?.Query;
			}
			set
			{
				var sq = value as SqlQuery;
				var vm = sq != null ? new QueryEditorViewModel(_ctx, sq, sq.RelationalConnection) : default(QueryEditorViewModel);
				WindowBase.InitialiseViewModel(this, vm);
			}
		}

		public SerialisableObjectViewModelBase ViewModel => 
			DataContext as QueryEditorViewModel;

		#region IForm Members

		event EventHandler IForm.Closed
		{
			add => this.Closed += value;
			remove => this.Closed -= value;
		}

		void IForm.Close () => this.Close();
		void IForm.Hide() => this.Hide();
		void IForm.Show() => this.Show();
		bool? IForm.ShowDialog() => this.ShowDialog();

		#endregion
	}
}
