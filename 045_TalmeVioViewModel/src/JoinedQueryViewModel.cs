/*
 * Edits a joined query: a list of sub-queries, each joined on columns of the sub-queries listed
 * before it, plus calculated (coalesced) fields over the combined result columns. The outer view
 * model wraps the model's sub-query list and calculated-field list in synced collections, so
 * adding or removing a view model also changes the model list. After a sub-query is added, edited
 * or deleted, QueryColumnsUpdated refetches that sub-query's own columns from the data engine. It
 * then recomputes, in order, each sub-query's available source columns, the flat result-column
 * list and the calculation view models. Join clause view models turn picked column objects back
 * into the guid and field-name pairs that the model stores.
 */
namespace TalmeVio.ViewModel
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Input;
	using TalmeVio.Collections;
	using TalmeVio.Data;
	using TalmeVio.Data.Access;
	using TalmeVio.Data.Relational;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Model;
	using TalmeVio.Resources;
	using TalmeVio.View.DataView;
	using TalmeVio.ViewModel.Forms;

	/// <summary>
	/// Dialog view model for the whole joined query; SetQuery must be called before the collections
	/// or RunSerial are read, since they are built from or read through the model.
	/// </summary>
	public class JoinedQueryViewModel : SerialisableObjectViewModelBase
	{
		/// <summary>
		/// Model being edited, assigned only in SetQuery and shared by reference with
		/// EditingObject, so edits go straight into it.
		/// </summary>
		private Data.Relational.JoinedQuery Query;

		private Guid _tableGuid;

		/// <summary>
		/// Wraps the model's Queries list; list order matters, because each sub-query can join only
		/// on columns of those before it.
		/// </summary>
		private SyncedObservableCollection<Data.Relational.JoinedQuery.QueryWithJoin, JoinedQueryViewModel.JoinedQueryWithJoinViewModel> _queries;

		private JoinedQueryViewModel.JoinedQueryWithJoinViewModel _selectedQuery;

		private SyncedObservableCollection<Data.Relational.JoinedQuery.CalculatedField, JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel> _calculations;

		private JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel _selectedCalculation;

		/// <summary>
		/// Flat list of every sub-query's columns, rebuilt by UpdateResultColumns; coalesced-field
		/// view models look up their columns in it.
		/// </summary>
		private IList<JoinedQueryViewModel.JoinedColumnViewModel> _resultColumns;

		public override string HelpUrl
		{
			get
			{
				return "https://help.example/data-mashup-78ec484c-8d98-45eb-97f1-1a8051f132e2";
			}
		}

		public JoinedQueryViewModel()
		{
		}

		/// <summary>
		/// Edit and Delete are enabled only while a sub-query is selected, and the dialog's OK is
		/// allowed only once at least one sub-query exists.
		/// </summary>
		public JoinedQueryViewModel(ApplicationContext ctx) : base(ctx)
		{
			this.Add = new AsyncCommand(new Func<object, Task>(this.AddQuery), null);
			this.Edit = new AsyncCommand(new Func<object, Task>(this.EditQuery), (object _) => this.SelectedQuery != null);
			this.Delete = new AsyncCommand(new Func<object, Task>(this.DeleteQuery), (object _) => this.SelectedQuery != null);
			this.AddCalculationCmd = new RelayCommand(new Action<object>(this.AddCalculation));
			// On the first activation with an empty list, the add dialog opens straight away
			// through Startup.
			this.ActivateAction = async delegate (bool b)
			{
				await this.Startup(b);
			};
			base.SetOKCondition((object _) => this.Queries.Count > 0);
		}

		private async Task Startup(bool first)
		{
			if (first && this.Queries.Count == 0)
			{
				await this.AddQuery(null);
			}
		}

		/// <summary>
		/// Order matters here: Queries must wrap the model list before any columns are fetched. All
		/// sub-queries then fetch their columns at the same time through Task.WhenAll.
		/// QueryColumnsUpdated(null) refetches nothing and only recomputes source columns, result
		/// columns and calculations. OnPropertyChanged(null) then refreshes every binding.
		/// </summary>
		public async Task SetQuery(Data.Relational.JoinedQuery query, Guid tableGuid)
		{
			this._tableGuid = tableGuid;
			this.EditingObject = (this.Query = query);
			// The arguments are the model list, a factory that wraps each model item in a view
			// model, and a selector that maps a view model back to its model item.
			this.Queries = new SyncedObservableCollection<Data.Relational.JoinedQuery.QueryWithJoin, JoinedQueryViewModel.JoinedQueryWithJoinViewModel>(this.Query.Queries, (Data.Relational.JoinedQuery.QueryWithJoin qwj) => new JoinedQueryViewModel.JoinedQueryWithJoinViewModel(base.Context, this, qwj), (JoinedQueryViewModel.JoinedQueryWithJoinViewModel vm) => vm.Query, null, null, false);
			await Task.WhenAll(from q in this.Queries
			select q.UpdateToColumns());
			await this.QueryColumnsUpdated(null);
			this.OnPropertyChanged(null);
		}

		public bool RunSerial
		{
			get
			{
				return this.Query.RunSerial;
			}
			set
			{
				if (this.Query.RunSerial != value)
				{
					this.Query.RunSerial = value;
					this.OnPropertyChanged("RunSerial");
				}
			}
		}

		public SyncedObservableCollection<Data.Relational.JoinedQuery.QueryWithJoin, JoinedQueryViewModel.JoinedQueryWithJoinViewModel> Queries
		{
			get
			{
				return this._queries;
			}
			private set
			{
				this._queries = value;
				this.OnPropertyChanged("Queries");
			}
		}

		public JoinedQueryViewModel.JoinedQueryWithJoinViewModel SelectedQuery
		{
			get
			{
				return this._selectedQuery;
			}
			set
			{
				if (this._selectedQuery != value)
				{
					this._selectedQuery = value;
					this.OnPropertyChanged("SelectedQuery");
				}
			}
		}

		public SyncedObservableCollection<Data.Relational.JoinedQuery.CalculatedField, JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel> Calculations
		{
			get
			{
				return this._calculations;
			}
			private set
			{
				this._calculations = value;
				this.OnPropertyChanged("Calculations");
			}
		}

		public JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel SelectedCalculation
		{
			get
			{
				return this._selectedCalculation;
			}
			set
			{
				if (this._selectedCalculation != value)
				{
					this._selectedCalculation = value;
					this.OnPropertyChanged("SelectedCalculation");
				}
			}
		}

		public ICommand Add { get; private set; }

		/// <summary>
		/// The guid is created before the dialog opens, so the editor works with the same table
		/// guid that the new entry will carry. If the dialog leaves query null, nothing is added.
		/// </summary>
		public async Task AddQuery(object parameter)
		{
			ITableQuery query = null;
			Guid newGuid = Guid.NewGuid();
			FormExtensions.ShowDialog<IQueryEditor>(delegate(IQueryEditor f)
			{
				f.TableGuid = newGuid;
			}, delegate(IQueryEditor f)
			{
				query = f.Query;
			}, null, null);
			if (query != null)
			{
				// Adding the model item to the synced collection creates its view model, which
				// becomes the last entry.
				this.Queries.Add(new Data.Relational.JoinedQuery.QueryWithJoin(query)
				{
					Guid = newGuid
				});
				// The new entry's columns are fetched and everything downstream is recomputed
				// before it is selected.
				await this.QueryColumnsUpdated(this.Queries.LastOrDefault<JoinedQueryViewModel.JoinedQueryWithJoinViewModel>());
				this.SelectedQuery = this.Queries.LastOrDefault<JoinedQueryViewModel.JoinedQueryWithJoinViewModel>();
			}
		}

		public ICommand Edit { get; private set; }

		/// <summary>
		/// A Report sub-query opens in the grid editor, wrapped in a temporary Grid that carries
		/// the sub-query's guid. Any other sub-query opens in the query editor with its guid and
		/// query object. Either way the columns are refetched afterwards, so changes made to the
		/// shared object show up.
		/// </summary>
		public async Task EditQuery(object parameter)
		{
			if (this.SelectedQuery.Query.Query is Report)
			{
				Grid g = new Grid();
				g.Guid = this.SelectedQuery.Query.Guid;
				g.Report = (Report)this.SelectedQuery.Query.Query;
				FormExtensions.ShowDialog<IGridEditor>(delegate(IGridEditor f)
				{
					f.Grid = g;
				}, null, null, null);
			}
			else
			{
				FormExtensions.ShowDialog<IQueryEditor>(delegate(IQueryEditor f)
				{
					f.TableGuid = this.SelectedQuery.Query.Guid;
					f.Query = this.SelectedQuery.Query.Query;
				}, null, null, null);
			}
			await this.QueryColumnsUpdated(this.SelectedQuery);
		}

		public ICommand Delete { get; private set; }

		public async Task DeleteQuery(object parameter)
		{
			await this.DeleteQuery(this.SelectedQuery);
		}

		public ICommand AddCalculationCmd { get; private set; }

		/// <summary>
		/// Nothing changes unless the message box returns true; cancel or a null result leaves the
		/// list alone.
		/// </summary>
		public async Task DeleteQuery(JoinedQueryViewModel.JoinedQueryWithJoinViewModel query)
		{
			if (!(FormExtensions.ShowDialog<IMessageBox>(delegate(IMessageBox f)
			{
				f.Caption = this.GetString("TalmeVio");
				f.Text = this.GetString("deleteQuery");
				f.Button = MessageBoxButton.OKCancel;
				f.Icon = MessageBoxImage.Question;
			}, null, null, null) != true))
			{
				// Every join clause in any sub-query that reads from the deleted guid is removed
				// first, so no clause points at a sub-query that is no longer in the list.
				foreach (JoinedQueryViewModel.JoinedQueryWithJoinViewModel q in this.Queries)
				{
					q.Joins.RemoveAll((Data.Relational.JoinedQuery.QueryWithJoin.JoinClause j) => j.FromQuery == query.Query.Guid);
				}
				this.Queries.Remove(query);
				await this.QueryColumnsUpdated(null);
			}
		}

		/// <summary>
		/// The steps must run in this order. UpdateFromColumns copies earlier sub-queries'
		/// ToColumns, and UpdateResultColumns flattens all ToColumns, so the changed sub-query's
		/// columns must be fresh first. Calculations come last because coalesced fields resolve
		/// their columns against ResultColumns.
		/// </summary>
		private async Task QueryColumnsUpdated(JoinedQueryViewModel.JoinedQueryWithJoinViewModel changedQuery = null)
		{
			if (changedQuery != null)
			{
				await changedQuery.UpdateToColumns();
			}
			this.UpdateFromColumns();
			this.UpdateResultColumns();
			this.UpdateCalculations();
		}

		private void UpdateCalculations()
		{
			// The collection is replaced, not patched. Every model calculated field is cast to
			// CoalescedField, so any other kind throws InvalidCastException here.
			this.Calculations = new SyncedObservableCollection<Data.Relational.JoinedQuery.CalculatedField, JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel>(this.Query.CalculatedFields, (Data.Relational.JoinedQuery.CalculatedField calc) => new JoinedQueryViewModel.JoinedQueryCoalescedFieldViewModel(base.Context, this, (Data.Relational.JoinedQuery.CoalescedField)calc), (JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel vm) => vm.Calculation, null, null, false);
		}

		private void UpdateFromColumns()
		{
			foreach (JoinedQueryViewModel.JoinedQueryWithJoinViewModel q in this.Queries)
			{
				q.UpdateFromColumns();
			}
		}

		public override void CancelEdit()
		{
			base.CancelEdit();
			DataEngine.RebuildQuery(this.Query);
		}

		/// <summary>
		/// Each sub-query is accepted first, which drops its incomplete join clauses, before the
		/// base accept.
		/// </summary>
		public override void AcceptEdit()
		{
			foreach (JoinedQueryViewModel.JoinedQueryWithJoinViewModel q in this.Queries)
			{
				q.AcceptEdit();
			}
			base.AcceptEdit();
		}

		/// <summary>
		/// colIndex runs across all sub-queries in list order. For example, sub-queries with 3 and
		/// 2 columns give indexes 0, 1, 2 and then 3, 4. Sub-queries whose ToColumns is still null
		/// are skipped and use no indexes.
		/// </summary>
		private void UpdateResultColumns()
		{
			int colIndex = 0;
			IEnumerable<JoinedQueryViewModel.JoinedColumnViewModel> cols = this.Queries.Where((JoinedQueryViewModel.JoinedQueryWithJoinViewModel q) => q.ToColumns != null).SelectMany((JoinedQueryViewModel.JoinedQueryWithJoinViewModel q) => q.ToColumns, (JoinedQueryViewModel.JoinedQueryWithJoinViewModel q, JoinedQueryViewModel.ColumnViewModel c) => new JoinedQueryViewModel.JoinedColumnViewModel(this.Context, this, new JoinedQueryRowsetColumn(q.Query.Guid, c.Column, colIndex++, c.Field, c.Caption, c.Column.DataType)));
			// The query is run exactly once here. colIndex is captured by the lambda, so
			// enumerating cols a second time would keep counting up from where it stopped.
			this.ResultColumns = cols.ToList<JoinedQueryViewModel.JoinedColumnViewModel>();
		}

		public IList<JoinedQueryViewModel.JoinedColumnViewModel> ResultColumns
		{
			get
			{
				return this._resultColumns;
			}
			set
			{
				if (this._resultColumns != value)
				{
					this._resultColumns = value;
					this.OnPropertyChanged("ResultColumns");
				}
			}
		}

		/// <summary>
		/// Adding a model CoalescedField creates its view model through the factory from
		/// UpdateCalculations, and the new entry is then selected.
		/// </summary>
		public void AddCalculation(object parameter)
		{
			this.Calculations.Add(new Data.Relational.JoinedQuery.CoalescedField());
			this.SelectedCalculation = this.Calculations.LastOrDefault<JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel>();
		}

		/// <summary>
		/// Does nothing when no calculation is selected.
		/// </summary>
		public void DeleteCalculation(object parameter)
		{
			JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel selectedCalculation = this.SelectedCalculation;
			if (selectedCalculation != null)
			{
				this.Calculations.Remove(selectedCalculation);
			}
		}

		/// <summary>
		/// Removes the selected field reference, but only when the selected calculation is a
		/// coalesced field and one of its references is selected.
		/// </summary>
		public void DeleteCoaleasedField(object parameter)
		{
			JoinedQueryViewModel.JoinedQueryCoalescedFieldViewModel selectedCalc = this.SelectedCalculation as JoinedQueryViewModel.JoinedQueryCoalescedFieldViewModel;
			if (selectedCalc != null)
			{
				JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel selectedCoalesceField = selectedCalc.SelectedCoalesceField;
				if (selectedCoalesceField != null)
				{
					selectedCalc.Fields.Remove(selectedCoalesceField);
				}
			}
		}

		/// <summary>
		/// Wraps one sub-query. ToColumns are its own columns, and FromColumns are the columns of
		/// every sub-query listed before it, which its join clauses can read from.
		/// </summary>
		public class JoinedQueryWithJoinViewModel : SerialisableObjectViewModelBase
		{
			/// <summary>
			/// Parent view model, used to find the sub-queries before this one and to build column
			/// view models.
			/// </summary>
			private JoinedQueryViewModel _jqvm;

			private Data.Relational.JoinedQuery.QueryWithJoin _query;

			private SyncedObservableCollection<Data.Relational.JoinedQuery.QueryWithJoin.JoinClause, JoinedQueryViewModel.JoinClauseViewModel> _joins;

			private ObservableCollection<JoinedQueryViewModel.ColumnViewModel> _tocolumns;

			private ObservableCollection<JoinedQueryViewModel.ColumnViewModel> _fromColumns;

			public JoinedQueryWithJoinViewModel()
			{
			}

			public JoinedQueryWithJoinViewModel(ApplicationContext ctx) : base(ctx)
			{
			}

			/// <summary>
			/// Setting Query also builds Joins and sets EditingObject, so the model must not be
			/// null.
			/// </summary>
			public JoinedQueryWithJoinViewModel(ApplicationContext ctx, JoinedQueryViewModel jqvm, Data.Relational.JoinedQuery.QueryWithJoin qwj) : this(ctx)
			{
				this._jqvm = jqvm;
				this.Query = qwj;
			}

			public Data.Relational.JoinedQuery.QueryWithJoin Query
			{
				get
				{
					return this._query;
				}
				private set
				{
					if (this._query != value)
					{
						this.EditingObject = (this._query = value);
						// The third delegate gives a view model the context and a new JoinClause
						// model.
						this.Joins = new SyncedObservableCollection<Data.Relational.JoinedQuery.QueryWithJoin.JoinClause, JoinedQueryViewModel.JoinClauseViewModel>(this._query.Join, (Data.Relational.JoinedQuery.QueryWithJoin.JoinClause j) => new JoinedQueryViewModel.JoinClauseViewModel(base.Context, j), (JoinedQueryViewModel.JoinClauseViewModel vm) => vm.Join, delegate(JoinedQueryViewModel.JoinClauseViewModel vm)
						{
							vm.Context = base.Context;
							vm.Join = new Data.Relational.JoinedQuery.QueryWithJoin.JoinClause();
						}, null, false);
						this.OnPropertyChanged(null);
					}
				}
			}

			public string Description
			{
				get
				{
					// Produces text such as "caption - 2 Joins", with the last word taken from the
					// resources.
					return ObjectDescriptionHelper.GetQueryCaption(this.Query.Query) + " - " + this.Query.Join.Count.ToString() + " " + this.GetString("Joins");
				}
			}

			public string Alias
			{
				get
				{
					return this._query.Alias;
				}
				set
				{
					this._query.Alias = value;
					this.OnPropertyChanged("Alias");
				}
			}

			/// <summary>
			/// JoinType and CaseSensitivity live on the Join list object itself, so each applies to
			/// all clauses of this sub-query together.
			/// </summary>
			public JoinTypes JoinType
			{
				get
				{
					return this._query.Join.JoinType;
				}
				set
				{
					this._query.Join.JoinType = value;
					this.OnPropertyChanged("JoinType");
				}
			}

			public CaseSensitivities CaseSensitivity
			{
				get
				{
					return this._query.Join.CaseSensitivity;
				}
				set
				{
					this._query.Join.CaseSensitivity = value;
					this.OnPropertyChanged("CaseSensitivity");
				}
			}

			/// <summary>
			/// Maps true to Sensitive and false to Insensitive, so any other CaseSensitivities
			/// value reads back as false.
			/// </summary>
			public bool IsCaseSensitive
			{
				get
				{
					return this.CaseSensitivity == CaseSensitivities.Sensitive;
				}
				set
				{
					this.CaseSensitivity = (value ? CaseSensitivities.Sensitive : CaseSensitivities.Insensitive);
				}
			}

			/// <summary>
			/// False only for the first sub-query, which has nothing before it to join on.
			/// </summary>
			public bool CanHaveJoins
			{
				get
				{
					return this._jqvm.Queries[0] != this;
				}
			}

			public SyncedObservableCollection<Data.Relational.JoinedQuery.QueryWithJoin.JoinClause, JoinedQueryViewModel.JoinClauseViewModel> Joins
			{
				get
				{
					return this._joins;
				}
				set
				{
					if (this._joins != value)
					{
						this._joins = value;
						this.OnPropertyChanged("Joins");
					}
				}
			}

			/// <summary>
			/// The schema is fetched on a worker thread. An existing column view model with the
			/// same table guid and field name is reused with its Column replaced, so references to
			/// it, such as a join clause's ToColumn, stay the same object. Columns missing from the
			/// new schema are dropped, and new ones are created. The join clauses are then resolved
			/// again.
			/// </summary>
			internal async Task UpdateToColumns()
			{
				this.ToColumns = await Task.Run<ObservableCollection<JoinedQueryViewModel.ColumnViewModel>>(delegate()
				{
					RowsetSchema newColumns = DataEngine.GetColumns(this.Query.Query);
					List<JoinedQueryViewModel.ColumnViewModel> cols = new List<JoinedQueryViewModel.ColumnViewModel>();
					foreach (RowsetSchemaColumn col in newColumns)
					{
						ObservableCollection<JoinedQueryViewModel.ColumnViewModel> tocolumns = this.ToColumns;
						JoinedQueryViewModel.ColumnViewModel c;
						if (tocolumns == null)
						{
							c = null;
						}
						else
						{
							c = tocolumns.FirstOrDefault((JoinedQueryViewModel.ColumnViewModel ec) => ec.TableGuid == this.Query.Guid && ec.Field == col.FieldName);
						}
						JoinedQueryViewModel.ColumnViewModel column = c;
						JoinedQueryViewModel.ColumnViewModel value;
						if (column == null)
						{
							value = new JoinedQueryViewModel.ColumnViewModel(base.Context, this._jqvm, this.Query.Guid, col);
						}
						else
						{
							column.Column = col;
							value = column;
						}
						cols.Add(value);
					}
					return new ObservableCollection<JoinedQueryViewModel.ColumnViewModel>(cols);
				});
				this.UpdateJoins();
			}

			/// <summary>
			/// Collects ToColumns from each sub-query before this one and stops at itself. For the
			/// list A, B, C, C gets A's columns followed by B's, and A gets an empty list.
			/// </summary>
			internal void UpdateFromColumns()
			{
				List<JoinedQueryViewModel.ColumnViewModel> prevColumns = new List<JoinedQueryViewModel.ColumnViewModel>();
				foreach (JoinedQueryViewModel.JoinedQueryWithJoinViewModel q in this._jqvm.Queries)
				{
					if (q == this)
					{
						break;
					}
					if (q.ToColumns != null)
					{
						prevColumns.AddRange(q.ToColumns);
					}
				}
				this.FromColumns = new ObservableCollection<JoinedQueryViewModel.ColumnViewModel>(prevColumns);
				this.UpdateJoins();
			}

			/// <summary>
			/// For each clause, the source column is matched by table guid and field in
			/// FromColumns. The target column is matched by field alone in ToColumns, which all
			/// belong to this sub-query. When a match differs from the column the clause holds, the
			/// clause's setter writes it back into the model, and a null match clears that side of
			/// the model clause.
			/// </summary>
			private void UpdateJoins()
			{
				using (IEnumerator<JoinedQueryViewModel.JoinClauseViewModel> enumerator = this.Joins.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						JoinedQueryViewModel.JoinClauseViewModel j = enumerator.Current;
						JoinedQueryViewModel.JoinClauseViewModel joinClauseViewModel = j;
						ObservableCollection<JoinedQueryViewModel.ColumnViewModel> fromColumns = this.FromColumns;
						JoinedQueryViewModel.ColumnViewModel columnViewModel;
						if (fromColumns == null)
						{
							columnViewModel = null;
						}
						else
						{
							columnViewModel = fromColumns.Where((JoinedQueryViewModel.ColumnViewModel c) => c.TableGuid == j.Join.FromQuery && c.Field == j.Join.FromColumn).FirstOrDefault<JoinedQueryViewModel.ColumnViewModel>();
						}
						joinClauseViewModel.FromColumn = columnViewModel;
						JoinedQueryViewModel.JoinClauseViewModel joinClauseViewModel2 = j;
						ObservableCollection<JoinedQueryViewModel.ColumnViewModel> toColumns = this.ToColumns;
						JoinedQueryViewModel.ColumnViewModel columnViewModel2;
						if (toColumns == null)
						{
							columnViewModel2 = null;
						}
						else
						{
							columnViewModel2 = toColumns.Where((JoinedQueryViewModel.ColumnViewModel c) => c.Field == j.Join.ToColumn).FirstOrDefault<JoinedQueryViewModel.ColumnViewModel>();
						}
						joinClauseViewModel2.ToColumn = columnViewModel2;
					}
				}
				this.OnPropertyChanged(null);
			}

			public ObservableCollection<JoinedQueryViewModel.ColumnViewModel> ToColumns
			{
				get
				{
					return this._tocolumns;
				}
				set
				{
					if (this._tocolumns != value)
					{
						this._tocolumns = value;
						this.OnPropertyChanged("ToColumns");
					}
				}
			}

			public ObservableCollection<JoinedQueryViewModel.ColumnViewModel> FromColumns
			{
				get
				{
					return this._fromColumns;
				}
				set
				{
					if (this._fromColumns != value)
					{
						this._fromColumns = value;
						this.OnPropertyChanged("FromColumns");
					}
				}
			}

			/// <summary>
			/// Each clause is accepted first. Then any clause lacking a source query, a source
			/// column or a target column is removed, so half-filled rows vanish when the dialog is
			/// accepted.
			/// </summary>
			public override void AcceptEdit()
			{
				foreach (JoinedQueryViewModel.JoinClauseViewModel j in this.Joins)
				{
					j.AcceptEdit();
				}
				this.Joins.RemoveAll((JoinedQueryViewModel.JoinClauseViewModel j) => j.Join.FromQuery == Guid.Empty || j.Join.FromColumn == null || j.Join.ToColumn == null);
				base.AcceptEdit();
			}

			public void DeleteJoin(JoinedQueryViewModel.JoinClauseViewModel jc)
			{
				this.Joins.Remove(jc);
			}
		}

		/// <summary>
		/// One column of one sub-query, identified by the sub-query guid and the field name; used
		/// for both join sides.
		/// </summary>
		public class ColumnViewModel : ViewModelBase
		{
			private JoinedQueryViewModel _jqvm;

			public ColumnViewModel()
			{
			}

			public ColumnViewModel(ApplicationContext ctx, JoinedQueryViewModel jqvm, Guid tableGuid, RowsetSchemaColumn column) : base(ctx)
			{
				this._jqvm = jqvm;
				this.TableGuid = tableGuid;
				this.Column = column;
			}

			public Guid TableGuid { get; set; }

			public RowsetSchemaColumn Column { get; set; }

			public string Field
			{
				get
				{
					return this.Column.FieldName;
				}
			}

			public string Caption
			{
				get
				{
					return this.Column.Caption;
				}
			}

			/// <summary>
			/// Prefixes the caption with the owning sub-query's alias, for example "Sales -
			/// Amount". The prefix is "Unknown" when there is no parent, no sub-query with this
			/// guid, or an empty alias.
			/// </summary>
			public string CaptionWithTable
			{
				get
				{
					JoinedQueryViewModel jqvm = this._jqvm;
					JoinedQueryViewModel.JoinedQueryWithJoinViewModel joinedQueryWithJoinViewModel = (jqvm != null) ? jqvm.Queries.FirstOrDefault((JoinedQueryViewModel.JoinedQueryWithJoinViewModel q) => q.Query.Guid == this.TableGuid) : null;
					string alias = (joinedQueryWithJoinViewModel != null) ? joinedQueryWithJoinViewModel.Alias : null;
					if (StringExtensions.IsNullOrEmpty(alias))
					{
						alias = "Unknown";
					}
					return alias + " - " + this.Caption;
				}
			}
		}

		/// <summary>
		/// One column of the combined result, carrying its sub-query guid and running index through
		/// JoinedQueryRowsetColumn.
		/// </summary>
		public class JoinedColumnViewModel : ViewModelBase
		{
			private JoinedQueryViewModel _jqvm;

			public JoinedColumnViewModel()
			{
			}

			public JoinedColumnViewModel(ApplicationContext ctx, JoinedQueryViewModel jqvm, JoinedQueryRowsetColumn column) : base(ctx)
			{
				this._jqvm = jqvm;
				this.Column = column;
			}

			public JoinedQueryRowsetColumn Column { get; set; }

			public string Field
			{
				get
				{
					return this.Column.FieldName;
				}
			}

			public string Caption
			{
				get
				{
					return this.Column.Caption;
				}
			}

			public Guid QueryGuid
			{
				get
				{
					return this.Column.QueryGuid;
				}
			}

			public string CaptionWithTable
			{
				get
				{
					JoinedQueryViewModel jqvm = this._jqvm;
					// Finds the alias the same way as ColumnViewModel, but through the column's
					// QueryGuid.
					JoinedQueryViewModel.JoinedQueryWithJoinViewModel joinedQueryWithJoinViewModel = (jqvm != null) ? jqvm.Queries.FirstOrDefault((JoinedQueryViewModel.JoinedQueryWithJoinViewModel q) => q.Query.Guid == this.QueryGuid) : null;
					string alias = (joinedQueryWithJoinViewModel != null) ? joinedQueryWithJoinViewModel.Alias : null;
					if (StringExtensions.IsNullOrEmpty(alias))
					{
						alias = "Unknown";
					}
					return alias + " - " + this.Caption;
				}
			}
		}

		/// <summary>
		/// One join clause. Picking FromColumn or ToColumn writes the matching guid and field names
		/// into the model clause.
		/// </summary>
		public class JoinClauseViewModel : SerialisableObjectViewModelBase
		{
			private Data.Relational.JoinedQuery.QueryWithJoin.JoinClause _join;

			private JoinedQueryViewModel.ColumnViewModel _fromColumn;

			private JoinedQueryViewModel.ColumnViewModel _toColumn;

			public JoinClauseViewModel()
			{
			}

			public JoinClauseViewModel(ApplicationContext ctx, Data.Relational.JoinedQuery.QueryWithJoin.JoinClause joinclause) : base(ctx)
			{
				this.Join = joinclause;
				this.OnPropertyChanged(null);
			}

			public Data.Relational.JoinedQuery.QueryWithJoin.JoinClause Join
			{
				get
				{
					return this._join;
				}
				set
				{
					if (this._join != value)
					{
						this.EditingObject = (this._join = value);
						this.OnPropertyChanged("Join");
					}
				}
			}

			public JoinedQueryViewModel.ColumnViewModel FromColumn
			{
				get
				{
					return this._fromColumn;
				}
				// A null column clears the source to Guid.Empty and null, which AcceptEdit on the
				// sub-query treats as incomplete.
				set
				{
					if (this._fromColumn != value)
					{
						this._fromColumn = value;
						if (this._fromColumn == null)
						{
							this._join.FromQuery = Guid.Empty;
							this._join.FromColumn = null;
						}
						else
						{
							this._join.FromQuery = this._fromColumn.TableGuid;
							this._join.FromColumn = this._fromColumn.Field;
						}
						this.OnPropertyChanged("FromColumn");
					}
				}
			}

			public JoinedQueryViewModel.ColumnViewModel ToColumn
			{
				get
				{
					return this._toColumn;
				}
				// Only the field name is stored for the target, because the target is always a
				// column of this clause's own sub-query.
				set
				{
					if (this._toColumn != value)
					{
						this._toColumn = value;
						if (this._toColumn == null)
						{
							this._join.ToColumn = null;
						}
						else
						{
							this._join.ToColumn = this._toColumn.Field;
						}
						this.OnPropertyChanged("ToColumn");
					}
				}
			}
		}

		/// <summary>
		/// Base for calculated fields; _jqvm is protected so subclasses can look up result columns.
		/// </summary>
		public class JoinedQueryCalculatedFieldViewModel : SerialisableObjectViewModelBase
		{
			protected JoinedQueryViewModel _jqvm;

			public Data.Relational.JoinedQuery.CalculatedField Calculation { get; private set; }

			public JoinedQueryCalculatedFieldViewModel()
			{
			}

			public JoinedQueryCalculatedFieldViewModel(ApplicationContext ctx) : base(ctx)
			{
			}

			public JoinedQueryCalculatedFieldViewModel(ApplicationContext ctx, JoinedQueryViewModel jqvm, Data.Relational.JoinedQuery.CalculatedField calc) : this(ctx)
			{
				this._jqvm = jqvm;
				this.Calculation = calc;
			}

			public string Caption
			{
				get
				{
					Data.Relational.JoinedQuery.CalculatedField calculation = this.Calculation;
					if (calculation == null)
					{
						return null;
					}
					return calculation.Caption;
				}
				set
				{
					// Ignored while no model calculation is attached, and unchanged values raise
					// no notification.
					if (this.Calculation != null && this.Calculation.Caption != value)
					{
						this.Calculation.Caption = value;
						this.OnPropertyChanged("Caption");
					}
				}
			}
		}

		public class JoinedQueryCoalescedFieldViewModel : JoinedQueryViewModel.JoinedQueryCalculatedFieldViewModel
		{
			private SyncedObservableCollection<Data.Relational.JoinedQuery.FieldReference, JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel> _fields;

			private JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel _selectedCoalesceField;

			/// <summary>
			/// Assumes the model calculation is a CoalescedField; the cast throws otherwise.
			/// </summary>
			protected Data.Relational.JoinedQuery.CoalescedField Coalesce
			{
				get
				{
					return (Data.Relational.JoinedQuery.CoalescedField)this.Calculation;
				}
			}

			public JoinedQueryCoalescedFieldViewModel()
			{
			}

			public JoinedQueryCoalescedFieldViewModel(ApplicationContext ctx) : base(ctx)
			{
			}

			public JoinedQueryCoalescedFieldViewModel(ApplicationContext ctx, JoinedQueryViewModel jqvm, Data.Relational.JoinedQuery.CoalescedField calc) : base(ctx, jqvm, calc)
			{
				// Each model field reference is paired with the result column that has the same
				// sub-query guid and field name. The pairing gives null when ResultColumns is not
				// built yet or no column matches.
				this.Fields = new SyncedObservableCollection<Data.Relational.JoinedQuery.FieldReference, JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel>(this.Coalesce.Fields, (Data.Relational.JoinedQuery.FieldReference fr) => new JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel(base.Context, fr, (this._jqvm.ResultColumns == null) ? null : this._jqvm.ResultColumns.FirstOrDefault((JoinedQueryViewModel.JoinedColumnViewModel c) => c.QueryGuid == fr.QueryGuid && c.Field == fr.FieldName)), (JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel c) => c.FieldRef, null, null, false);
			}

			public SyncedObservableCollection<Data.Relational.JoinedQuery.FieldReference, JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel> Fields
			{
				get
				{
					return this._fields;
				}
				set
				{
					if (this._fields != value)
					{
						this._fields = value;
						this.OnPropertyChanged("Fields");
					}
				}
			}

			public JoinedQueryViewModel.JoinedQueryFieldReferenceViewModel SelectedCoalesceField
			{
				get
				{
					return this._selectedCoalesceField;
				}
				set
				{
					if (this._selectedCoalesceField != value)
					{
						this._selectedCoalesceField = value;
						this.OnPropertyChanged("SelectedCoalesceField");
					}
				}
			}
		}

		/// <summary>
		/// Links one model field reference to the result column it names.
		/// </summary>
		public class JoinedQueryFieldReferenceViewModel : ViewModelBase
		{
			private Data.Relational.JoinedQuery.FieldReference _fieldRef;

			private JoinedQueryViewModel.JoinedColumnViewModel _column;

			public JoinedQueryFieldReferenceViewModel()
			{
				// Starts with a fresh model reference, so FieldRef is not null even without a
				// column.
				this._fieldRef = new Data.Relational.JoinedQuery.FieldReference();
			}

			public JoinedQueryFieldReferenceViewModel(ApplicationContext context, Data.Relational.JoinedQuery.FieldReference fieldRef, JoinedQueryViewModel.JoinedColumnViewModel column) : base(context)
			{
				this._fieldRef = fieldRef;
				this.Column = column;
			}

			public Data.Relational.JoinedQuery.FieldReference FieldRef
			{
				get
				{
					return this._fieldRef;
				}
			}

			public JoinedQueryViewModel.JoinedColumnViewModel Column
			{
				get
				{
					return this._column;
				}
				// The picked column's sub-query guid and field name are copied into the model
				// reference, so the model and the view model name the same column.
				set
				{
					if (this._column != value)
					{
						this._column = value;
						this._fieldRef.QueryGuid = this._column.QueryGuid;
						this._fieldRef.FieldName = this._column.Field;
						this.OnPropertyChanged("Column");
					}
				}
			}

			public string Caption
			{
				get
				{
					// Both captions come from the linked result column and are null while none is
					// linked.
					return (this.Column == null) ? null : this.Column.Caption;
				}
			}

			public string CaptionWithTable
			{
				get
				{
					return (this.Column == null) ? null : this.Column.CaptionWithTable;
				}
			}
		}
	}
}
