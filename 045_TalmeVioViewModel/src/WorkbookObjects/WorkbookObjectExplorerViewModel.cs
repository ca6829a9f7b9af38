using TalmeVio.ViewModel.ViewModels;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.WorkbookObjects
{
	/// <summary>
	/// Lists a workbook's sheets and their slicers, grids, tables and query generators, grouped
	/// into captioned collections whose visibility is set by the Show flags.
	/// </summary>
	public class WorkbookObjectExplorerViewModel : ViewModelBase
	{
		public override string HelpUrl => "https://help.example/customize-publishing-dependencies-ecba4dfe-135a-4003-8906-98e3dd6b96d5";

		public WorkbookObjectExplorerViewModel(ApplicationContext ctx)
			: base(ctx)
		{
			// Every object kind starts visible, but empty collections stay hidden until
			// ShowEmptyCollections is set.
			ShowSlicers = ShowWorksheets = ShowGrids = ShowTables = ShowQueryGenerators = true;
			ShowEmptyCollections = false;
			// Only user worksheets are listed. Each worksheet view model keeps this instance so it
			// can read the Show flags when its own collections are enumerated.
			Worksheets = new WorksheetViewModelCollection(GetString("Worksheets"),
				from ws in Workbook.Worksheets.UserWorksheets
				select new WorksheetViewModel(Context, ws, this));
			// Workbook-level slicers are wrapped from the Slicer of each entry, while worksheet
			// slicers are wrapped directly.
			Slicers = new SlicerViewModelCollection(GetString("Slicers"),
				from s in Workbook.DimensionSlicers select new SlicerViewModel(Context, s.Slicer));
		}

		/// <summary>
		/// The Show flags raise no change notification, so a bound view sees a new value only when
		/// it reads ObjectCollections again.
		/// </summary>
		public bool ShowSlicers { get; set; }
		public bool ShowWorksheets { get; set; }
		public bool ShowGrids { get; set; }
		public bool ShowTables { get; set; }
		public bool ShowQueryGenerators { get; set; }
		public bool ShowEmptyCollections { get; set; }

		/// <summary>
		/// This is built fresh on every read from the current flags and counts. Slicers always come
		/// before worksheets, and grids, tables and query generators are never listed at this
		/// level.
		/// </summary>
		public IEnumerable<object> ObjectCollections
		{
			get
			{
				if (ShowSlicers)
					if (ShowEmptyCollections || Slicers.Count > 0)
						yield return Slicers;
				if (ShowWorksheets)
					if (ShowEmptyCollections || Worksheets.Count > 0)
						yield return Worksheets;
			}
		}

		/// <summary>
		/// Gets a collection of all the worksheets. Can include empty collections.
		/// </summary>
		public WorksheetViewModelCollection Worksheets
		{
			get => _worksheets;
			set
			{
				// The change notification is raised only when a different instance is assigned.
				if (Worksheets != value)
				{
					_worksheets = value;
					OnPropertyChanged(nameof(Worksheets));
				}
			}
		}
		WorksheetViewModelCollection _worksheets;

		/// <summary>
		/// Gets a collection of all the slicers. Can include empty collections.
		/// </summary>
		public SlicerViewModelCollection Slicers
		{
			get => _slicers;
			set
			{
				if (Slicers != value)
				{
					_slicers = value;
					OnPropertyChanged(nameof(Slicers));
				}
			}
		}
		SlicerViewModelCollection _slicers;

		/// <summary>
		/// Represents a single worksheet
		/// </summary>
		public class WorksheetViewModel : ViewModelBase
		{
			/// <summary>
			/// The collections are filled once here from the worksheet's current contents. Later
			/// changes to the worksheet are not picked up until a new view model is built.
			/// </summary>
			public WorksheetViewModel(ApplicationContext ctx, Worksheet worksheet, WorkbookObjectExplorerViewModel parent)
				: base(ctx)
			{
				Worksheet = worksheet;
				_parent = parent;
				Slicers = new SlicerViewModelCollection(GetString("Slicers"),
					from s in worksheet.DimensionSlicers
					select new SlicerViewModel(Context, s));
				Grids = new GridViewModelCollection(GetString("Grids"),
					from g in worksheet.Grids
					select new GridViewModel(Context, g));
				Tables = new TableViewModelCollection(GetString("Tables"),
					from t in worksheet.Tables
					select new TableViewModel(Context, t));
				QueryGenerators = new QueryGeneratorViewModelCollection(GetString("QueryGenerators"),
					from g in worksheet.QueryGenerators
					select new QueryGeneratorViewModel(Context, g));
			}

			private WorkbookObjectExplorerViewModel _parent;
			public Worksheet Worksheet { get; private set; }

			/// <summary>
			/// Gets the worksheet name
			/// </summary>
			public string Name => Worksheet.Name;

			/// <summary>
			/// Gets the list of collections
			/// </summary>
			public IEnumerable<object> ObjectCollections
			{
				// The order is fixed as slicers, grids, tables, then query generators. Each kind
				// is filtered by the parent's flags, so toggling a flag on the parent affects
				// every worksheet.
				get
				{
					if (_parent.ShowSlicers)
						if (_parent.ShowEmptyCollections || Slicers.Count > 0)
							yield return Slicers;
					if (_parent.ShowGrids)
						if (_parent.ShowEmptyCollections || Grids.Count > 0)
							yield return Grids;
					if (_parent.ShowTables)
						if (_parent.ShowEmptyCollections || Tables.Count > 0)
							yield return Tables;
					if (_parent.ShowQueryGenerators)
						if (_parent.ShowEmptyCollections || QueryGenerators.Count > 0)
							yield return QueryGenerators;
				}
			}

			/// <summary>
			/// Gets a collection of slicers for this worksheet
			/// </summary>
			public SlicerViewModelCollection Slicers
			{
				get => _slicers;
				set
				{
					if (Slicers != value)
					{
						_slicers = value;
						OnPropertyChanged(nameof(Slicers));
					}
				}
			}
			SlicerViewModelCollection _slicers;

			/// <summary>
			/// Gets a collection of grids for this worksheet
			/// </summary>
			public GridViewModelCollection Grids
			{
				get => _grids;
				set
				{
					if (Grids != value)
					{
						_grids = value;
						OnPropertyChanged(nameof(Grids));
					}
				}
			}
			GridViewModelCollection _grids;

			/// <summary>
			/// Gets a collection of tables for this worksheet
			/// </summary>
			public TableViewModelCollection Tables
			{
				get => _tables;
				set
				{
					if (Tables != value)
					{
						_tables = value;
						OnPropertyChanged(nameof(Tables));
					}
				}
			}
			TableViewModelCollection _tables;

			/// <summary>
			/// Gets a collection of query generators for this worksheet
			/// </summary>
			public QueryGeneratorViewModelCollection QueryGenerators
			{
				get => _generators;
				set
				{
					if (QueryGenerators != value)
					{
						_generators = value;
						OnPropertyChanged(nameof(QueryGenerators));
					}
				}
			}
			QueryGeneratorViewModelCollection _generators;
		}


		/// <summary>
		/// Base for the entries a user can pick, which exposes the underlying model object by its
		/// guid interface.
		/// </summary>
		public abstract class DepObjViewModel : ViewModelBase
		{
			public DepObjViewModel(ApplicationContext ctx) : base(ctx) { }

			public abstract IGuidObject GuidObject { get; }
		}

		/// <summary>
		/// Represents a single grid on a sheet
		/// </summary>
		public class GridViewModel : DepObjViewModel
		{
			public GridViewModel(ApplicationContext ctx, Grid grid) : base(ctx) => Grid = grid;

			public Grid Grid { get; private set; }
			public override IGuidObject GuidObject => Grid;

			/// <summary>
			/// The caption is looked up through the service locator on every read, so a caption
			/// provider must be registered before binding.
			/// </summary>
			public string Caption => ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(Grid);
		}

		/// <summary>
		/// Represents a single table on the sheet
		/// </summary>
		public class TableViewModel : DepObjViewModel
		{
			public TableViewModel(ApplicationContext ctx, Table tbl) : base(ctx) => Table = tbl;

			public Table Table { get; private set; }
			public override IGuidObject GuidObject => Table;

			public string Caption => ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(Table);
		}

		/// <summary>
		/// Represents a single slicer
		/// </summary>
		public class SlicerViewModel : DepObjViewModel
		{
			public SlicerViewModel(ApplicationContext ctx, DimensionSlicer slicer) : base(ctx) => Slicer = slicer;

			public DimensionSlicer Slicer { get; private set; }
			public override IGuidObject GuidObject => Slicer;

			public string Caption => ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(Slicer);
		}

		/// <summary>
		/// Represents a single query generator on a sheet
		/// </summary>
		public class QueryGeneratorViewModel : DepObjViewModel
		{
			public QueryGeneratorViewModel(ApplicationContext ctx, QueryGenerator gen) : base(ctx) => Generator = gen;

			public QueryGenerator Generator { get; private set; }
			public override IGuidObject GuidObject => Generator;

			public string Caption => ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(Generator);
		}

		/// <summary>
		/// Represents a collection of viewmodel objects, with a caption
		/// </summary>
		public class CaptionedList<T> : List<T>
		{
			public CaptionedList(string caption, IEnumerable<T> collection) : base(collection) => Caption = caption;

			/// <summary>
			/// Gets the caption shown for this collection
			/// </summary>
			public string Caption { get; private set; }
		}

		/// <summary>
		/// Represents a collection of worksheets, with a caption
		/// </summary>
		public class WorksheetViewModelCollection : CaptionedList<WorksheetViewModel>
		{
			public WorksheetViewModelCollection(string caption, IEnumerable<WorksheetViewModel> collection)
				: base(caption, collection) { }
		}

		/// <summary>
		/// Represents a collection of grids, with a caption
		/// </summary>
		public class GridViewModelCollection : CaptionedList<GridViewModel>
		{
			public GridViewModelCollection(string caption, IEnumerable<GridViewModel> collection)
				: base(caption, collection) { }
		}

		/// <summary>
		/// Represents a collection of tables, with a caption
		/// </summary>
		public class TableViewModelCollection : CaptionedList<TableViewModel>
		{
			public TableViewModelCollection(string caption, IEnumerable<TableViewModel> collection)
				: base(caption, collection) { }
		}

		/// <summary>
		/// Represents a collection of slicers, with a caption
		/// </summary>
		public class SlicerViewModelCollection : CaptionedList<SlicerViewModel>
		{
			public SlicerViewModelCollection(string caption, IEnumerable<SlicerViewModel> collection)
				: base(caption, collection) { }
		}

		/// <summary>
		/// Represents a collection of query generators, with a caption
		/// </summary>
		public class QueryGeneratorViewModelCollection : CaptionedList<QueryGeneratorViewModel>
		{
			public QueryGeneratorViewModelCollection(string caption, IEnumerable<QueryGeneratorViewModel> collection)
				: base(caption, collection) { }
		}
	}
}
