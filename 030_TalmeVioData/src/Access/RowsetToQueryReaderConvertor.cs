/*
 * Converts a rowset, delivered through the RowsetReaderHandler callbacks, into the axes, members
 * and cells of a QueryReaderHandler. The Create factories choose one of three nested subclasses
 * from the measure count and from whether the first hierarchy is the measures placeholder, and
 * Setup validates and stores the hierarchy and measure columns by name or by index. Callbacks must
 * come in order: OnBeforeHeaders, OnHeader for each column, OnAfterHeaders (which resolves columns
 * and builds a DataTable of value and sort columns), OnBeforeData, OnData for each cell,
 * OnAfterData (which sizes the axes) and OnEnd. OnEnd sorts the DataTable, can renumber members
 * into value order, and pushes axis info, members and cells to the handler. Consecutive values
 * that share a cell ordinal are grouped, and numeric groups are aggregated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

using TalmeVio.Collections;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// A convertor that transforms a rowset into a querytable.
	/// </summary>
	public abstract class RowsetToQueryReaderConvertor : RowsetReaderHandler
	{
		/// <summary>The exception thrown when the setup is invalid.</summary>
		public class InvalidSetupException : Exception
		{
			/// <summary>Initializes a new instance of the <see cref="RowsetToQueryReaderConvertor.InvalidSetupException"/> class.</summary>
			/// <returns>A <see cref="RowsetToQueryReaderConvertor.InvalidSetupException" />.</returns>
			public InvalidSetupException()
				: base("Invalid Setup") { }

			/// <summary>Initializes a new instance of the <see cref="RowsetToQueryReaderConvertor.InvalidSetupException"/> class.</summary>
			/// <param name="message"></param>
			/// <returns>A <see cref="RowsetToQueryReaderConvertor.InvalidSetupException" />.</returns>
			public InvalidSetupException(string message)
				: base(message) { }
		}

		/// <summary>
		/// Creates a <see cref="RowsetToQueryReaderConvertor"/> to convrt a rowset into a querytable.
		/// </summary>
		/// <param name="currentCulture">The culture to use for formatting e.g. dates.</param>
		/// <param name="handler">The <see cref="QueryReaderHandler"/> to handle the converted cells.</param>
		/// <param name="hierarchies">The column names and axis to use as headers.</param>
		/// <param name="measures">The column names to use as measure data. May use multiple columns.</param>
		/// <returns>A <see cref="RowsetToQueryReaderConvertor"/> object.</returns>
		public static RowsetToQueryReaderConvertor Create(CultureInfo currentCulture, QueryReaderHandler handler, IList<Tuple<Axes, string>> hierarchies, IList<MeasureColumn> measures)
		{
			// One measure always gets the single-measure convertor, wherever the placeholder sits.
			// With several measures, a placeholder as the first hierarchy (which validation
			// requires to be on Columns) selects the column-measure convertor, and otherwise the
			// multiple-measure one. hierarchies[0] is read before Setup validates, so an empty
			// hierarchy list with a measure count other than one fails here with the list's
			// indexing error rather than an InvalidSetupException.
			RowsetToQueryReaderConvertor convertor;
			if (measures.Count == 1)
			{
				convertor = new RowsetToQueryReaderConvertorSingleMeasure(currentCulture, handler);
			}
			else if (hierarchies[0].Item2 == MeasuresHierarchyName)
			{
				convertor = new RowsetToQueryReaderConvertorMultipleColumnMeasure(currentCulture, handler);
			}
			else
			{
				convertor = new RowsetToQueryReaderConvertorMultipleMeasure(currentCulture, handler);
			}

			// Setup throws InvalidSetupException when the layout breaks a rule, so no convertor is
			// returned in that case.
			convertor.Setup(hierarchies, measures);

			return convertor;
		}

		/// <summary>
		/// Creates a <see cref="RowsetToQueryReaderConvertor"/> to convrt a rowset into a querytable.
		/// </summary>
		/// <param name="currentCulture">The culture to use for formatting e.g. dates.</param>
		/// <param name="handler">The <see cref="QueryReaderHandler"/> to handle the converted cells.</param>
		/// <param name="hierarchies">The column indexes and axis to use as headers.</param>
		/// <param name="measures">The column indexes and agregate methods to use as measure data. May use multiple columns.</param>
		/// <returns>A <see cref="RowsetToQueryReaderConvertor"/> object.</returns>
		public static RowsetToQueryReaderConvertor Create(CultureInfo currentCulture, QueryReaderHandler handler, IList<Tuple<Axes, int>> hierarchies, IList<Tuple<int, AggregateTypes>> measures)
		{
			// Same selection as the name-based overload, with MeasuresHierarchyIndex
			// (int.MinValue) as the placeholder instead of MeasuresHierarchyName.
			RowsetToQueryReaderConvertor convertor;
			if (measures.Count == 1)
			{
				convertor = new RowsetToQueryReaderConvertorSingleMeasure(currentCulture, handler);
			}
			else if (hierarchies[0].Item2 == MeasuresHierarchyIndex)
			{
				convertor = new RowsetToQueryReaderConvertorMultipleColumnMeasure(currentCulture, handler);
			}
			else
			{
				convertor = new RowsetToQueryReaderConvertorMultipleMeasure(currentCulture, handler);
			}

			convertor.Setup(hierarchies, measures);

			return convertor;
		}

		/// <summary>
		/// Reached only through the nested subclasses. SortMembers defaults to true, so members are
		/// renumbered into value order unless a caller turns it off before OnEnd.
		/// </summary>
		internal RowsetToQueryReaderConvertor(CultureInfo currentCulture, QueryReaderHandler handler)
		{
			this._currentCulture = currentCulture;
			this._handler = handler;
			SortMembers = true;
		}

		/// <summary>Gets or sets if the header members should be sorted.</summary>
		/// <returns>If the header members should be sorted.</returns>
		public bool SortMembers { get; set; }

		/// <summary>
		/// Keeps only the measures' field names for validation and column lookup, and keeps their
		/// aggregate functions in a parallel array at the same positions. Clearing the index-based
		/// fields sends OnAfterHeaders down the name-matching path, because it tests
		/// _hierarchiesColName for null.
		/// </summary>
		internal void Setup(IList<Tuple<Axes, string>> hierarchies, IList<MeasureColumn> measures)
		{
			string[] measuresStrs = measures.Select(m => m.FieldName.Value).ToArray();

			string message;
			if (!ValidateSetup<string>(hierarchies, measuresStrs, MeasuresHierarchyName, out message))
			{
				throw new InvalidSetupException(message);
			}

			this._hierarchiesColName = hierarchies;
			this._measuresColName = measuresStrs;
			this._hierarchiesColIdx = null;
			this._measuresColIdx = null;
			this._measuresAggTypes = measures.Select(m => m.AggregateFunction).ToArray();
		}

		/// <summary>
		/// Index-based counterpart of the name Setup. Nulling the name fields sends OnAfterHeaders
		/// down the index-matching branch.
		/// </summary>
		internal void Setup(IList<Tuple<Axes, int>> hierarchies, IList<Tuple<int, AggregateTypes>> measures)
		{
			int[] measuresInts = measures.Select(m => m.Item1).ToArray();

			string message;
			if (!ValidateSetup<int>(hierarchies, measuresInts, MeasuresHierarchyIndex, out message))
			{
				throw new InvalidSetupException(message);
			}

			this._hierarchiesColIdx = hierarchies;
			this._measuresColIdx = measuresInts;
			this._hierarchiesColName = null;
			this._measuresColName = null;
			this._measuresAggTypes = measures.Select(m => m.Item2).ToArray();
		}

		/// <summary>
		/// Checks, in this order, that both lists are non-empty, that no key appears twice across
		/// hierarchies and measures together, that the first hierarchy is on Columns, that axes
		/// never skip or go back, and that several measures come with a placeholder among the
		/// hierarchies. The first rule that fails sets message and returns false.
		/// </summary>
		private bool ValidateSetup<T>(IList<Tuple<Axes, T>> hierarchies, IList<T> measures, T measuresHierIndicator, out string message) where T : IEquatable<T>
		{
			if (hierarchies.Count == 0 || measures.Count == 0)
			{
				message = "There must be at least one hierarchy and measure.";
				return false;
			}

			// Hierarchy keys and measure keys are pooled, so a column can't be both a header and a
			// measure, and the placeholder can appear at most once. Example: hierarchies (Columns,
			// 3), (Rows, 5) with measures 5 and 7 fail, because 5 occurs twice.
			if (hierarchies.Select(hier => hier.Item2).Concat(measures).Select(col => col).GroupBy(col => col).Where(colGroup => colGroup.Count() > 1).Select(colGroup => colGroup.Key).Any())
			{
				message = "Column used multiple times as hierarchy or measure.";
				return false;
			}

			if (hierarchies[0].Item1 != Axes.Columns)
			{
				message = "Columns is not the first axis.";
				return false;
			}
			// Each axis must equal the one before it or the one NextAxis gives for it. Example:
			// Columns, Rows, Rows, Pages passes, while Columns, Pages fails at Pages, because
			// after Columns only Columns or Rows is accepted.
			Axes nextAxis = hierarchies[0].Item1;
			for (int i = 0; i < hierarchies.Count; i++)
			{
				Axes axis = hierarchies[i].Item1;
				if (axis != nextAxis && axis != NextAxis(nextAxis))
				{
					message = "Axes are not in order.";
					return false;
				}
				nextAxis = axis;
			}

			// With one measure the placeholder is optional. With more it is required, because the
			// multi-measure convertors lay the measures out as members of the placeholder
			// hierarchy.
			if (measures.Count > 1 && !hierarchies.Any(h => h.Item2.Equals(measuresHierIndicator)))
			{
				message = "Multiple measures selected on headers.";
				return false;
			}

			message = null;
			return true;
		}

		/// <summary>
		/// Gives the axis allowed after lastAxis in the order Columns, Rows, Pages, Sections,
		/// Chapters, Axis5. Any other input, Axis5 included, yields User.
		/// </summary>
		private Axes NextAxis(Axes lastAxis)
		{
			switch (lastAxis)
			{
				case Axes.Columns:
					return Axes.Rows;
				case Axes.Rows:
					return Axes.Pages;
				case Axes.Pages:
					return Axes.Sections;
				case Axes.Sections:
					return Axes.Chapters;
				case Axes.Chapters:
					return Axes.Axis5;
				default:
					return Axes.User;
			}
		}

		/// <summary>
		/// The culture is passed to the member stringifier in OutputMembers. The handler receives
		/// everything emitted from OnEnd.
		/// </summary>
		protected CultureInfo _currentCulture;
		protected QueryReaderHandler _handler;

		// numeric dataTypes don't format back into the same string that's passed in to the dbaccess handler,
		// so we keep dictionaries of the keys that have been passed to us (and some dictionaries for dates and bools)
		protected IDictionary<double?, int>[] _numericMemberIndexes;
		/// <summary>
		/// Each array is indexed by the rowset column's Index and sized to the header count. Only
		/// the slots of hierarchy columns of the matching data type get a dictionary, and the rest
		/// stay null.
		/// </summary>
		protected IDictionary<DateTime?, int>[] _dateTimeMemberIndexes;
		protected IDictionary<bool?, int>[] _booleanMemberIndexes;
		protected IDictionary<string, int>[] _otherMemberIndexes;

		/// <summary>
		/// After Setup, exactly one of the name pair and the index pair is non-null, and the one in
		/// use decides how OnAfterHeaders matches rowset columns.
		/// </summary>
		protected IList<Tuple<Axes, string>> _hierarchiesColName;
		protected IList<string> _measuresColName;

		protected IList<Tuple<Axes, int>> _hierarchiesColIdx;
		protected IList<int> _measuresColIdx;

		/// <summary>
		/// Holds the aggregate function of each measure at the measure's position in the setup
		/// list. CreateOutputs copies it into each OutputMeasure.
		/// </summary>
		protected IList<AggregateTypes> _measuresAggTypes;

		/// <summary>
		/// _outputHierarchies and _outputMeasures keep setup order. The ByColumnIndex lists hold
		/// the same objects at the rowset column's Index, with null where the column is unused, so
		/// OnData can route a cell with a single lookup.
		/// </summary>
		protected List<OutputHierarchy> _outputHierarchies;
		protected List<OutputMeasure> _outputMeasures;
		protected List<OutputHierarchy> _outputHierarchiesByColumnIndex;
		protected List<OutputMeasure> _outputMeasuresByColumnIndex;

		/// <summary>The name of the hierarchy to use for generating measure headers.</summary>
		public const string MeasuresHierarchyName = "__dummyxl3measureshierarchy__";

		/// <summary>The column index of the hierarchy to use for generating measure headers.</summary>
		public const int MeasuresHierarchyIndex = int.MinValue;

		public override bool ReadHeaders
		{
			get
			{
				return true;
			}
		}

		public override bool ReadData
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Rowset columns in the order their OnHeader calls arrived. The list is rebuilt by each
		/// OnBeforeHeaders.
		/// </summary>
		public List<RowsetColumn> Columns
		{
			get;
			private set;
		}

		/// <summary>
		/// Resets the column list and all output lists. The member dictionaries and the DataTable
		/// are rebuilt only later, in OnAfterHeaders.
		/// </summary>
		public override void OnBeforeHeaders()
		{
			this.Columns = new List<RowsetColumn>();
			_outputHierarchies = new List<OutputHierarchy>();
			_outputMeasures = new List<OutputMeasure>();
			_outputHierarchiesByColumnIndex = new List<OutputHierarchy>();
			_outputMeasuresByColumnIndex = new List<OutputMeasure>();
		}

		public override void OnHeader(RowsetColumn Column)
		{
			this.Columns.Add(Column);
		}

		/// <summary>
		/// Resolves every setup entry to a received column. By name, a column matches on exact
		/// FieldName or on Caption compared case-insensitively in the current culture; by index, it
		/// matches on RowsetColumn.Index. The member-index arrays are sized to the header count and
		/// the DataTable is replaced, so this must run after all OnHeader calls and before any
		/// OnData.
		/// </summary>
		public override void OnAfterHeaders()
		{
			if (_hierarchiesColName != null)
			{
				CreateOutputs(_hierarchiesColName, _measuresColName, RowsetToQueryReaderConvertor.MeasuresHierarchyName, (RowsetColumn c, string name) => c.FieldName == name || String.Equals(c.Caption, name, StringComparison.CurrentCultureIgnoreCase));
			}
			else
			{
				CreateOutputs(_hierarchiesColIdx, _measuresColIdx, RowsetToQueryReaderConvertor.MeasuresHierarchyIndex, (RowsetColumn c, int idx) => c.Index == idx);
			}

			_numericMemberIndexes = new IDictionary<double?, int>[Columns.Count];
			_dateTimeMemberIndexes = new IDictionary<DateTime?, int>[Columns.Count];
			_booleanMemberIndexes = new IDictionary<bool?, int>[Columns.Count];
			_otherMemberIndexes = new IDictionary<string, int>[Columns.Count];

			_dt = new DataTable();

			CreateHierarchyColumns();
			CreateMeasureColumns();
		}

		/// <summary>
		/// Each non-placeholder hierarchy gets a fresh member dictionary for its data type and two
		/// DataTable columns: a typed value column and an int sort column that holds the member's
		/// index. The placeholder gets neither here, which is why the base GetSortString skips it.
		/// </summary>
		protected virtual void CreateHierarchyColumns()
		{
			// create columns for all hierarchies
			foreach (OutputHierarchy dim in _outputHierarchies)
			{
				if (!dim.IsMeas)
				{
					DataTypes dt = dim.Column.DataType;
					switch (dt)
					{
						case DataTypes.Boolean:
							// remember what's in each output column so that we can figure out where to send it
							_booleanMemberIndexes[dim.Column.Index] = new DictionaryWithNullKeyStruct<bool, int>();
							break;
						case DataTypes.DateTime:
							// remember what's in each output column so that we can figure out where to send it
							_dateTimeMemberIndexes[dim.Column.Index] = new DictionaryWithNullKeyStruct<DateTime, int>();
							break;
						case DataTypes.Numeric:
							// remember what's in each output column so that we can figure out where to send it
							_numericMemberIndexes[dim.Column.Index] = new DictionaryWithNullKeyStruct<double, int>();
							break;
						case DataTypes.Other:
							// remember what's in each output column so that we can figure out where to send it
							_otherMemberIndexes[dim.Column.Index] = new DictionaryWithNullKey<string, int>();
							break;
						default:
							throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", dt, "dt"));
					}
					_dt.Columns.Add(dim.DtValueColName, GetType(dt));
					_dt.Columns.Add(dim.DtSortColName, typeof(int));
				}
			}
		}

		/// <summary>
		/// Adds one DataTable column per measure, typed from the measure's data type and named m0,
		/// m1 and so on by measure position.
		/// </summary>
		protected virtual void CreateMeasureColumns()
		{
			// create columns for all measures
			foreach (OutputMeasure col in this._outputMeasures)
			{
				_dt.Columns.Add(col.DtColName, GetType(col.Column.DataType));
			}
		}

		/// <summary>
		/// Builds OutputHierarchy entries in setup order, with DataTable column names h{n} and i{n}
		/// taken from hierarchy position n, and a Dim giving the hierarchy's place within a run on
		/// the same axis. Example: Columns, Rows, Rows gives Dim 0, 0, 1. A key that matches no
		/// received column throws a plain Exception.
		/// </summary>
		private void CreateOutputs<T>(IList<Tuple<Axes, T>> hierarchies, IList<T> measures, T measuresHierIndicator, Func<RowsetColumn, T, bool> pred) where T : IEquatable<T>
		{
			Axes lastAxis = Axes.User;
			int dim = -1;
			for (int ax = 0; ax < hierarchies.Count; ax++)
			{
				Tuple<Axes, T> tup = hierarchies[ax];

				// The placeholder has no rowset column, so it is stored with a null Column and
				// IsMeas set.
				bool isMeas = tup.Item2.Equals(measuresHierIndicator);
				RowsetColumn col;
				if (isMeas)
				{
					col = null;
				}
				else
				{
					col = Columns.Find(c => pred.Invoke(c, tup.Item2));

					if (col == null) throw new Exception("Could not find column " + tup.Item2);
				}

				// Validation keeps equal axes adjacent, so a repeated axis here is always the
				// previous one, and Dim counts positions within that axis. lastAxis starts at
				// User, so the first hierarchy opens a run at Dim 0.
				if (tup.Item1 == lastAxis)
				{
					dim++;
				}
				else
				{
					lastAxis = tup.Item1;
					dim = 0;
				}

				_outputHierarchies.Add(new OutputHierarchy(col, tup.Item1, dim, "h" + ax, "i" + ax, isMeas));
			}

			// Measure n is named m{n} and takes _measuresAggTypes[n], which relies on the
			// aggregate array being in the same order as the measure keys.
			for (int meas = 0; meas < measures.Count; meas++)
			{
				T name = measures[meas];
				RowsetColumn col = Columns.Find(c => pred.Invoke(c, name));
				if (col == null) throw new Exception("Could not find column " + name);
				this._outputMeasures.Add(new OutputMeasure(col, meas, "m" + meas, this._measuresAggTypes[meas]));
			}

			// Both lookups are padded to the header count before they are indexed. Slots for
			// columns that are neither hierarchy nor measure stay null, and OnData ignores cells
			// from those columns.
			while (_outputHierarchiesByColumnIndex.Count < Columns.Count)
			{
				_outputHierarchiesByColumnIndex.Add(null);
			}
			while (_outputMeasuresByColumnIndex.Count < Columns.Count)
			{
				_outputMeasuresByColumnIndex.Add(null);
			}

			foreach (OutputHierarchy hier in _outputHierarchies)
			{
				if (!hier.IsMeas)
				{
					_outputHierarchiesByColumnIndex[hier.Column.Index] = hier;
				}
			}
			foreach (OutputMeasure meas in _outputMeasures)
			{
				_outputMeasuresByColumnIndex[meas.Column.Index] = meas;
			}
		}

		/// <summary>
		/// Read-only description of one header hierarchy: its rowset column (null for the
		/// placeholder), its axis, its Dim within that axis, and the DataTable columns that hold
		/// its value and member index.
		/// </summary>
		protected class OutputHierarchy
		{
			private RowsetColumn _col;
			private Axes _axis;
			private int _dim;
			private string _dtValColName;
			private string _dtSortColName;
			private bool _isMeas;

			internal OutputHierarchy(RowsetColumn col, Axes axis, int dim, string dtValColName, string dtSortColName, bool isMeas)
			{
				this._col = col;
				this._axis = axis;
				this._dim = dim;
				this._dtValColName = dtValColName;
				this._dtSortColName = dtSortColName;
				this._isMeas = isMeas;
			}

			public RowsetColumn Column
			{
				get
				{
					return _col;
				}
			}

			public Axes Axis
			{
				get
				{
					return _axis;
				}
			}

			public int Dim
			{
				get
				{
					return _dim;
				}
			}

			public string DtValueColName
			{
				get
				{
					return _dtValColName;
				}
			}

			public string DtSortColName
			{
				get
				{
					return _dtSortColName;
				}
			}

			public bool IsMeas
			{
				get
				{
					return _isMeas;
				}
			}
		}

		/// <summary>
		/// Read-only description of one measure: its rowset column, its position in the measure
		/// list (also its member index on the placeholder hierarchy), its DataTable column name and
		/// its aggregate function.
		/// </summary>
		protected class OutputMeasure
		{
			private RowsetColumn _col;
			private string _dtColName;
			private int _measIdx;
			private AggregateTypes _agg;

			internal OutputMeasure(RowsetColumn col, int measIdx, string dtColName, AggregateTypes agg)
			{
				this._col = col;
				this._measIdx = measIdx;
				this._dtColName = dtColName;
				this._agg = agg;
			}

			public RowsetColumn Column
			{
				get
				{
					return _col;
				}
			}

			public int MeasureIndex
			{
				get
				{
					return _measIdx;
				}
			}

			public string DtColName
			{
				get
				{
					return _dtColName;
				}
			}

			public AggregateTypes AggregateFunction
			{
				get
				{
					return _agg;
				}
			}
		}

		/// <summary>
		/// Maps the four reader data types to the CLR types stored in DataTable value columns, with
		/// numeric values held as double. Any other value throws NotImplementedException.
		/// </summary>
		private System.Type GetType(DataTypes dt)
		{
			switch (dt)
			{
				case DataTypes.Boolean:
					return typeof(bool);
				case DataTypes.DateTime:
					return typeof(DateTime);
				case DataTypes.Numeric:
					return typeof(double);
				case DataTypes.Other:
					return typeof(string);
				default:
					throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", dt, "dt"));
			}
		}

		// values to localise and construct into dimensions for the other handler
		protected int _rowIdx = -1;
		/// <summary>
		/// _rowIdx is the rowset Row of the DataTable row being filled. It is -1 before the first
		/// cell, so the first OnData always starts a new row.
		/// </summary>
		protected DataTable _dt;

		public override void OnBeforeData()
		{
			_rowIdx = -1;
		}

		/// <summary>
		/// Each typed overload turns null into DBNull for the DataTable and passes this column's
		/// slot in the array for its type. For measure or unused columns that slot is null, and the
		/// subclasses touch it only when the column is a hierarchy.
		/// </summary>
		public override void OnData(int Column, int Row, bool? Value)
		{
			OnData(Column, Row, Value, Value == null ? System.DBNull.Value : (object)Value.Value, _booleanMemberIndexes[Column]);
		}

		public override void OnData(int Column, int Row, DateTime? Value)
		{
			OnData(Column, Row, Value, Value == null ? System.DBNull.Value : (object)Value.Value, _dateTimeMemberIndexes[Column]);
		}

		public override void OnData(int Column, int Row, double? Value)
		{
			OnData(Column, Row, Value, Value == null ? System.DBNull.Value : (object)Value.Value, _numericMemberIndexes[Column]);
		}

		public override void OnData(int Column, int Row, string Value)
		{
			OnData(Column, Row, Value, Value ?? (object)System.DBNull.Value, _otherMemberIndexes[Column]);
		}

		/// <summary>
		/// Implementations use Value as the member key and write dbValue into the DataTable.
		/// </summary>
		protected abstract void OnData<T>(int Column, int Row, T Value, object dbValue, IDictionary<T, int> memberIndexMapper);

		/// <summary>
		/// Holds one entry per axis position: the product of the member counts of the hierarchies
		/// on that axis. _totalAxesSizes is derived from it by QueryReaderHandler.GetTotalSizes and
		/// is used to compute cell ordinals.
		/// </summary>
		int[] _axesSizes = null;
		int[] _totalAxesSizes;

		/// <summary>
		/// Member counts come from the dictionaries filled in OnData, while the placeholder
		/// contributes the number of measures. Example: one Columns hierarchy with 3 members and
		/// two Rows hierarchies with 2 and 4 members give a Columns size of 3 and a Rows size of 8.
		/// </summary>
		public override void OnAfterData()
		{
			var axesSizes = new List<int>();
			foreach (var o in this._outputHierarchies)
			{
				if (o.IsMeas)
				{
					this.AddAxisSize(o, this._outputMeasures.Count, axesSizes);
				}
				else
				{
					switch (o.Column.DataType)
					{
						case DataTypes.Boolean:
							this.AddAxisSize(o, _booleanMemberIndexes[o.Column.Index].Count, axesSizes);
							break;
						case DataTypes.DateTime:
							this.AddAxisSize(o, _dateTimeMemberIndexes[o.Column.Index].Count, axesSizes);
							break;
						case DataTypes.Numeric:
							this.AddAxisSize(o, _numericMemberIndexes[o.Column.Index].Count, axesSizes);
							break;
						case DataTypes.Other:
							this.AddAxisSize(o, _otherMemberIndexes[o.Column.Index].Count, axesSizes);
							break;
					}
				}
			}
			_axesSizes = axesSizes.ToArray();
			_totalAxesSizes = QueryReaderHandler.GetTotalSizes(this._axesSizes);
		}

		/// <summary>
		/// An axis already in the list has its size multiplied by members. A new axis is appended
		/// at its position, and any skipped positions before it are padded with 0.
		/// </summary>
		private void AddAxisSize(OutputHierarchy o, int members, List<int> axesSizes)
		{
			int axisPos = Axis.GetAxisPosition(o.Axis);
			if (axisPos < axesSizes.Count)
			{
				axesSizes[axisPos] *= members;
			}
			else
			{
				while (axesSizes.Count <= axisPos - 1)
					axesSizes.Add(0);
				axesSizes.Add(members);
			}
		}

		protected abstract void OutputCells(DataView dv);

		/// <summary>
		/// Emits the whole result in one pass: OnBegin, then axis info, members and cells, each
		/// only when the handler's matching Read flag is set, then OnEnd. Sorting comes first
		/// because it can renumber member indexes, and the member order and the cell ordinals must
		/// use the same numbering.
		/// </summary>
		public override void OnEnd()
		{
			DataView dv = SortDataTable();

			_handler.OnBegin();

			if (_handler.ReadAxesInfo)
			{
				_handler.OnBeforeAxesInfo();

				foreach (OutputHierarchy o in _outputHierarchies)
				{
					// The placeholder is reported under MeasuresHierarchyName, and every other
					// hierarchy under its rowset field name.
					string name = o.IsMeas ? MeasuresHierarchyName : o.Column.FieldName;
					_handler.OnAxesInfo(Axis.GetAxisPosition(o.Axis), name, null);
				}

				_handler.OnAfterAxesInfo();
			}

			if (_handler.ReadAxes)
			{
				_handler.OnBeforeAxes();
				foreach (OutputHierarchy o in _outputHierarchies)
				{
					if (o.IsMeas)
					{
						// Placeholder members are the measures in setup order, so member n is
						// measure n, the same index the cells use.
						OutputMembers(o, _outputMeasures);
					}
					else
					{
						// Members are emitted in ascending order of their stored index. After
						// sorting that is value order; otherwise it is first-seen order.
						switch (o.Column.DataType)
						{
							case DataTypes.Boolean:
								OutputMembers(o, _booleanMemberIndexes[o.Column.Index], DataTypeConversion.ToString);
								break;
							case DataTypes.DateTime:
								OutputMembers(o, _dateTimeMemberIndexes[o.Column.Index], DataTypeConversion.ToString);
								break;
							case DataTypes.Numeric:
								OutputMembers(o, _numericMemberIndexes[o.Column.Index], DataTypeConversion.ToString);
								break;
							case DataTypes.Other:
								OutputMembers(o, _otherMemberIndexes[o.Column.Index], DataTypeConversion.ToString);
								break;
						}
					}
				}

				_handler.OnAfterAxes();
			}

			if (_handler.ReadCellData)
			{
				_handler.OnBeforeCells();
				// Cell grouping state is reset before OutputCells. FlushCells then emits the last
				// group, which no later index change would trigger.
				this._lastCellIdx = -1;
				this._cellValues = new List<object>();
				OutputCells(dv);
				FlushCells();
				_handler.OnAfterCells();
			}

			_handler.OnEnd();
		}

		/// <summary>
		/// With SortMembers set, the sort columns are first rewritten into value order. Either way
		/// the view is sorted on the sort columns, never on the values.
		/// </summary>
		private DataView SortDataTable()
		{
			if (SortMembers)
			{
				WriteSortColumns();
			}

			string sort = GetSortString();
			return new DataView(_dt) { Sort = sort };
		}

		/// <summary>
		/// For each real hierarchy, picks the element type from the value column's DataType, writes
		/// value-ordered indices into its sort column, and copies them back into the member
		/// dictionary through the matching key conversion. Double columns are read with double?
		/// keys.
		/// </summary>
		private void WriteSortColumns()
		{
			for (int i = 0; i < this._outputHierarchies.Count; i++)
			{
				// for each dimension
				OutputHierarchy dim = this._outputHierarchies[i];
				DataColumn valueColumn = _dt.Columns[dim.DtValueColName];
				DataColumn sortColumn = _dt.Columns[dim.DtSortColName];
				// The placeholder has no Column and is skipped, so its sort column, where one
				// exists, keeps the measure index.
				if (dim.Column != null)
				{
					// write the sortColumn and sort the data values using the typed comparer
					if (valueColumn.DataType == typeof(bool))
					{
						Dictionary<bool, int> valueSortIndices = WriteSortColumn<bool>(dim, valueColumn, sortColumn);
						this.UpdateBooleanMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(byte))
					{
						Dictionary<byte, int> valueSortIndices = WriteSortColumn<byte>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(char))
					{
						Dictionary<char, int> valueSortIndices = WriteSortColumn<char>(dim, valueColumn, sortColumn);
						this.UpdateOtherMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(DateTime))
					{
						Dictionary<DateTime, int> valueSortIndices = WriteSortColumn<DateTime>(dim, valueColumn, sortColumn);
						this.UpdateDateTimeMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(decimal))
					{
						Dictionary<decimal, int> valueSortIndices = WriteSortColumn<decimal>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(double))
					{
						Dictionary<double?, int> valueSortIndices = WriteSortColumn<double?>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(Guid))
					{
						Dictionary<Guid, int> valueSortIndices = WriteSortColumn<Guid>(dim, valueColumn, sortColumn);
						this.UpdateOtherMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(short))
					{
						Dictionary<short, int> valueSortIndices = WriteSortColumn<short>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(int))
					{
						Dictionary<int, int> valueSortIndices = WriteSortColumn<int>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(long))
					{
						Dictionary<long, int> valueSortIndices = WriteSortColumn<long>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(sbyte))
					{
						Dictionary<sbyte, int> valueSortIndices = WriteSortColumn<sbyte>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(float))
					{
						Dictionary<float, int> valueSortIndices = WriteSortColumn<float>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(string))
					{
						Dictionary<string, int> valueSortIndices = WriteSortColumn<string>(dim, valueColumn, sortColumn);
						this.UpdateOtherMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(System.TimeSpan))
					{
						Dictionary<System.TimeSpan, int> valueSortIndices = WriteSortColumn<TimeSpan>(dim, valueColumn, sortColumn);
						this.UpdateOtherMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(ushort))
					{
						Dictionary<ushort, int> valueSortIndices = WriteSortColumn<ushort>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(uint))
					{
						Dictionary<uint, int> valueSortIndices = WriteSortColumn<uint>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
					else if (valueColumn.DataType == typeof(ulong))
					{
						Dictionary<ulong, int> valueSortIndices = WriteSortColumn<ulong>(dim, valueColumn, sortColumn);
						this.UpdateNumericMemberIndices(dim.Column, valueSortIndices);
					}
				}
			}
		}

		/// <summary>
		/// Null cells get the index just past the last distinct value, so they sort after every
		/// member. Example: values b, a, null, b give a=0 and b=1, the sort column becomes 1, 0, 2,
		/// 1, and the dictionary's null member, if present, is set to 2.
		/// </summary>
		private Dictionary<T, int> WriteSortColumn<T>(OutputHierarchy hierarchy, DataColumn valueColumn, DataColumn sortColumn)
		{
			Dictionary<T, int> valueSortIndices = this.GetValueSortIndices<T>(valueColumn);

			for (int i = 0; i < this._dt.Rows.Count; i++)
			{
				object value = this._dt.Rows[i][valueColumn];
				this._dt.Rows[i][sortColumn] = value == System.DBNull.Value ? valueSortIndices.Count : valueSortIndices[(T)value];
			}
			this.SetNullMemberIndex(hierarchy.Column, valueSortIndices.Count);

			return valueSortIndices;
		}

		/// <summary>
		/// Ranks the distinct non-null values from 0 in ascending order under the default comparer
		/// for T. Indices are handed out in the order the sorted distinct values are enumerated,
		/// because GetValuesInColumn drops DBNull cells before sorting.
		/// </summary>
		private Dictionary<T, int> GetValueSortIndices<T>(DataColumn valueColumn)
		{
			Dictionary<T, int> ret = new Dictionary<T, int>();
			int index = 0;
			IEnumerable<T> allSorted = this.GetValuesInColumn<T>(valueColumn).OrderBy(val => val); // sort into data values
			IEnumerable<T> allDistinct = allSorted.Distinct();
			foreach (T x in allDistinct)
			{
				ret[x] = index;
				index++;
			}
			return ret;
		}

		private IEnumerable<T> GetValuesInColumn<T>(DataColumn valueColumn)
		{
			for (int i = 0; i < this._dt.Rows.Count; i++)
			{
				object value = this._dt.Rows[i][valueColumn];
				if (value != System.DBNull.Value)
				{
					yield return (T)value;
				}
			}
		}

		/// <summary>
		/// Updates only a null member that OnData actually recorded, and never adds a null key.
		/// </summary>
		private void SetNullMemberIndex(RowsetColumn column, int index)
		{
			switch (column.DataType)
			{
				case DataTypes.Boolean:
					if (this._booleanMemberIndexes[column.Index].ContainsKey(null)) this._booleanMemberIndexes[column.Index][null] = index;
					break;
				case DataTypes.DateTime:
					if (this._dateTimeMemberIndexes[column.Index].ContainsKey(null)) this._dateTimeMemberIndexes[column.Index][null] = index;
					break;
				case DataTypes.Numeric:
					if (this._numericMemberIndexes[column.Index].ContainsKey(null)) this._numericMemberIndexes[column.Index][null] = index;
					break;
				case DataTypes.Other:
					if (this._otherMemberIndexes[column.Index].ContainsKey(null)) this._otherMemberIndexes[column.Index][null] = index;
					break;
			}
		}

		/// <summary>
		/// Maps each sorted value back to the dictionary's double? key through
		/// ReaderHelper.GetNumber and overwrites that key's index. Keys the dictionary lacks are
		/// skipped, so no member is added.
		/// </summary>
		private void UpdateNumericMemberIndices<T>(RowsetColumn column, Dictionary<T, int> sortIndices)
		{
			IDictionary<double?, int> valueSortIndices = this._numericMemberIndexes[column.Index];
			foreach (KeyValuePair<T, int> kvp in sortIndices)
			{
				double? key = ReaderHelper.GetNumber(kvp.Key);
				if (valueSortIndices.ContainsKey(key))
				{
					valueSortIndices[key] = kvp.Value;
				}
			}
		}

		private void UpdateBooleanMemberIndices(RowsetColumn column, Dictionary<bool, int> sortIndices)
		{
			IDictionary<bool?, int> valueSortIndices = this._booleanMemberIndexes[column.Index];
			foreach (KeyValuePair<bool, int> kvp in sortIndices)
			{
				if (valueSortIndices.ContainsKey(kvp.Key))
				{
					valueSortIndices[kvp.Key] = kvp.Value;
				}
			}
		}

		private void UpdateDateTimeMemberIndices(RowsetColumn column, Dictionary<DateTime, int> sortIndices)
		{
			IDictionary<DateTime?, int> valueSortIndices = this._dateTimeMemberIndexes[column.Index];
			foreach (KeyValuePair<DateTime, int> kvp in sortIndices)
			{
				if (valueSortIndices.ContainsKey(kvp.Key))
				{
					valueSortIndices[kvp.Key] = kvp.Value;
				}
			}
		}

		/// <summary>
		/// Matches the value's ToString text against the string member keys, and overwrites only
		/// keys already present.
		/// </summary>
		private void UpdateOtherMemberIndices<T>(RowsetColumn column, Dictionary<T, int> sortIndices)
		{
			IDictionary<string, int> valueSortIndices = this._otherMemberIndexes[column.Index];
			foreach (KeyValuePair<T, int> kvp in sortIndices)
			{
				string key = kvp.Key.ToString();
				if (valueSortIndices.ContainsKey(key))
				{
					valueSortIndices[key] = kvp.Value;
				}
			}
		}

		/// <summary>
		/// Sort keys run from the last hierarchy to the first, so the last hierarchy is the primary
		/// key and the first varies fastest. Example: h0 on Columns and h1 on Rows give "i1,i0".
		/// The placeholder is skipped because this class gives it no sort column.
		/// </summary>
		protected virtual string GetSortString()
		{
			string comma = "";
			StringBuilder sort = new StringBuilder();
			for (int i = _outputHierarchies.Count - 1; i >= 0; i--)
			{
				if (!_outputHierarchies[i].IsMeas)
				{
					sort.Append(comma).Append(_outputHierarchies[i].DtSortColName);
					comma = ",";
				}
			}
			return sort.ToString();
		}

		/// <summary>
		/// Reports each measure as a member of the placeholder hierarchy, passing the measure
		/// column's FieldName and then its Caption.
		/// </summary>
		private void OutputMembers(OutputHierarchy o, List<OutputMeasure> outputMeasures)
		{
			foreach (OutputMeasure om in outputMeasures)
			{
				_handler.OnAxes(Axis.GetAxisPosition(o.Axis), o.Dim, om.Column.FieldName, om.Column.Caption, null, -1, MemberDisplayInfo.None, null);
			}
		}

		/// <summary>
		/// keyStringifier receives the culture, the key and true. The resulting text is passed for
		/// both name arguments of OnAxes.
		/// </summary>
		protected void OutputMembers<T>(OutputHierarchy o, IDictionary<T, int> vals, Func<CultureInfo, T, bool, string, string> keyStringifier)
		{
			foreach (KeyValuePair<T, int> kvp in vals.OrderBy(kvp => kvp.Value))
			{
				string memberName = keyStringifier(_currentCulture, kvp.Key, true, null);
				_handler.OnAxes(Axis.GetAxisPosition(o.Axis), o.Dim, memberName, memberName, null, -1, MemberDisplayInfo.None, null);
			}
		}

		/// <summary>
		/// Reads the measure's value from the view row through its DataTable column name.
		/// </summary>
		protected void OutputCell(DataRowView row, OutputMeasure meas, int cellIdx)
		{
			OutputCell(row[meas.DtColName], meas.Column.DataType, meas.AggregateFunction, cellIdx);
		}

		// group up cell values which have the same index (e.g. if there are extra columns on the end that aren't part of the pivot)
		int _lastCellIdx = -1;
		/// <summary>
		/// _lastCellDt and _lastCellAgg are taken from the first value of a group. The types passed
		/// with later values in the same group are ignored.
		/// </summary>
		DataTypes _lastCellDt;
		AggregateTypes _lastCellAgg;
		List<object> _cellValues;

		/// <summary>
		/// Consecutive calls with the same cellIdx accumulate values, and a different index first
		/// emits the pending group. The view is sorted on the coordinates, so rows that share a
		/// cell arrive next to each other. Example: indices 4, 4, 7 emit cell 4 with two values
		/// when 7 arrives, and 7 stays pending.
		/// </summary>
		protected void OutputCell(object value, DataTypes dt, AggregateTypes agg, int cellIdx)
		{
			if (cellIdx != _lastCellIdx)
			{
				if (_lastCellIdx > -1) CellIndexChanged();
				this._lastCellIdx = cellIdx;
				this._lastCellDt = dt;
				this._lastCellAgg = agg;
				this._cellValues.Clear();
			}
			this._cellValues.Add(value);
		}

		private void CellIndexChanged()
		{
			// only handle the case where there is only one val with a value
			// better would be to add a method onto IQueryReaderHandler, and aggregate the values together there.
			// this can't be done however because the axis & cell offsets aren't given to us
			if (_cellValues == null || _cellValues.Count == 0)
			{
				// An empty group still produces a null numeric cell for its index.
				_handler.OnCell(_lastCellIdx, (double?)null, null, null);
				return;
			}

			// Only numeric groups are aggregated. Boolean, date and string groups send just their
			// first value: booleans as 1.0 or 0.0, dates as their OLE Automation number, and
			// strings through the string OnCell overload.
			switch (this._lastCellDt)
			{
				case DataTypes.Boolean:
					bool? bv = GetValueStruct<bool>(this._cellValues[0]);
					double? b = (bv != null) ? bv.Value ? 1.0 : 0.0 : (double?)null;
					_handler.OnCell(_lastCellIdx, b, null, null);
					break;
				case DataTypes.DateTime:
					DateTime? dtv = GetValueStruct<DateTime>(this._cellValues[0]);
					double? dt = (dtv != null) ? ((DateTime)dtv).ToOADate() : (double?)null;
					_handler.OnCell(_lastCellIdx, dt, null, null);
					break;
				case DataTypes.Numeric:
					double? num;
					// A lone value is passed through without aggregating. Two or more values are
					// reduced with the group's aggregate function.
					if (this._cellValues.Count == 1)
					{
						num = GetValueStruct<double>(this._cellValues[0]);
					}
					else
					{
						var vals = GetValueStruct<double>(this._cellValues);
						num = RowsetToQueryReaderConvertor.AggregateDoubles(vals, this._lastCellAgg);
					}
					_handler.OnCell(_lastCellIdx, num, null, null);
					break;
				case DataTypes.Other:
					string str = GetValueClass<string>(this._cellValues[0]);
					_handler.OnCell(_lastCellIdx, str, null);
					break;
			}
		}

		/// <summary>
		/// Every function ignores null entries, and when no entry has a value the result is null
		/// rather than 0. Example: [2, null, 4] gives Average 3, Count 2, Min 2, Max 4 and Sum 6.
		/// Any unlisted AggregateTypes value is treated as Sum.
		/// </summary>
		private static double? AggregateDoubles(double?[] vals, AggregateTypes agg)
		{
			if (vals.Length == 0) return null;

			switch (agg)
			{
				case AggregateTypes.Average:
					double sumAvg = 0;
					int countAvg = 0;
					for (int i = 0; i < vals.Length; i++)
					{
						if (vals[i].HasValue)
						{
							sumAvg += vals[i].Value;
							countAvg++;
						}
					}
					return (countAvg != 0) ? sumAvg / countAvg : (double?)null;
				case AggregateTypes.Count:
					int countCount = 0;
					for (int i = 0; i < vals.Length; i++)
					{
						if (vals[i].HasValue)
						{
							countCount++;
						}
					}
					return (countCount != 0) ? countCount : (double?)null;
				case AggregateTypes.Min:
					double minMin = double.MaxValue;
					bool anyMin = false;
					for (int i = 0; i < vals.Length; i++)
					{
						if (vals[i].HasValue)
						{
							minMin = Math.Min(minMin, vals[i].Value);
							anyMin = true;
						}
					}
					return (anyMin) ? minMin : (double?)null;
				case AggregateTypes.Max:
					double maxMin = double.MinValue;
					bool anyMax = false;
					for (int i = 0; i < vals.Length; i++)
					{
						if (vals[i].HasValue)
						{
							maxMin = Math.Max(maxMin, vals[i].Value);
							anyMax = true;
						}
					}
					return (anyMax) ? maxMin : (double?)null;

				case AggregateTypes.Sum:
				default:
					var sumSum = (double?)0;
					var anyVal = false;
					for (int i = 0; i < vals.Length; i++)
					{
						if (vals[i].HasValue)
						{
							sumSum += vals[i].Value;
							anyVal = true;
						}
					}
					return anyVal ? sumSum : null;
			}
		}

		/// <summary>
		/// DBNull becomes null, and anything else is unboxed, so a boxed value of a different type
		/// throws InvalidCastException.
		/// </summary>
		protected T? GetValueStruct<T>(object val) where T : struct
		{
			return val == System.DBNull.Value ? (T?)null : (T?)val;
		}

		protected T?[] GetValueStruct<T>(List<object> vals) where T : struct
		{
			var structs = new T?[vals.Count];
			for (int i = 0; i < structs.Length; i++)
			{
				structs[i] = GetValueStruct<T>(vals[i]);
			}
			return structs;
		}

		/// <summary>
		/// DBNull becomes null (the default for a class), and any other value is cast to T.
		/// </summary>
		protected T GetValueClass<T>(object val) where T : class
		{
			return val == System.DBNull.Value ? default(T) : (T)val;
		}

		protected T[] GetValueClass<T>(List<object> vals) where T : class
		{
			var classes = new T[vals.Count];
			for (int i = 0; i < classes.Length; i++)
			{
				classes[i] = GetValueClass<T>(vals[i]);
			}
			return classes;
		}

		/// <summary>
		/// Sends the pending group if any cell was output. _lastCellIdx stays -1 when OutputCells
		/// produced nothing.
		/// </summary>
		private void FlushCells()
		{
			if (this._lastCellIdx != -1)
			{
				CellIndexChanged();
			}
		}

		/// <summary>
		/// Keeps one DataTable row per rowset row, holding member values, member indices and every
		/// measure's value, but only the first measure is emitted as cells. The column-measure
		/// convertor derives from it and shares this data layout.
		/// </summary>
		internal class RowsetToQueryReaderConvertorSingleMeasure : RowsetToQueryReaderConvertor
		{
			/// <summary>
			/// The DataTable row currently being filled. It is replaced whenever Row changes.
			/// </summary>
			protected DataRow _row;

			internal RowsetToQueryReaderConvertorSingleMeasure(CultureInfo currentCulture, QueryReaderHandler handler)
				: base(currentCulture, handler)
			{
			}

			/// <summary>
			/// A change of Row starts a new DataTable row, so all cells of one rowset row must
			/// arrive together. A Row seen again after another one starts a second DataTable row.
			/// </summary>
			protected override void OnData<T>(int Column, int Row, T Value, object dbValue, IDictionary<T, int> memberIndexMapper)
			{
				// might be null if we're ignoring a column e.g. hierarchy context
				if (_rowIdx != Row)
				{
					_row = _dt.NewRow();
					_dt.Rows.Add(_row);
					_rowIdx = Row;
				}

				if (_outputHierarchiesByColumnIndex[Column] != null)
				{
					OutputHierarchy dim = _outputHierarchiesByColumnIndex[Column];
					// New members are numbered in first-seen order from the dictionary count.
					// Example: values x, y, x get indices 0, 1, 0, which stay the sort values
					// unless SortMembers renumbers them.
					if (!memberIndexMapper.TryGetValue(Value, out int val))
					{
						val = memberIndexMapper.Count;
						memberIndexMapper.Add(Value, val);
					}
					_row[dim.DtValueColName] = dbValue;
					_row[dim.DtSortColName] = val;
				}
				else if (_outputMeasuresByColumnIndex[Column] != null)
				{
					OutputMeasure meas = _outputMeasuresByColumnIndex[Column];
					_row[meas.DtColName] = dbValue;
				}
			}

			/// <summary>
			/// Coordinate i is the sort index read from the i-th hierarchy, and the placeholder's
			/// coordinate is fixed at 0 because it has one member. Rows that share coordinates map
			/// to the same cellIdx, and OutputCell groups them.
			/// </summary>
			protected override void OutputCells(DataView dv)
			{
				if (_outputMeasures.Count > 0)
				{
					OutputMeasure measure = this._outputMeasures[0];

					// loop over each row outputting cell info
					foreach (DataRowView dr in dv)
					{
						int[] coords = new int[_axesSizes.Length];

						for (int i = 0; i < _axesSizes.Length; i++)
						{
							if (_outputHierarchies[i].IsMeas)
							{
								coords[i] = 0;
							}
							else
							{
								coords[i] = (int)dr[_outputHierarchies[i].DtSortColName];
							}
						}

						// header metadata contains no other info, even correct extents.
						int cellIdx = QueryReaderHandler.GetCellOrdinalFromTotalSizes(_totalAxesSizes, coords);

						OutputCell(dr, measure, cellIdx);
					}
				}
			}
		}

		// for when there are multiple measures selected in the wizard, and they're all on the columns axis (not rows)   
		internal class RowsetToQueryReaderConvertorMultipleColumnMeasure : RowsetToQueryReaderConvertorSingleMeasure
		{
			internal RowsetToQueryReaderConvertorMultipleColumnMeasure(CultureInfo currentCulture, QueryReaderHandler handler)
				: base(currentCulture, handler)
			{
			}

			/// <summary>
			/// Slot 0 of each coordinate array belongs to the placeholder, which Create puts first
			/// for this convertor, and it stays 0 while rows are compared. The remaining slots come
			/// from the sort columns, so runs of equal coordinates are adjacent in the sorted view.
			/// </summary>
			protected override void OutputCells(DataView dv)
			{
				// read in all columns that have the same columns from the prior axis
				// and then output one row per measure

				List<DataRowView> rows = new List<DataRowView>();
				int[] lastAxes = null;

				// loop over every row
				foreach (DataRowView dr in dv)
				{
					// read the columns axis
					int[] coords = new int[_axesSizes.Length];
					for (int i = 1; i < _axesSizes.Length; i++)
					{
						coords[i] = (int)dr[_outputHierarchies[i].DtSortColName];
					}

					// if the columns axis changed, flush out a new set of rows
					if (!TalmeVio.Collections.IList.Equals(coords, lastAxes))
					{
						// lastAxes is null for the first row, so this first call does nothing and
						// the first row only opens a group.
						OutputRows(rows, lastAxes);
						rows.Clear();
						lastAxes = coords;
					}

					rows.Add(dr);
				}

				// flush the last columns
				OutputRows(rows, lastAxes);
			}

			/// <summary>
			/// For each measure n, writes n into coords[0], derives that measure's cell ordinal,
			/// and sends every collected row's value of that measure to it, so each measure's
			/// values across the group aggregate into one cell. coords is the array of the group
			/// being closed, so overwriting slot 0 does not affect the comparison for the next
			/// group.
			/// </summary>
			private void OutputRows(List<DataRowView> rows, int[] coords)
			{
				// don't output rows if we haven't got a complete set of sort indices
				if (rows == null || rows.Count == 0 || coords == null) return;

				for (int meas = 0; meas < _outputMeasures.Count; meas++)
				{
					coords[0] = meas;
					OutputMeasure measure = this._outputMeasures[meas];

					// get the cell away
					int cellIdx = QueryReaderHandler.GetCellOrdinalFromTotalSizes(_totalAxesSizes, coords);

					foreach (DataRowView dr in rows)
					{
						OutputCell(dr, measure, cellIdx);
					}
				}
			}
		}

		// for when there are multiple measures selected in the wizard, and they're on the rows axis
		// the datatable representation is much longer - we combine all the measures into a seperate hierarchy
		// this can be changed later on in the handler anyway
		internal class RowsetToQueryReaderConvertorMultipleMeasure : RowsetToQueryReaderConvertor
		{
			/// <summary>
			/// Name of the single DataTable column that holds every measure value, converted to
			/// double.
			/// </summary>
			private const string MeasuresDtColumnName = "m";
			OutputHierarchy _measuresHier;
			/// <summary>
			/// Buffers for the rowset row in progress. _rowMembers maps DataTable column names to
			/// member values and indices, _rowData maps each measure's rowset column Index to its
			/// converted value, and CreateRows turns them into DataTable rows.
			/// </summary>
			protected Dictionary<string, object> _rowMembers;
			protected Dictionary<int, object> _rowData;

			internal RowsetToQueryReaderConvertorMultipleMeasure(CultureInfo currentCulture, QueryReaderHandler handler)
				: base(currentCulture, handler)
			{
			}

			/// <summary>
			/// Unlike the base, the placeholder gets a string value column for the measure caption
			/// and an int sort column for MeasureIndex, so it takes part in sorting and in
			/// coordinates like any other hierarchy.
			/// </summary>
			protected override void CreateHierarchyColumns()
			{
				foreach (OutputHierarchy dim in _outputHierarchies)
				{
					if (dim.IsMeas)
					{
						_dt.Columns.Add(dim.DtValueColName, typeof(string));
						_dt.Columns.Add(dim.DtSortColName, typeof(int));
					}
					else
					{
						switch (dim.Column.DataType)
						{
							case DataTypes.Boolean:
								// remember what's in each output column so that we can figure out where to send it
								_booleanMemberIndexes[dim.Column.Index] = new DictionaryWithNullKeyStruct<bool, int>();
								break;
							case DataTypes.DateTime:
								// remember what's in each output column so that we can figure out where to send it
								_dateTimeMemberIndexes[dim.Column.Index] = new DictionaryWithNullKeyStruct<DateTime, int>();
								break;
							case DataTypes.Numeric:
								// remember what's in each output column so that we can figure out where to send it
								_numericMemberIndexes[dim.Column.Index] = new DictionaryWithNullKeyStruct<double, int>();
								break;
							case DataTypes.Other:
								// remember what's in each output column so that we can figure out where to send it
								_otherMemberIndexes[dim.Column.Index] = new DictionaryWithNullKey<string, int>();
								break;
							default:
								throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", dim.Column.DataType, "dt"));
						}
						_dt.Columns.Add(dim.DtValueColName, GetType(dim.Column.DataType));
						_dt.Columns.Add(dim.DtSortColName, typeof(int));
					}
				}
			}

			/// <summary>
			/// Replaces the per-measure columns with the single m column, because each DataTable
			/// row here carries exactly one measure value.
			/// </summary>
			protected override void CreateMeasureColumns()
			{
				_dt.Columns.Add(MeasuresDtColumnName, typeof(double));
			}

			/// <summary>
			/// _measuresHier must be set before any OnData, because CreateRows writes into its
			/// columns. First succeeds because validation requires a placeholder when there are
			/// several measures.
			/// </summary>
			public override void OnBeforeData()
			{
				this._measuresHier = _outputHierarchies.First(h => h.IsMeas);
				base.OnBeforeData();
			}

			/// <summary>
			/// A change of Row first writes out the buffered previous row through CreateRows, so,
			/// as in the single-measure case, the cells of one rowset row must arrive together.
			/// </summary>
			protected override void OnData<T>(int Column, int Row, T Value, object dbValue, IDictionary<T, int> memberIndexMapper)
			{
				// might be null if we're ignoring a column e.g. hierarchy context
				if (_rowIdx != Row)
				{
					// create a new row (for each measure)
					CreateRows();
					_rowIdx = Row;
				}

				// outputs a new row for each measure, instead of a new cell within the same row
				if (_outputHierarchiesByColumnIndex[Column] != null)
				{
					OutputHierarchy o = _outputHierarchiesByColumnIndex[Column];
					if (!memberIndexMapper.TryGetValue(Value, out int val))
					{
						val = memberIndexMapper.Count;
						memberIndexMapper.Add(Value, val);
					}
					this._rowMembers[o.DtValueColName] = dbValue;
					this._rowMembers[o.DtSortColName] = val;
				}
				else if (_outputMeasuresByColumnIndex[Column] != null)
				{
					// Measure values are converted to double because they share the m column:
					// doubles pass through, booleans become 1.0 or 0.0, dates become their OLE
					// Automation number, and strings and nulls become DBNull.
					object val = System.DBNull.Value;
					if (Value != null && dbValue != System.DBNull.Value)
					{
						// the strong typing can't be done in a generic function
						if (typeof(T) == typeof(double?))
						{
							val = Value;
						}
						else if (typeof(T) == typeof(bool?))
						{
							val = ((bool)dbValue) ? 1.0 : 0.0;
						}
						else if (typeof(T) == typeof(DateTime?))
						{
							val = ((DateTime)dbValue).ToOADate();
						}
						else
						{
							val = System.DBNull.Value;
						}
					}
					this._rowData[Column] = val;
				}
			}

			/// <summary>
			/// The final rowset row is still buffered after the last OnData, so it is written out
			/// here before the base computes the axis sizes.
			/// </summary>
			public override void OnAfterData()
			{
				this.CreateRows();
				base.OnAfterData();
			}

			/// <summary>
			/// Writes one DataTable row per buffered measure, each with copies of all buffered
			/// members. Example: a rowset row East, Sales 5, Cost 3 becomes two rows, one with the
			/// Sales caption, index 0 and 5, and one with the Cost caption, index 1 and 3. A
			/// measure never reported for the row gets no DataTable row. The buffers are then
			/// replaced, which also creates them on the first call.
			/// </summary>
			private void CreateRows()
			{
				if (this._rowData != null)
				{
					foreach (var kvp in this._rowData)
					{
						// create a row for each measure that we read
						DataRow row = _dt.NewRow();
						foreach (var memberKvp in this._rowMembers)
						{
							row[memberKvp.Key] = memberKvp.Value;
						}

						OutputMeasure meas = _outputMeasuresByColumnIndex[kvp.Key];
						row[_measuresHier.DtValueColName] = meas.Column.Caption;
						row[_measuresHier.DtSortColName] = meas.MeasureIndex;
						row[MeasuresDtColumnName] = kvp.Value;

						_dt.Rows.Add(row);
					}
				}
				this._rowMembers = new Dictionary<string, object>();
				this._rowData = new Dictionary<int, object>();
			}

			/// <summary>
			/// Includes the placeholder's sort column, ordered last hierarchy first as in the base,
			/// so rows are ordered by MeasureIndex at the placeholder's position.
			/// </summary>
			protected override string GetSortString()
			{
				string comma = "";
				StringBuilder sort = new StringBuilder();
				for (int i = _outputHierarchies.Count - 1; i >= 0; i--)
				{
					sort.Append(comma).Append(_outputHierarchies[i].DtSortColName);
					comma = ",";
				}
				return sort.ToString();
			}

			/// <summary>
			/// Every hierarchy, the placeholder included, supplies its sort index as coordinate i.
			/// The coordinate at the placeholder's axis position selects the measure whose
			/// aggregate function applies. Values are always sent as Numeric because the m column
			/// holds doubles.
			/// </summary>
			protected override void OutputCells(DataView dv)
			{
				int measAxis = Axis.GetAxisPosition(_outputHierarchies.First(h => h.IsMeas).Axis);

				// loop over each row outputting cell info

				foreach (DataRowView dr in dv)
				{
					int[] coords = new int[_axesSizes.Length];

					for (int i = 0; i < _axesSizes.Length; i++)
					{
						coords[i] = (int)dr[_outputHierarchies[i].DtSortColName];
					}

					// header metadata contains no other info, even correct extents.
					int cellIdx = QueryReaderHandler.GetCellOrdinalFromTotalSizes(_totalAxesSizes, coords);

					AggregateTypes agg = _outputMeasures[coords[measAxis]].AggregateFunction;
					OutputCell(dr[MeasuresDtColumnName], DataTypes.Numeric, agg, cellIdx);
				}
			}
		}
	}
}
