/*
 * Two handlers for streamed query results. LowestOnlyQueryReaderHandler collects a whole cellset
 * through its Cellset base, then replays it at the end to a wrapped QueryReaderHandler, leaving
 * out the members of axis 1. GridMemberHandler builds one MemberInfoList per dimension for columns
 * and rows and gives those lists to the grid. It then resolves external members, marks cube
 * subtotals and tags client-side calculated members. It listens to the data engine's
 * CalculationsCreated event from construction until Dispose, which OnEnd calls. The reader must
 * call OnBeforeAxesInfo before OnAxesInfo, and OnAfterAxesInfo before OnAxes, because each step
 * creates the lists the next one uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using TalmeVio.View.Grids.ExternalMemberResolution;

namespace TalmeVio.View.Grids
{
	public class LowestOnlyQueryReaderHandler : Cellset
	{
		private QueryReaderHandler _handler;
		private bool[] _axesToCompact;

		public LowestOnlyQueryReaderHandler(QueryReaderHandler handler)
		{
			this._handler = handler;
			// Axis 0 is passed on and axis 1 is compacted; axes beyond the array length are passed
			// on.
			this._axesToCompact = new bool[] {false, true};
		}

		public override void OnEnd()
		{
			base.OnEnd();
			// The base class finishes collecting first, so the replay sees the complete cellset.
			OutputCellset();
		}

		private void OutputCellset()
		{
			// Counts axis-info entries for each non-negative axis; for example, entries on axes 0,
			// 1 and 1 give [1, 2].
			var treeMemberHierarchyLevel = new List<int>();

			this._handler.OnBegin();

			if (this._handler.ReadAxesInfo && this.AxisInfos != null)
			{
				this._handler.OnBeforeAxesInfo();

				foreach (var ai in this.AxisInfos)
				{
					this._handler.OnAxesInfo(ai.Axis, ai.UniqueName, ai.Properties);
					if (ai.Axis >= 0)
					{
						// cuz Axis is negative sometime, we should check before set the member hierarchy
						while (treeMemberHierarchyLevel.Count <= ai.Axis)
						{
							treeMemberHierarchyLevel.Add(0);
						}
						treeMemberHierarchyLevel[ai.Axis]++;
					}
				}
				this._handler.OnAfterAxesInfo();
			}

			if (this._handler.ReadAxes && this.MemberInfos != null)
			{
				this._handler.OnBeforeAxes();

				// A member on axis -1 is forwarded only when the wrapped handler asks for filters.
				// A non-negative axis is forwarded unless it is flagged, so members on axis 1
				// never arrive, and negative axes other than -1 are dropped.
				for (int i = 0; i < this.MemberInfos.Count; i++)
				{
					var mi = this.MemberInfos[i];
					if (mi.Axis == -1 && this._handler.ReadAxesFilters) // it tells us it is filter axis and we need it
					{
						this._handler.OnAxes(mi.Axis, mi.DimensionIndex, mi.UniqueName, mi.Caption, mi.LevelName, mi.LevelNumber, mi.DisplayInfo, mi.Properties);
					}
					else if (mi.Axis >= 0 && (mi.Axis >= _axesToCompact.Length || !_axesToCompact[mi.Axis]))
					{
						this._handler.OnAxes(mi.Axis, mi.DimensionIndex, mi.UniqueName, mi.Caption, mi.LevelName, mi.LevelNumber, mi.DisplayInfo, mi.Properties);
					}
				}

				this._handler.OnAfterAxes();
			}

			if (this._handler.ReadCellData && this.CellInfos != null)
			{
				this._handler.OnBeforeCells();

				foreach (var ci in this.CellInfos)
				{
					// An error takes precedence over text, and text over a raw value. An error is
					// reported when either the error number or the description is set.
					if (ci.ErrorNumber != 0 || ci.ErrorDescription != null)
					{
						this._handler.OnCell(ci.CellIndex, ci.ErrorNumber, ci.ErrorDescription, ci.Properties);
					}
					else if (ci.Text != null)
					{
						this._handler.OnCell(ci.CellIndex, ci.Text, ci.Properties);
					}
					else
					{
						this._handler.OnCell(ci.CellIndex, ci.Value, ci.FormatString, ci.Properties);
					}
				}

				this._handler.OnAfterCells();
			}

			// OnEnd is sent even when no section was read, so OnBegin and OnEnd always form a
			// pair.
			_handler.OnEnd();
		}
	}

	public class GridMemberHandler : QueryReaderHandler, IDisposable
	{
		#region Members
		protected readonly Data.DataEngine m_DataEngine;
		protected readonly Model.Workbook m_Book;
		protected readonly Model.Worksheet m_Sheet;
		protected readonly Model.Grid m_Grid;

		/// <summary>
		/// One entry per dimension, holding its unique name and any property names; filled by
		/// OnAxesInfo and used by OnAfterAxesInfo.
		/// </summary>
		protected List<Tuple<String, List<string>>> m_ColumnDimesions; // may contain Properties list
		protected List<Tuple<String, List<string>>> m_RowDimensions; // may contain Properties list

		/// <summary>
		/// Indexed by DimensionIndex; each list holds that dimension's header members in the order
		/// they arrived.
		/// </summary>
		protected List<Data.MemberInfoList> m_MemsOnColumns;
		protected List<Data.MemberInfoList> m_MemsOnRows;

		protected ExternalMemberResolverCollection m_resolver;

		/// <summary>
		/// Null until the engine raises CalculationsCreated; its Members seed the calculation set
		/// in SetWithMembers.
		/// </summary>
		private Data.Access.CalculationsCreatedEventArgs _queryCalcs;
		#endregion

		#region Constructor
		public GridMemberHandler(Data.DataEngine de, Model.Workbook book, Model.Worksheet sheet, Model.Grid grd)
		{
			m_DataEngine = de;
			m_Book = book;
			m_Sheet = sheet;
			m_Grid = grd;

			// Runs before any results are read, so every linked member has its LinkedDimensions
			// when resolution starts.
			foreach (Data.ReportDefinition.ILinkedMember m in grd.Report.LinkedMembers)
			{
				CheckDimensions(m);
			}

			// While this subscription exists the engine holds a reference to this handler; Dispose
			// removes it.
			this.m_DataEngine.CalculationsCreated += new EventHandler<Data.Access.CalculationsCreatedEventArgs>(CalculationsCreated);
		}
		#endregion

		#region Destructor

		~GridMemberHandler()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected void Dispose(Boolean disposing)
		{
			// Removing with a new delegate works because delegates compare equal when they share
			// the same target and method.
			this.m_DataEngine.CalculationsCreated -= new EventHandler<Data.Access.CalculationsCreatedEventArgs>(CalculationsCreated);
		}
		#endregion

		#region Event Handlers

		internal void CalculationsCreated(object sender, Data.Access.CalculationsCreatedEventArgs e)
		{
			this._queryCalcs = e;
		}
	   #endregion

		#region CheckDimensions
		/// <summary>
		/// Runs only when LinkedDimensions is empty. It appends one hierarchy name per linked
		/// member, so LinkedDimensions[idx] pairs with LinkedMembers[idx]. It tries the member
		/// property first. On MetadataException it takes index idx of a report linked member with
		/// the same unique name that already has dimensions, and otherwise it parses the member as
		/// a calculated member.
		/// </summary>
		private void CheckDimensions(Data.ReportDefinition.ILinkedMember linkedmem)
		{
			if (linkedmem.LinkedDimensions.Count == 0)
			{
				for (int idx = 0; idx < linkedmem.LinkedMembers.Count; ++idx)
				{
					var s = linkedmem.LinkedMembers[idx];
					string h;

					try
					{
						h = m_DataEngine.GetMemberProp(m_Grid.Report.Connection, s, "HIERARCHY_UNIQUE_NAME");
					}
					catch (Data.Access.MetadataException)
					{
						// we have an ExternalMember or CalculatedMember which is not supported in GetMemberProp. MDX Parser should be used to get the Hierarchy unique name
						var elm = m_Grid.Report.LinkedMembers.Where(lm => lm.UniqueName == s).FirstOrDefault();

						if (elm != null && elm.LinkedDimensions != null && elm.LinkedDimensions.Count > 0)
						{
							// For example, idx 2 when that entry lists only two dimensions gives
							// null.
							if (elm.LinkedDimensions.Count > idx)
							{
								h = elm.LinkedDimensions[idx];
							}
							else
							{
								h = null;
							}
						}
						else
						{
							try
							{
								h = m_DataEngine.ParseCalculatedMemberHier(m_Grid.Report.Connection, s);
							}
							catch (Data.Access.MetadataException)
							{
								h = null;
							}
						}
					}

					// Null is added as well, which keeps the list aligned by index with
					// LinkedMembers.
					linkedmem.LinkedDimensions.Add(h);
				}
			}
		}
		#endregion

		#region QueryReaderHandler overrides

		public override bool ReadAxesInfo
		{
			get
			{
				return true;
			}
		}

		public override void OnBeforeAxesInfo()
		{
			m_ColumnDimesions = new List<Tuple<string, List<string>>>();
			m_RowDimensions = new List<Tuple<string, List<string>>>();
		}

		/// <summary>
		/// Axis 0 goes to columns; every other axis, including negative ones, goes to rows.
		/// </summary>
		public override void OnAxesInfo(int Axis, String UniqueName, List<String> Properties)
		{
			(Axis == 0 ? m_ColumnDimesions : m_RowDimensions).Add(Tuple.Create(UniqueName, Properties));
		}

		public override void OnAfterAxesInfo()
		{
			// The constructor argument only sets capacity; the loops below add one list per
			// dimension in axis-info order.
			m_MemsOnColumns = new List<Data.MemberInfoList>(m_ColumnDimesions.Count);
			m_MemsOnRows = new List<Data.MemberInfoList>(m_RowDimensions.Count);

			// Populate MemberInfoLists with the properties, if any

			foreach (var tup in m_ColumnDimesions)
			{
				m_MemsOnColumns.Add(new Data.MemberInfoList(tup.Item1, tup.Item2));
			}
			foreach (var tup in m_RowDimensions)
			{
				m_MemsOnRows.Add(new Data.MemberInfoList(tup.Item1, tup.Item2));
			}
		}

		public override bool ReadAxes { get { return true; } }

		public override void OnAxes(int Axis, int DimensionIndex, String UniqueName, String Caption, String LevelName, Int32 LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			// OnAxes sends any non-zero axis to rows, matching OnAxesInfo.
			List<Data.MemberInfoList> mems = (Axis == 0 ? m_MemsOnColumns : m_MemsOnRows);
			// MSOLAP provider does not always return Axis information
			// In this case we have to extend our Dimensionlist to accomodate the DimensionIndex
			if (mems.Count <= DimensionIndex)
			{
				// For example, DimensionIndex 3 with one list adds three empty lists, then the
				// member goes into the last one.
				while (mems.Count <= DimensionIndex)
				{
					mems.Add(new Data.MemberInfoList());
				}
			}

			mems[DimensionIndex].Add(new Data.MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties));
		}

		public override void OnAfterAxes()
		{
			// The grid must hold these lists before the resolver and the subtotal and member-type
			// passes run, since they read them from m_Grid.
			m_Grid.MembersOnColumns = m_MemsOnColumns;
			m_Grid.MembersOnRows = m_MemsOnRows;

			ResolveLinkedMembersFormulae();

			SetCubeSubtotals();
			SetWithMembers();
		}

		public override void OnEnd()
		{
			// The event is unhooked before the base end processing runs.
			this.Dispose();
			base.OnEnd();
		}
		#endregion


		void ResolveLinkedMembersFormulae()
		{
			m_resolver = new ExternalMemberResolverCollection();

			m_resolver.ResolveAll(m_DataEngine, m_Sheet, m_Grid);
		}

		#region SetCubeSubtotals
		private void SetCubeSubtotals()
		{
			// Nothing is marked when the grid has no data cells in either direction.
			if (m_Grid.DataWidth == 0 || m_Grid.DataHeight == 0) return;

			SetCubeSubtotals(Data.ReportDefinition.Axes.Columns);
			SetCubeSubtotals(Data.ReportDefinition.Axes.Rows);
		}

		private void SetCubeSubtotals(Data.ReportDefinition.Axes axis)
		{
			// Holds the subtotal Guid string and dimension index for each dimension whose subtotal
			// has an aggregate function and is computed in the cube.
			List<Tuple<String, Int32>> subtotalsD = new List<Tuple<string, int>>();

			Data.ReportDefinition.DimensionCollection dims = m_Grid.Report.Axes[axis].Dimensions;
			for (int i = 0; i < dims.Count; i++)
			{
				var dim = dims[i];
				if (dim.Subtotal.AggregateFunction != AggregateTypes.None && dim.Subtotal.CalculationLocation == Data.ReportDefinition.Subtotal.CalculationLocations.Cube)
				{
					subtotalsD.Add(Tuple.Create(dim.Subtotal.Guid.ToString(), i));
				}
			}

			if (subtotalsD.Count == 0) return;

			List<Data.MemberInfoList> dimHeaders = (axis == Data.ReportDefinition.Axes.Columns) ? m_Grid.MembersOnColumns : m_Grid.MembersOnRows;

			foreach (var subtotal in subtotalsD)
			{
				// A header member whose caption equals the Guid string is searched for in that
				// dimension and in every later one. For example, a subtotal on dimension 1 of 3
				// scans dimensions 1 and 2.
				for (int dim = subtotal.Item2; dim < dimHeaders.Count; ++dim)
				{
					Data.MemberInfoList mems = dimHeaders[dim];

					for (int i = 0; i < mems.Count; i++)
					{
						var mi = mems[i];
						if (mi.Caption == subtotal.Item1) // Match
						{
							// The replacement keeps only the unique name. It becomes a
							// ClientSubtotal captioned "Subtotal", with level -1 and no display
							// info or properties.
							mems[i] = new Data.MemberInfo(mi.UniqueName, "Subtotal", -1, MemberDisplayInfo.None, null, Data.MemberInfo.MemberTypes.ClientSubtotal);
						}
					}
				}
			}
			return;
		}
		#endregion

		#region SetWithMembers
		private void SetWithMembers()
		{
			if (m_Grid.DataWidth == 0 || m_Grid.DataHeight == 0) return;

			SetWithMembers(Data.ReportDefinition.Axes.Columns);
			SetWithMembers(Data.ReportDefinition.Axes.Rows);
		}

		private void SetWithMembers(Data.ReportDefinition.Axes axis)
		{
			var dims = m_Grid.Report.Axes[axis].Dimensions;
			for (int i = 0; i < dims.Count; i++)
			{
				var dim = dims[i];

				// 1.0 - prep hash where query calcs are handled specifically due to WITH clause define there
				var members = (_queryCalcs == null) ? new HashSet<string>() : new HashSet<string>(_queryCalcs.Members);

				// 2.0 - find all SubsetGroupings, AKA Aggregations
				foreach (var aggregation in dim.FindAllSetsRecursive((set) => set is Data.ReportDefinition.SubsetGrouping))
				{
					var m = aggregation as Data.ReportDefinition.SubsetGrouping;
					string agg = m_DataEngine.FixMemberName(m_Grid.Report.Connection, m.AggregateMemberCaption, dim.UniqueName); // Fix the aggregation name like it appears in the Returned recordsets
					members.Add(agg);
				}

				foreach (var aggregation in dim.FindAllSetsRecursive((set) => set is Data.ReportDefinition.AggregateSetMember))
				{
					var m = aggregation as Data.ReportDefinition.AggregateSetMember;
					string agg = m_DataEngine.FixMemberName(m_Grid.Report.Connection, m.Caption, dim.UniqueName); // Fix the aggregation name like it appears in the Returned recordsets
					members.Add(agg);
				}

				// 3.0 - for Tabular, Fix up any "usage" measure selections

				if (dim.DimensionType == Data.ReportDefinition.DimensionTypes.Measures)
				{
					foreach (var ms in dim.MemberSelections)
					{
						if (ms.Item is Data.ReportDefinition.TabularAggregateMeasure)
						{
							members.Add(ms.Item.UniqueName);
						}
					}
				}

				// Every collected name is tagged ClientCalculation within this dimension.
				SetMemberTypes(i, dim.UniqueName, members, Data.MemberInfo.MemberTypes.ClientCalculation);
			}
		}

		private void SetMemberTypes(int dimIndex, String dimUn, HashSet<string> uns, Data.MemberInfo.MemberTypes memtype)
		{
			// Exit early if you can
			if (uns.Count == 0)
			{
				return;
			}

			List<int> idRows, idCols;
			bool found_cols, found_rows;

			// dimIndex is the position in the report's axis and is used directly as the index into
			// the grid's member lists.
			m_Grid.GetSlicesByMember(m_DataEngine, new String[] { dimUn }, new System.Predicate<Data.MemberInfo>[] { (mi) => uns.Contains(mi.UniqueName) }, out idCols, out idRows, out found_cols, out found_rows);

			// Columns take precedence; when matches are found there, rows are left unchanged.
			if (found_cols && idCols.Count > 0)
			{
				SetMemberTypes(m_Grid.MembersOnColumns[dimIndex], idCols, memtype);
			}
			else if (found_rows && idRows.Count > 0)
			{
				SetMemberTypes(m_Grid.MembersOnRows[dimIndex], idRows, memtype);
			}
		}

		private void SetMemberTypes(Data.MemberInfoList mems, List<int> idxs, Data.MemberInfo.MemberTypes memtype)
		{
			foreach (int i in idxs)
			{
				var mi = mems[i];
				// Each member is rebuilt with the new type, and all its other fields are copied
				// over.
				mems[i] = new Data.MemberInfo(mi.UniqueName, mi.Caption, mi.LevelNumber, mi.DisplayInfo, mi.Props, memtype);
			}
		}
		#endregion

	}
}
