/*
 * Turns a report definition into a cellset and streams it to a QueryReaderHandler. ReadAll works
 * out each query axis's hierarchies. Unless a non-empty axis follows a blank one, ResolveCellset
 * builds _cellset: filter-axis headers first, then tuples for each axis from member selections,
 * crossjoins and set functions, then the filtered data view and the non-empty pass. A Reader
 * subclass, picked from how many measures resolve and which axis holds the measures hierarchy,
 * gets the shared state through InitReader and emits axis info, axes, formats and cell values in a
 * fixed order. Members are modelled as an all member, written Key.Empty, above one flat level of
 * keys from the accessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;
using NReco.PivotData;
using TalmeVio.Collections;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Alias;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
	/// <summary>
	/// The constructor only stores the report; all cellset state is built inside ReadAll, which
	/// fills the protected fields below in order.
	/// </summary>
	class ReportExecutor : QueryExecutorBase
	{
		/// <summary>
		/// Data view restricted by the filter headers over the non-measure hierarchies of the
		/// report axes; built by GetFilteredData, then read by NonEmpty and handed to the reader.
		/// </summary>
		protected Data.PivotTable.DataAccess.PivotDataView _filteredData;
		protected Data.ReportDefinition.Report _report;
		/// <summary>
		/// Assigned in ResolveCellset; AddMembers reads its headers to resolve CurrentMember
		/// selections.
		/// </summary>
		protected CellsetDefinition _cellset;

		internal ReportExecutor(DataAccessor accessor, Data.ReportDefinition.Report rep)
			: base(accessor, rep.Connection)
		{
			_report = rep;
		}

		internal void ReadAll(QueryReaderHandler handler)
		{
			// One array of hierarchy unique names per query axis, blank axes included; axes
			// without dimensions take their dimensionality from their member sets.
			List<string[]> axes = new List<string[]>();
			bool hasBlank = false;
			bool axisafterblank = false;
			int blankAx = -1;
			// Finds the first blank axis and whether a non-empty axis follows it. For example,
			// with axes A, B and C where B is blank and C is not, blankAx is 1 and axisafterblank
			// is true.
			for (int axIdx = 0; axIdx < Axis.QueryAxes.Length; axIdx++)
			{
				Axis ax = _report.Axes[Axis.QueryAxes[axIdx]];
				if (ax.Dimensions.Count == 0 && ax.MemberSets.Count == 0)
				{
					if (!hasBlank)
					{
						blankAx = axIdx;
						hasBlank = true;
					}
				}
				else if (hasBlank)
				{
					axisafterblank = true;
				}
				if (ax.Dimensions.Count == 0)
				{
					axes.Add(QueryGenerator.GetAxisSetsDimensionality(this._accessor, _report.Connection, ax));
				}
				else
				{
					axes.Add(ax.Dimensions.Select(d => d.UniqueName).ToArray());
				}
			}
			// A blank first axis would leave no report axis at all, so it is rejected before any
			// work.
			if (blankAx == 0) throw new DataException("No column selections");
			// Only axes before the first blank one are reported: blankAx 2 keeps the first two
			// axes, and -1 keeps them all.
			string[][] reportAxes = (blankAx != -1 ? axes.Take(blankAx) : axes).ToArray();
			// When a non-empty axis follows a blank one, no cellset is built, and the reader later
			// skips axes and cells, emitting only events and formats.
			if (!axisafterblank) ResolveCellset(reportAxes);
			var reader = GetReader(_accessor, _report);
			InitReader(reader, handler, reportAxes);
			reader.ReadAll(axisafterblank);
		}

		/// <summary>
		/// Copies executor state into the reader; it must run before reader.ReadAll, which reads
		/// these fields. _filteredData and _cellset stay unset here when ResolveCellset was
		/// skipped.
		/// </summary>
		protected virtual void InitReader(Reader reader, QueryReaderHandler handler, string[][] reportAxes)
		{
			reader._accessor = _accessor;
			reader._report = _report;
			reader._handler = handler;
			reader._cellset = _cellset;
			reader._filteredData = _filteredData;
			reader._metadata = Metadata;
			reader._reportAxes = reportAxes;
		}

		private Reader GetReader(DataAccessor accessor, Data.ReportDefinition.Report rep)
		{
            Data.ReportDefinition.Dimension measDim = rep.MeasuresDimension;
			string defaultMeasure = measDim.DefaultMember;

            // Uses the variant that does not read _cellset, because _cellset is unassigned when
            // ResolveCellset was skipped.
            string[] measures = GetMembersWithoutContext(accessor, rep.Connection, measDim.UniqueName, measDim.MemberSelections).ToArray();

			// Each resolved name is converted to a member value and back through the hierarchy
			// metadata, then rebuilt as a measures unique name, so every selection ends up in one
			// unique-name form.
			var measMeta = _pivotInfo.Metadata.HierarchyMetadata[measDim.UniqueName];
			measures = measures.Select(m =>
			{
				var memVal = measMeta.FromUn(m);
				return TalmeVio.Data.PivotDefinition.Metadata.GetMeasuresMemberUniqueName(measMeta.ToUn(memVal));
				})
					.ToArray();

			// Exactly one resolved measure is used as is; with none or several, the hierarchy's
			// default member is kept, e.g. selections resolving to two measures fall back to
			// DefaultMember.
			string measure = measures.Length == 1 ? measures[0] : defaultMeasure;

			// Measures on the filter axis yield a single-measure reader over the default member.
			if (measDim.Dimensions.Axis.ID == Axes.Filters)
			{
				return new ReadSingleMeasure(defaultMeasure);
			}
			if (measDim.Dimensions.Axis.ID == Axes.Filters)
			{
				if (measures.Length < 2) return new ReadSingleMeasure(measure);
				return new ReadMultipleMeasuresOnHeader(measures);
			}
			if (Axis.QueryAxes.Contains(measDim.Dimensions.Axis.ID))
			{
				// This counts resolved measures, so one selection that expands to several
				// measures uses the multiple-measure reader.
				if (measures.Length < 2) return new ReadSingleMeasure(measure);
				return new ReadMultipleMeasures(measures);
			}
			// Measures on any other axis have no reader.
			throw new NotImplementedException();
		}

		/// <summary>
		/// Slice restricted only by the cellset's filter headers, with no fixed tuple.
		/// </summary>
		protected Data.PivotTable.DataAccess.PivotDataView GetSlice(string[] dimensions, CellsetDefinition cellset)
		{
			var slice = GetHeadersSlice(this.Data.Dimensions, cellset);
			return GetSlice(this.Data, dimensions, slice, null, cellset);
		}

		/// <summary>
		/// Builds the data view a set function is evaluated against. It starts from the filter
		/// headers in _cellset, lets the function's own slice dimensions override them, and fixes
		/// the hierarchies given by the current axis context.
		/// </summary>
		protected Data.PivotTable.DataAccess.PivotDataView GetSlice(string[] dimensions, DimensionCollection slice, AxisContext context)
		{
			var headersSlice = GetHeadersSlice(this.Data.Dimensions, _cellset);

			foreach (var d in slice)
			{
				if (d.DimensionType == DimensionTypes.Measures) continue;

				// Key.Empty is the all member and means no restriction, so it is removed; a slice
				// dimension that resolves only to the all member leaves the header restriction as
				// it was.
				var members = new HashSet<object>(GetMembers(d, null));
				members.Remove(Key.Empty);
				if (members.Count > 0)
				{
					headersSlice[Array.IndexOf(Data.Dimensions, d.UniqueName)] = members;
				}
			}

			var dims = new List<string>(dimensions);
			object[] tuple = null;

			// Each context position that is neither [Measures] nor Key.Empty is appended. Example:
			// dimensions [A] and context hierarchies [B, [Measures], C] with values [b1, m,
			// Key.Empty] give dims [A, B] and tuple [Key.Empty, b1].
			if (context != null)
			{
				var tupleList = new List<object>();
				for (int i = 0; i < context.Tuple.Length; ++i)
				{
					if (context.Hierarchies[i] != "[Measures]" && context.Tuple[i] != Key.Empty)
					{
						// Pads with Key.Empty so each fixed value sits at the index of its own
						// hierarchy in dims, whose first entries are the requested dimensions.
						while (tupleList.Count < dims.Count)
						{
							tupleList.Add(Key.Empty);
						}
						dims.Add(context.Hierarchies[i]);
						tupleList.Add(context.Tuple[i]);
					}
				}
				// Without any fixed context value the tuple stays null.
				if (tupleList.Count > 0)
				{
					tuple = tupleList.ToArray();
				}
			}

			return GetSlice(this.Data, dims.ToArray(), headersSlice, tuple, null);
		}

		/// <summary>
		/// Array indexed like dataDimensions. Headers for hierarchies absent from the data are
		/// ignored, and positions without a header stay null. The header's member set is stored by
		/// reference, so callers replace entries rather than changing them.
		/// </summary>
		protected static HashSet<object>[] GetHeadersSlice(string[] dataDimensions, CellsetDefinition cellset)
		{
			HashSet<object>[] slice = new HashSet<object>[dataDimensions.Length];
			foreach (var header in cellset.Headers)
			{
				var idx = Array.IndexOf(dataDimensions, header.Key);
				if (idx != -1)
				{
					slice[idx] = header.Value.Members;
				}
			}
			return slice;
		}

		private void ResolveCellset(string[][] reportAxes)
		{
			// The purpose of this function is to create a CellsetDefinition from a Report.
			// The report has contexts for each axis in the form of groups of dimensions.
			// We need to create a CellsetDefinition which has a flat list of axis dimensions
			// and a flat list of tuples defining the content of each axis. 

			_cellset = new CellsetDefinition();
			// Filter headers must exist first, because CurrentMember resolution in AddMembers and
			// every slice from GetHeadersSlice read _cellset.Headers.
			AddHeaders(_report.Axes[Axes.Filters]);

			List<AxisDefinition> cellsetAxes = new List<AxisDefinition>();
			
			for(int a = 0; a < reportAxes.Length; a++)
			{
				cellsetAxes.Add(GetAxis(_report.Axes[Axis.QueryAxes[a]], reportAxes[a]));
			}

			_cellset.Axes = cellsetAxes.ToArray();

			// The cell count is the product of the tuple counts before axis set functions run. For
			// example, 200 row tuples by 50 column tuples gives 10000, which is checked against
			// ReportMaxCellCount; an axis with no tuples gives 0.
			int celCount = 1;
			for (int i = 0; i < _cellset.Axes.Length; ++i)
			{
				celCount *= _cellset.Axes[i].Tuples.Count;
			}

			if (celCount > _accessor._settings.ReportMaxCellCount)
			{
				throw new Exception(TalmeVio.Resources.TextResources.GetString("PivotData.TooManyCellsInReport"));
			}

			// Hook for derived executors, called once member tuples exist and before axis-level
			// set functions run.
			DimensionMembersCalculated();

			for (int i = 0; i < _cellset.Axes.Length; ++i)
			{
				var axis = _cellset.Axes[i];
				// Axis-level set functions run only after every axis has tuples, and their result
				// replaces that axis's tuple list.
				var tuples = ApplySets(_report.Axes[Axis.QueryAxes[i]], axis.Tuples);
				axis.Tuples = ConvertToList(tuples);
			}

			AxisMembersCalculated();

			// The filtered data must exist before NonEmpty, which reads _filteredData.
			GetFilteredData(reportAxes);

			NonEmpty(_cellset);
		}

		protected virtual void DimensionMembersCalculated()
		{
		}

		protected virtual void AxisMembersCalculated()
		{
		}

		/// <summary>
		/// Returns the same instance when it is already a List; otherwise it materialises the
		/// sequence once, which also forces a lazy crossjoin.
		/// </summary>
		private List<T> ConvertToList<T>(IEnumerable<T> items)
		{
			return items as List<T> ?? items.ToList();
		}

		protected virtual void GetFilteredData(string[][] reportAxes)
		{
			// Flattens all report axes in order and drops the measures hierarchy, e.g. [[A,
			// [Measures]], [B]] becomes [A, B].
			string[] dimensionality = reportAxes
				.SelectMany(ax => ax, (ax, dim) => new { ax, dim })
					.Where(a => a.dim != _report.MeasuresHierarchyUniqueName)
					.Select(a => a.dim)
				.ToArray() ;

			_filteredData = GetSlice(dimensionality, _cellset);
		}

		/// <summary>
		/// Only dimensions that restrict something get a header; GetHeadersSlice leaves a hierarchy
		/// without one unrestricted.
		/// </summary>
		private void AddHeaders(Axis ax)
		{
			foreach (var dim in ax.Dimensions)
			{
				var header = GetHeader(dim);
				if (header != null)
				{
					this._cellset.Headers.Add(dim.UniqueName, header);
				}
			}
		}

		private HeaderDimensionDefinition GetHeader(Dimension dim)
		{
			HeaderDimensionDefinition head = null;

			// The measures dimension's header holds measure indexes rather than member keys.
			if (dim.DimensionType == DimensionTypes.Measures)
			{
				var measIdxs = GetMeasureIndexes(dim, false);

				if (measIdxs.Any())
				{
					var hierMeta = _pivotInfo.Metadata.HierarchyMetadata[dim.UniqueName];
					head = new HeaderDimensionDefinition();
					head.Members = new HashSet<object>(measIdxs);
				}
			}
			else if (dim.MemberSets.Count >= 2 || dim.MemberSelections.Count != 0 || dim.MemberSelections.MemberSet.SetFunctions.Count != 0 || dim.SetFunctions.Count != 0)
			{
				var members = GetMembers(dim, null);

				head = new HeaderDimensionDefinition();
				head.Members = new HashSet<object>(members);
			}

			return head;
		}

		private AxisDefinition GetAxis(Axis axis, string[] dimensionality)
		{
			AxisDefinition ax = new AxisDefinition();
			ax.Axis = axis.ID;
			ax.Dimensions = dimensionality.Select(d => new AxisDimensionDefinition() { UniqueName = d })
					.ToArray();

			bool useGenerate = QueryGenerator.UseGenerateForCrossJoins(axis);

			// Axes without dimensions take their tuples from a set definition; the others
			// crossjoin the members of their dimensions.
			var tuples =  axis.Dimensions.Count == 0 ? GetAxisSetTuples(axis, ax) : GetAxisDimensionTuples(axis, ax, useGenerate);
			ax.Tuples = ConvertToList(tuples);
			return ax;
		}

		private IEnumerable<object[]> GetAxisSetTuples(Axis axis, AxisDefinition ax)
		{
			var tuples = new List<object[]>();

			var hierMetas = ax.Dimensions.Select(d => _pivotInfo.Metadata.HierarchyMetadata[d.UniqueName]).ToArray();

			// Only the first selection of the first member set is read, and only when it is a
			// TupleSet; any other item gives an axis with no tuples.
			var tupleSet = axis.MemberSets[0].MemberSelections[0].Item as TupleSet;
			if (tupleSet != null)
			{
				foreach (var t in tupleSet)
				{
					foreach (var ts in t.GetTuples())
					{
						// Attempt to resolve the tuples to members.
						// If the member does not exist then just ignore it
						var isValid = true;

						var vals = new object[ts.Length];
						// Position i is resolved against the i-th hierarchy of the axis, and one
						// unresolved member drops the whole tuple: (a, unknown) is skipped while
						// (a, b) is kept.
						for (var i = 0; i < ts.Length; ++i)
						{
							object val;
							if (!_accessor.TryGetObjectFromUniqueNameOrCaption(_report.Connection, hierMetas[i], ts[i], out val))
							{
								isValid = false;
								break;
							}
							vals[i] = val;
						}

						if (isValid)
						{
							tuples.Add(vals);
						}
					}
				}
			}
			return tuples;
		}

		/// <summary>
		/// Builds the axis tuples left to right: the first dimension seeds one-element tuples and
		/// each later dimension is crossjoined onto the tuples built so far. It also records the
		/// measures position and the drill state of the all member for each dimension.
		/// </summary>
		private IEnumerable<object[]> GetAxisDimensionTuples(Axis axis, AxisDefinition ax, bool useGenerate)
		{
			IEnumerable<object[]> outerSet = null;
			for (int d = 0; d < axis.Dimensions.Count; ++d)
			{
				// dim is declared inside the loop, so each lambda below captures its own dimension
				// even when the crossjoin evaluates it lazily later.
				Dimension dim = axis.Dimensions[d];
				ax.Dimensions[d].AllMemberIsDrilled = AllMemberDrilled(dim);

				Func<AxisContext, IEnumerable<object>> getInnerMembers;
				if (dim.DimensionType == DimensionTypes.Measures)
				{
					// Records which tuple position holds measure indexes; the axis reader uses it
					// to tell measure indexes from member keys.
					ax.MeasureHierarchyIndex = d;
					getInnerMembers = ctx => GetMeasureIndexes(dim, true);
				}
				else
				{
					getInnerMembers = ctx => GetMembers(dim, ctx);
				}
				if (outerSet == null)
				{
					outerSet = getInnerMembers(null).Select(mem => new[] { mem });
				}
				else if (useGenerate)
				{
					// Generate form: inner members are produced for each outer tuple, with the
					// outer hierarchies as context, so inner set functions can depend on the outer
					// member.
					var outerHierarchies = axis.Dimensions.Take(d).Select(dm=>dm.UniqueName).ToArray();
					outerSet = new CrossjoinAndGenerateFunction()
					{
						OuterHierarchies = outerHierarchies,
						OuterSet = outerSet,
						GetInnerMembers = getInnerMembers
					}.GetTuples();
				}
				else
				{
					// Plain crossjoin: inner members are computed once without context and paired
					// with every outer tuple, e.g. 3 outer tuples and 2 measures give 6 tuples.
					outerSet = new CrossjoinFunction()
					{
						OuterSet = outerSet,
						InnerMembers = getInnerMembers(null)
					}.GetTuples();
				}
			}
			// Still a lazy sequence; GetAxis materialises it through ConvertToList.
			return outerSet;
		}

		private void NonEmpty(CellsetDefinition cellset)
		{
			var data = _filteredData;

			// Runs the non-empty pass of the report against the filtered data view.
			var ne = new NonEmptyCellset(_report, cellset, data);

			ne.Process();
		}

		/// <summary>
		/// Resolves measure selections to indexes, first by unique name in the measure metadata,
		/// then through the accessor, whose value is cast to int. Names that resolve neither way
		/// are dropped.
		/// </summary>
		private IEnumerable<object> GetMeasureIndexes(Dimension dim, bool defaultIfEmpty)
		{
			var dimMeta = _pivotInfo.Metadata.HierarchyMetadata[dim.UniqueName];
			List<string> mems = GetMembers(dimMeta, dim.MemberSelections);
			var idxs = new List<object>();

			foreach (var mem in mems)
			{
				DataAccessor.MeasureMetadata meta;
				if (_pivotInfo.Metadata.MeasureMetadata.TryGetValue(mem, out meta))
				{
					idxs.Add(meta.Index);
				}
				else
				{
					object mv;
					if (_accessor.TryGetObjectFromUniqueNameOrCaption(_conn, dimMeta, mem, out mv))
					{
						idxs.Add((int)mv);
					}
				}
			}

			// Falls back to index 0, so the result is never empty and GetMeasure's First always
			// has an element.
			if (idxs.Count == 0) idxs.Add(0);

			return idxs;
		}

		private List<object> GetMembers(Dimension dim, AxisContext context)
		{
			var m = Metadata.HierarchyMetadata[dim.UniqueName];
			List<object> members = null;

			// Drill-and-replace selections take precedence over the member sets.
			if (dim.DrillAndReplaceMembers != null && dim.DrillAndReplaceMembers.MemberSelections.Count > 0)
			{
				members = GetMembers(m, dim.DrillAndReplaceMembers, context);
			}
			else
			{
				// Member sets are folded from last to first. Each earlier set is the base, and the
				// result so far is merged into it by that set's mode: with S0 in Exclude mode and
				// S1, the result is S0 without S1's members.
				for (int s = dim.MemberSets.Count - 1; s >= 0; s--)
				{
					MemberSet set = dim.MemberSets[s];
					var setMems = GetMembers(m, set, context);
					if (members == null)
					{
						members = setMems;
					}
					else
					{
						CombineLists(setMems, members, set.CombinationMode);
						members = setMems;
					}
				}
			}

			// No members at all means the all member, represented by Key.Empty.
			if (members == null || members.Count == 0)
			{
				members = new List<object>() { Key.Empty };
			}

			// Dimension set functions run after the member sets are combined and before drilldown
			// expands the all member.
			members = ApplySets(m, dim, members, context);

			Drilldown(dim, members);

			return members;
		}

		/// <summary>
		/// Maps every selection onto the two levels this code models, the all member (Key.Empty)
		/// and the flat keys from GetDimensionKeys, and then applies the set's own set functions.
		/// </summary>
		private List<object> GetMembers(DataAccessor.HierarchyMetadata m, MemberSet memset, AxisContext context)
		{
			List<object> members = new List<object>();

			// A set without selections stands for the all member.
			if (memset.MemberSelections.Count == 0)
			{
				members.Add(Key.Empty);
			}

			foreach (MemberSelection mem in memset.MemberSelections)
			{
				foreach (var min in GetMembers(m, mem))
				{
					switch (mem.SelectionType)
					{
						case MemberSelectionType.Member:
							{
								object val;
								if (_accessor.TryGetObjectFromUniqueNameOrCaption(_report.Connection, m, min, out val))
								{
									// Null member values are stored as DBNull.Value.
									members.Add(val == null ? DBNull.Value : val);
								}
								break;
							}

						case MemberSelectionType.Descendants:
							{
								bool isAll;
								// Descendants from level 0 or from the all member give the all
								// member itself; from any other start every key is added.
								if (mem.Item is Level)
								{
									isAll = ((Level)mem.Item).Number == 0;
								}
								else
								{
									isAll = _accessor.IsUniqueNameOrCaptionAllMember(m, min);
								}

								if (isAll)
								{
									members.Add(Key.Empty);
								}
								else
								{
									members.AddRange(_accessor.GetDimensionKeys(_report.Connection, m.UniqueName));
								}
								break;
							}

						// From the all member these reach the key level, so every key is added;
						// from a key nothing is added.
						case MemberSelectionType.Children:
						case MemberSelectionType.LowestDescendants:
						case MemberSelectionType.DescendantsAt:
						case MemberSelectionType.LowestDescendantsAt:
							if (_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.AddRange(_accessor.GetDimensionKeys(_report.Connection, m.UniqueName));
							}
							break;
						// Only from the all member, adding the first key.
						case MemberSelectionType.FirstChild:
							if (_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.Add(_accessor.GetDimensionKeys(_report.Connection, m.UniqueName).First());
							}
							break;

						case MemberSelectionType.LastSibling:
							if (_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.Add(_accessor.GetDimensionKeys(_report.Connection, m.UniqueName).Last());
							}
							break;

						// Only from a key, whose parent or ancestor is the all member; from the
						// all member nothing is added.
						case MemberSelectionType.Parent:
						case MemberSelectionType.Ancestors:
							if (!_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.Add(Key.Empty);
							}
							break;

						case MemberSelectionType.LastChild:
							if (_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.Add(Key.Empty);
							}
							else
							{
								members.AddRange(_accessor.GetDimensionKeys(_report.Connection, m.UniqueName));
							}
							break;

						case MemberSelectionType.FirstVisibleAncestorLevel:
							if (_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.Add(Key.Empty);
							}
							else
							{
								members.Add(_accessor.GetDimensionKeys(_report.Connection, m.UniqueName).First());
							}
							break;

						case MemberSelectionType.LowestDescendantAncestorAtDistance:
							if (_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.Add(Key.Empty);
							}
							else
							{
								members.Add(_accessor.GetDimensionKeys(_report.Connection, m.UniqueName).Last());
							}
							break;

						case MemberSelectionType.All:
							members.Add(Key.Empty);
							break;

						// With keys k0..k9, a start at k5 and Offset 2, NextX covers indexes 5 to
						// 7 (k5, k6, k7) and PrevX covers 3 to 5 (k3, k4, k5), both clamped to the
						// key range. An unresolved start adds nothing.
						case MemberSelectionType.PrevX:
						case MemberSelectionType.NextX:
							if (_accessor.IsUniqueNameOrCaptionAllMember(m, min))
							{
								members.Add(Key.Empty);
							}
							else
							{
								object val;
								if (_accessor.TryGetObjectFromUniqueNameOrCaption(_report.Connection, m, min, out val))
								{
									var keys = _accessor.GetDimensionKeys(_report.Connection, m.UniqueName);
									var location = Array.IndexOf(keys, val);
									if (location != -1)
									{
										int start, end;
										if (mem.SelectionType == MemberSelectionType.NextX)
										{
											start = location;
											end = Math.Min(location + mem.Offset.Value + 1, keys.Length);
										}
										else
										{
											start = Math.Max(location - mem.Offset.Value, 0);
											end = location + 1;
										}

										for (int i = start; i < end; ++i)
										{
											members.Add(keys[i]);
										}
									}
								}
							}
							break;

						default:
							throw new NotImplementedException();
					}
				}
			}
			// Set functions of the member set run on the collected members, with the caller's
			// context.
			return ApplySets(m, memset, members, context);
		}

		/// <summary>
		/// Virtual, so a derived executor can change how a member set's functions apply.
		/// </summary>
		protected virtual List<object> ApplySets(DataAccessor.HierarchyMetadata m, MemberSet memset, List<object> members, AxisContext context)
		{
			return ApplySets(m, memset.SetFunctions, members, context);
		}

		private List<object> ApplySets(DataAccessor.HierarchyMetadata m, Dimension dim, List<object> members, AxisContext context)
		{
			return ApplySets(m, dim.SetFunctions, members, context);
		}

		private List<object> ApplySets(DataAccessor.HierarchyMetadata m, SetFunctionCollection setFunctionCollection, List<object> members, AxisContext context)
		{
			// With no functions the same list comes back unchanged.
			if (setFunctionCollection.Count == 0) return members;

			return ApplySets<object>(
				new string[] { m.UniqueName },
				setFunctionCollection,
				context,
				members,
				Process,
				CombineLists);
		}

		/// <summary>
		/// Axis-level functions evaluate whole tuples across the axis hierarchies, without context.
		/// </summary>
		private IEnumerable<object[]> ApplySets(Axis ax, IEnumerable<object[]> tuples)
		{
			if (ax.SetFunctions.Count == 0) return tuples;
			return ApplySets<object[]>(
				ax.Dimensions.Select(d=>d.UniqueName).ToArray(),
				ax.SetFunctions,
				null,
				tuples,
				Process,
				CombineLists);
		}

		/// <summary>
		/// The member and tuple overloads give the generic ApplySets a processor entry point for
		/// each element type.
		/// </summary>
		private IEnumerable<object> Process(ISetFunctionProcessor processor, IEnumerable<object> members)
		{
			return processor.Process(members);
		}

		private IEnumerable<object[]> Process(ISetFunctionProcessor processor, IEnumerable<object[]> tuples)
		{
			return processor.Process(tuples);
		}

		/// <summary>
		/// Applys needed sets to list of objects.
		/// </summary>
		/// <typeparam name="T">Type of objects, e.g. string or object[]</typeparam>
		/// <param name="hierarchies">Hierarchies for current objects.</param>
		/// <param name="setFunctionCollection">Collection of set functions.</param>
		/// <param name="context">Axis context (if not null).</param>
		/// <param name="items">List of objects</param>
		/// <param name="process">Method is used for Process objects by proccessor,</param>
		/// <param name="combine">Method is used for combine lists of objects.</param>
		/// <returns>List of processed objects.</returns>
		private List<T> ApplySets<T>(string[] hierarchies, SetFunctionCollection setFunctionCollection, AxisContext context, IEnumerable<T> items, Func<ISetFunctionProcessor, IEnumerable<T>, IEnumerable<T>> process, Action<List<T>, List<T>, SetFunctionCombinationModes> combine)
		{
			// Functions are folded from last to first like member sets, e.g. F0 in Intersection
			// mode with F1 yields F0(items) ∩ F1(items). Callers pass at least one function, so
			// the result is never null.
			List<T> accumulated = null;
			for (int s = setFunctionCollection.Count - 1; s >= 0; s--)
			{
				SetFunction setFunc = setFunctionCollection[s];

				ISetFunctionProcessor processor = GetSetProcessor(hierarchies, setFunc, context);
				// Each function processes the same input items, not the output of the function
				// after it; items may be enumerated once per function.
				List<T> setList = process(processor, items).ToList();
				if (setFunc.SetFunctions.Count>0)
				{
					// Nested set functions refine this function's own output before it is
					// combined.
					setList = ApplySets(hierarchies, setFunc.SetFunctions, context, setList, process, combine);
				}
				if (accumulated != null)
				{
					// This function's output is the base, and the accumulated result of the later
					// functions is merged into it by this function's mode.
					combine(setList, accumulated, setFunc.CombinationMode);
				}
				accumulated = setList;
			}
			return accumulated;
		}

		protected virtual ISetFunctionProcessor GetSetProcessor(string[] hierarchies, SetFunction setFunc, AxisContext context)
		{
			// Ranking, filtering, value sorting and non-empty checks get executors over a slice
			// built by GetSlice from the function's own dimensions and the current context.
			if (setFunc is Ranking)
			{
				var ranking = (Ranking)setFunc;
				return new RankingProcessor(hierarchies, ranking) { Executor = CreateValueExecutor(hierarchies, ranking.Slice, context) };
			}
			if (setFunc is Filter)
			{
				var filter = (Filter)setFunc;
				var processor = new FilterProcessor(hierarchies, filter);
				// The right-hand side gets its own executor only when it names dimensions.
				if (filter.RightDimensions.Count > 0)
				{
					processor.RightValues.Executor = CreateValueExecutor(hierarchies, filter.RightDimensions, context);
				}
				processor.Executor = CreateValueExecutor(hierarchies, filter.LeftDimensions, context);
				return processor;
			}
			if (setFunc is Sorting)
			{
				var sorting = (Sorting)setFunc;
				var processor = new SortingProcessor(hierarchies, sorting, _pivotInfo.Metadata);
				// Sorting reads data only when the processor needs values.
				if (processor.RequiresValues)
				{
					processor.Executor = CreateValueExecutor(hierarchies, sorting.Slice, context);
				}
				return processor;
			}
			// Search and Subset get no data executor.
			if (setFunc is Search)
			{
				var search = (Search)setFunc;
				return new SearchProcessor(hierarchies, search, _pivotInfo.Metadata);
			}
			if (setFunc is NonEmpty)
			{
				var nonEmpty = (NonEmpty)setFunc;
				return new NonEmptyProcessor(hierarchies, nonEmpty) { Executor = CreateCountExecutor(hierarchies, nonEmpty.Slice, context) };
			}
			if (setFunc is Subset)
			{
				var subset = (Subset)setFunc;
				return new SubsetProcessor(subset);
			}
			throw new NotImplementedException();
		}

		private SetValueFunctionExecutor CreateValueExecutor(string[] hierarchies, DimensionCollection slice, AxisContext context)
		{
			// The measure index comes from the slice, or from the report when the slice has no
			// measures dimension.
			var measDim = GetMeasure(slice);
			var filteredData=GetSlice(hierarchies, slice, context);
			return new SetValueFunctionExecutor(filteredData, measDim);
		}

		private SetCountFunctionExecutor CreateCountExecutor(string[] hierarchies, DimensionCollection slice, AxisContext context)
		{
			var filteredData = GetSlice(hierarchies, slice, context);
			return new SetCountFunctionExecutor(filteredData);
		}

		protected virtual int GetMeasure(DimensionCollection slice)
		{
			// A slice without a measures dimension falls back to the report's; GetMeasureIndexes
			// never returns an empty result, so First yields at worst index 0.
			var measuresDim = slice["[Measures]"];
			if (measuresDim == null)
			{
				measuresDim = _report.FindDimension("[Measures]");
			}
			return (int)GetMeasureIndexes(measuresDim, true).First();
		}

		private bool AllMemberDrilled(Dimension dim)
		{
			// True when the report's drill mode lists the hierarchy's all member among its drilled
			// members.
			var drilled = dim.GetDistinctDrilledMembers(_report.DrillMode);
			var allMemberUN = TalmeVio.Data.PivotDefinition.Metadata.GetAllMemberUniqueName(dim.UniqueName);
			return drilled.Count > 0 && drilled.Any(dm => dm.UniqueName == allMemberUN);
		}

		private void Drilldown(Dimension dim, List<object> members)
		{
			if (AllMemberDrilled(dim))
			{
				// Walks backwards so inserted keys never shift entries not yet visited. With
				// members [Key.Empty, x] and keys [a, b], the result is [Key.Empty, a, b, x], or
				// [a, b, Key.Empty, x] when the hierarchy is reversed.
				for (int i = members.Count - 1; i >= 0; i--)
				{
					if (members[i] == Key.Empty)
					{
						int offset = dim.DrillHierarchyReversed ? 0 : 1;
						members.InsertRange(i + offset, _accessor.GetDimensionKeys(this._report.Connection, dim.UniqueName));
					}
				}
			}
		}

		/// <summary>
		/// Changes list1 in place. Union keeps list1's order and appends the members of list2 that
		/// list1 lacks, Intersection keeps only members also in list2, and Exclude removes those in
		/// list2.
		/// </summary>
		private static void CombineLists(List<object> list1, List<object> list2, SetFunctionCombinationModes mode)
		{
			switch (mode)
			{
				case SetFunctionCombinationModes.Union:
					var existing = new HashSet<object>(list1);
					list1.AddRange(list2.Where(o => !existing.Contains(o)));
					break;
				case SetFunctionCombinationModes.Intersection:
					var toKeep = new HashSet<object>(list2);
					list1.RemoveAll(o => !(toKeep.Contains(o)));
					break;
				case SetFunctionCombinationModes.Exclude:
					var toRemove = new HashSet<object>(list2);
					list1.RemoveAll(o => (toRemove.Contains(o)));
					break;
				default:
					throw new NotImplementedException();
			}
		}
		
		private static void CombineLists(List<object[]> list1, List<object[]> list2, SetFunctionCombinationModes mode)
		{
			switch (mode)
			{
				case SetFunctionCombinationModes.Union:
					// Tuples are compared through ValueKey rather than by array reference, so
					// equal member combinations match.
					var existing = new HashSet<ValueKey>(list1.Select(o => new ValueKey(o)));
					list1.AddRange(list2.Where(o => !existing.Contains(new ValueKey(o))));
					break;
				case SetFunctionCombinationModes.Intersection:
					var toKeep = new HashSet<ValueKey>(list2.Select(o => new ValueKey(o)));
					list1.RemoveAll(o => !toKeep.Contains(new ValueKey(o)));
					break;
				case SetFunctionCombinationModes.Exclude:
					var toRemove = new HashSet<ValueKey>(list2.Select(o => new ValueKey(o)));
					list1.RemoveAll(o => toRemove.Contains(new ValueKey(o)));
					break;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Set form of the same three modes, changing list1 in place.
		/// </summary>
		private static void CombineLists(HashSet<object> list1, HashSet<object> list2, SetFunctionCombinationModes mode)
		{
			switch (mode)
			{
				case SetFunctionCombinationModes.Union:
					list1.UnionWith(list2);
					break;
				case SetFunctionCombinationModes.Intersection:
					list1.IntersectWith(list2);
					break;
				case SetFunctionCombinationModes.Exclude:
					list1.ExceptWith(list2);
					break;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Collects unique names for each selection, expanding CurrentMember against the filter
		/// headers.
		/// </summary>
		private List<string> GetMembers(DataAccessor.HierarchyMetadata m, MemberSelectionCollection mems)
		{
			List<string> members = new List<string>();
			foreach (MemberSelection mem in mems)
			{
				AddMembers(m, mem, members);
			}
			return members;
		}

		private List<string> GetMembers(DataAccessor.HierarchyMetadata m, MemberSelection mem)
		{
			List<string> mems = new List<string>();
			AddMembers(m, mem, mems);
			return mems;
		}

		/// <summary>
		/// The static variants never read _cellset, so they work before or without ResolveCellset.
		/// </summary>
		private static List<string> GetMembersWithoutContext(DataAccessor accessor, Connection conn, string hierarchy, MemberSelectionCollection mems)
		{
			List<string> members = new List<string>();
			foreach (MemberSelection mem in mems)
			{
				AddMembersWithoutContext(accessor, conn, hierarchy, mem, members);
			}
			return members;
		}

		private static List<string> GetMembersWithoutContext(DataAccessor accessor, Connection conn, string hierarchy, MemberSelection mem)
		{
			List<string> mems = new List<string>();
			AddMembersWithoutContext(accessor, conn, hierarchy, mem, mems);
			return mems;
		}

		private void AddMembers(DataAccessor.HierarchyMetadata m, MemberSelection mem, List<string> mems)
		{
			// CurrentMember expands to the members of this hierarchy's filter header; without a
			// header it adds nothing.
			if (mem.Item is CurrentMember)
			{
				HeaderDimensionDefinition head;
				if (_cellset.Headers.TryGetValue(m.UniqueName, out head))
				{
					if (m.UniqueName == "[Measures]")
					{
						// Measure headers hold indexes, so each index is mapped back to the unique
						// name of the measure with that Index.
						mems.AddRange(head.Members.Select(sel => { 
							return _pivotInfo.Metadata.MeasureMetadata.Values.First(meas=>meas.Index == (int)sel).UniqueName; 
						}));
					}
					else
					{
						mems.AddRange(head.Members.Select(sel => m.ToUn((sel))));
					}
				}
			}
			else
			{
				AddMembersWithoutContext(_accessor, _report.Connection, m.UniqueName, mem, mems);
			}
		}

		private static void AddMembersWithoutContext(DataAccessor accessor, Connection conn, string hierarchy, MemberSelection mem, List<string> mems)
		{
			// A custom selection with no members stands for the hierarchy's DEFAULT_MEMBER.
			if (mem.IsCustom)
			{
				var custSel = (CustomSelectionItem)mem.Item;

				var members = custSel.GetMembers();

				if (members.Count == 0) // default
				{
					mems.Add(accessor.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER"));
				}
				else
				{
					foreach (var member in members)
					{
						mems.Add(member);
					}
				}
			}
			else
			{
				if (mem.Item is DefaultMember)
				{
					mems.Add(accessor.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER"));
				}
				else
				{
					mems.Add(mem.Item.UniqueName);
				}
			}
		}

		/// <summary>
		/// Base reader: the executor fills the internal fields through InitReader, and ReadAll then
		/// drives the subclass hooks in a fixed order.
		/// </summary>
		internal abstract class Reader
		{
			internal DataAccessor _accessor;
			internal Data.ReportDefinition.Report _report;
			internal QueryReaderHandler _handler;
			internal CellsetDefinition _cellset;
			internal Data.PivotTable.DataAccess.PivotDataView _filteredData;
			internal DataAccessor.PivotMetadata _metadata;
			internal string[][] _reportAxes;
			internal int[] _rolapMeasureIndexMap;
			protected PropertyCollection[][] _allLevelProps;
			protected PropertyCollection[][] _memberLevelProps;

			protected abstract void InitMeasures();
			protected abstract void OutputAxes(int[] axsizes);
			protected abstract void OuptutFormats();
			protected abstract void OutputValue(int cellIdx, object val);

			/// <summary>
			/// Event order: OnBegin, axis info, axes, formats, cells, OnEnd. Each block is gated by
			/// its handler flag, while formats are always emitted.
			/// </summary>
			internal void ReadAll(bool axisafterblank)
			{
				int axcount = _reportAxes.Length;
				int[] axsizes = new int[axcount];
				InitMeasures();
				InitMemberProps(axcount);
				_handler.OnBegin();
				if (_handler.ReadAxesInfo)
				{
					_handler.OnBeforeAxesInfo();
					for (int ax = 0; ax < axcount; ax++)
					{
						foreach (string dim in _reportAxes[ax])
						{
							// Axis info names each hierarchy per axis, with no member list.
							_handler.OnAxesInfo(ax, dim, (List<string>)null);
						}
					}
					_handler.OnAfterAxesInfo();
				}
				if (_handler.ReadAxes)
				{
					_handler.OnBeforeAxes();
					if (!axisafterblank)
					{
						// OutputAxes fills axsizes, and OutputCells uses them. When axes are not
						// read the sizes stay 0 and no cells are emitted.
						OutputAxes(axsizes);
					}
					_handler.OnAfterAxes();
				}
				OuptutFormats();
				if (_handler.ReadCellData)
				{
					_handler.OnBeforeCells();
					if (!axisafterblank)
					{
						OutputCells(axsizes);
					}
					_handler.OnAfterCells();
				}
				_handler.OnEnd();
			}

			private void InitMemberProps(int axcount)
			{
				_allLevelProps = new PropertyCollection[axcount][];
				_memberLevelProps = new PropertyCollection[axcount][];
				for (int a = 0; a < axcount; a++)
				{
					DimensionCollection dims = _report.Axes[Axis.GetAxisEnum(a)].Dimensions;
					_allLevelProps[a] = new PropertyCollection[dims.Count];
					_memberLevelProps[a] = new PropertyCollection[dims.Count];
					for (int d = 0; d < dims.Count; d++)
					{
						Dimension dim = dims[d];
						if (dim.UniqueName != _report.MeasuresHierarchyUniqueName)
						{
							// Keys sit directly under the all member, so a requested
							// PARENT_UNIQUE_NAME is set up as the hierarchy's all member unique
							// name.
							if (dim.MemberProperties.Any(p => p.Name == "PARENT_UNIQUE_NAME"))
							{
								var hierMeta = _metadata.HierarchyMetadata[dim.UniqueName];
								var props = new PropertyCollection();
								props.Add(_accessor.FixAttributeName("PARENT_UNIQUE_NAME", dims[d].UniqueName), hierMeta.AllMemberUniqueName);
								_memberLevelProps[a][d] = props;
							}
						}
					}
				}
			}

			/// <summary>
			/// Recurses from the last axis down to axis 0, so axis 0 varies fastest. With sizes [3,
			/// 2], cell indexes 0 to 5 map to (0,0), (1,0), (2,0), (0,1), (1,1), (2,1).
			/// </summary>
			private void OutputCells(int[] axsizes)
			{
				int cellIdx = 0;
				int[] coords = new int[axsizes.Length];
				OutputCells(axsizes, coords, axsizes.Length - 1, ref cellIdx);
			}

			private void OutputCells(int[] axsizes, int[] coords, int axis, ref int cellIdx)
			{
				int size = axsizes[axis];
				if (axis == 0)
				{
					for (int i = 0; i < size; i++)
					{
						coords[axis] = i;
						OutputCell(coords, cellIdx);
						cellIdx++;
					}
					return;
				}
				for (int i = 0; i < size; i++)
				{
					coords[axis] = i;
					OutputCells(axsizes, coords, axis - 1, ref cellIdx);
				}
			}

			protected virtual void OutputCell(int[] coords, int cellIdx)
			{
				IAggregator aggregator = _filteredData[coords];
				// An aggregator with no rows emits no cell, which leaves that cell empty.
				if (aggregator.Count > 0)
				{
					object val = aggregator.Value;
					OutputValue(cellIdx, val);
				}
			}
		}

		private class ReadSingleMeasure : Reader
		{
			private string _measureUn;
			protected int _measureIdx;
			/// <summary>
			/// Keys show no children, and the all member shows children plus IsDrilled when its
			/// drill is expanded.
			/// </summary>
			protected MemberDisplayInfo _memberDisplayInfo = MemberDisplayInfo.None;
			protected MemberDisplayInfo _allDisplayInfo = MemberDisplayInfo.HasChildren;
			protected MemberDisplayInfo _allDrilledDisplayInfo = MemberDisplayInfo.HasChildren | MemberDisplayInfo.IsDrilled;

			internal ReadSingleMeasure(string measure)
			{
				_measureUn = measure;
			}

			protected override void InitMeasures()
			{
				_measureIdx = _metadata.MeasureMetadata[_measureUn].Index;
			}

			protected override void OutputAxes(int[] axsizes)
			{
				for (int ax = 0; ax < axsizes.Length; ax++)
				{
					OutputAxis(ax, axsizes);
				}
			}

			protected void OutputAxis(int ax, int[] axsizes)
			{
				AxisDefinition axis = _cellset.Axes[ax];
				// The tuple count doubles as the axis size used for the cell loops.
				axsizes[ax] = axis.Tuples.Count;
				if (axis.Tuples.Count > 0)
				{
					DataAccessor.HierarchyMetadata[] hierMetas = GetAxisMetadata(ax);
					SchemaAlias aliases;
					bool useAliases = _accessor.Aliases.TryGetAliases(_report.Connection, Schemas.Members, out aliases) && aliases.HasAliases;
					SchemaAliasByLevel levelAliases = (SchemaAliasByLevel)aliases;
					string measuresLevelUn = null;
					DataAccessor.MeasureMetadata[] measures = null;
					if (axis.MeasureHierarchyIndex > -1)
					{
						measuresLevelUn = TalmeVio.Data.PivotDefinition.Metadata.GetMembersLevelUniqueName(_report.MeasuresHierarchyUniqueName);
						// Measures are ordered by Index, so a measure index in a tuple is also its
						// position in this array.
						measures = _metadata.MeasureMetadata.Values.OrderBy(meas => meas.Index).ToArray();
					}
					PropertyCollection[] allProps = _allLevelProps[ax];
					PropertyCollection[] memberProps = _memberLevelProps[ax];
					for (int t = 0; t < axis.Tuples.Count; t++)
					{
						object[] tuple = axis.Tuples[t];
						for (int d = 0; d < tuple.Length; d++)
						{
							string un, caption, levelUn;
							int levelNumber;
							MemberDisplayInfo displayInfo;
							PropertyCollection props;
							object val = tuple[d];
							if (d == axis.MeasureHierarchyIndex)
							{
								DataAccessor.MeasureMetadata meas = measures[(int)val];
								un = meas.UniqueName;
								caption = _accessor.GetMeasureProp(_report.Connection, meas.UniqueName, "MEASURE_CAPTION");
								levelUn = measuresLevelUn;
								levelNumber = 0;
								displayInfo = _memberDisplayInfo;
								props = GetMemberProperties(memberProps[d]);
							}
							else
							{
								DataAccessor.HierarchyMetadata hierMeta = hierMetas[d];
								// Key.Empty is rendered from the all member's own properties at
								// level 0, while keys are rendered at level 1 under the members
								// level.
								if (val == Key.Empty)
								{
									var allMemberProps = _accessor.GetMemberProps(_report.Connection, hierMeta.AllMemberUniqueName);
									un = allMemberProps["MEMBER_UNIQUE_NAME"];
									caption = allMemberProps["MEMBER_CAPTION"];
									levelUn = allMemberProps["LEVEL_UNIQUE_NAME"];
									levelNumber = 0;
									displayInfo = _cellset.Axes[ax].Dimensions[d].AllMemberIsDrilled ? _allDrilledDisplayInfo : _allDisplayInfo;
									props = GetMemberProperties(allProps[d]);
								}
								else
								{
									un = TalmeVio.Data.PivotDefinition.Metadata.GetMemberUniqueName(hierMeta.MembersLevelUniqueName, hierMeta.ToUn(val));
									caption = hierMeta.ToCap(val);
									levelUn = hierMeta.MembersLevelUniqueName;
									levelNumber = 1;
									displayInfo = _memberDisplayInfo;
									props = GetMemberProperties(memberProps[d]);
								}
							}
							// Aliases, when configured for members, replace the caption using the
							// unique name, level and properties.
							if (useAliases)
							{
								caption = levelAliases.Resolve(un, caption, levelUn, props);
							}
							_handler.OnAxes(ax, d, un, caption, levelUn, levelNumber, displayInfo, props);
						}
					}
				}
			}

			/// <summary>
			/// Returns null or empty collections unchanged and otherwise copies the entries, so
			/// each member gets its own collection.
			/// </summary>
			private PropertyCollection GetMemberProperties(PropertyCollection baseProps)
			{
				if (baseProps == null || baseProps.Count == 0)
				{
					return baseProps;
				}
				var props = new PropertyCollection();
				foreach (KeyValuePair<string, System.Tuple<string, object>> prop in baseProps.GetUnderlyingEnumerable())
				{
					props.Add(prop.Key, prop.Value.Item1, prop.Value.Item2);
				}
				return props;
			}

			protected DataAccessor.HierarchyMetadata[] GetAxisMetadata(int ax)
			{
				string[] dims = _reportAxes[ax];
				DataAccessor.HierarchyMetadata[] metas = new DataAccessor.HierarchyMetadata[dims.Length];
				for (int d = 0; d < dims.Length; d++)
				{
					// The measures position gets no hierarchy metadata; OutputAxis handles it
					// through MeasureHierarchyIndex instead.
					metas[d] = dims[d] == _report.MeasuresHierarchyUniqueName ? null : _metadata.HierarchyMetadata[dims[d]];
				}
				return metas;
			}

			protected override void OuptutFormats()
			{
				// Cells use the single measure's default format string.
				string format = _accessor.GetMeasureProp(_report.Connection, _measureUn, "DEFAULT_FORMAT_STRING");
				_handler.OnFormatInfo(format, (Dictionary<string, string>)null);
			}

			/// <summary>
			/// An array value holds per-measure results, so the element for this measure is picked
			/// and handled again. Otherwise numbers go out as doubles, null as an empty cell, an
			/// exception as 0 with its message, and anything else as text.
			/// </summary>
			protected override void OutputValue(int cellIdx, object val)
			{
				double d;
				object[] values = val as object[];
				if (values != null)
				{
					OutputValue(cellIdx, values[GetMeasureIndex()]);
					return;
				}
				if (QueryExecutorBase.TryGetDouble(val, out d))
				{
					_handler.OnCell(cellIdx, (double?)d, null, null);
					return;
				}
				if (val == null)
				{
					_handler.OnCell(cellIdx, (double?)null, null, null);
					return;
				}
				if (val is Exception)
				{
					_handler.OnCell(cellIdx, 0L, ((Exception)val).Message, null);
					return;
				}
				_handler.OnCell(cellIdx, val.ToString(), null);
			}

			private int GetMeasureIndex()
			{
				// When an index map is present it translates the metadata index into a position in
				// the value array.
				if (_rolapMeasureIndexMap != null)
				{
					return _rolapMeasureIndexMap[_measureIdx];
				}
				return _measureIdx;
			}
		}

		private class ReadMultipleMeasuresOnHeader : ReadSingleMeasure
		{
			private string[] _measureUns;
			private int[] _measureIdxs;

			/// <summary>
			/// Passes null to the base because InitMeasures below replaces the base lookup of a
			/// single measure.
			/// </summary>
			internal ReadMultipleMeasuresOnHeader(string[] measures)
				: base(null)
			{
				_measureUns = measures;
			}

			protected override void InitMeasures()
			{
				// Indexes of the selected measures, in ascending order.
				_measureIdxs = _measureUns
					.OrderBy(meas => _metadata.MeasureMetadata[meas].Index)
					.Select(meas => _metadata.MeasureMetadata[meas].Index)
					.ToArray();
			}

			protected override void OuptutFormats()
			{
				// The first measure as given sets the format.
				string format = _accessor.GetMeasureProp(_report.Connection, _measureUns[0], "DEFAULT_FORMAT_STRING");
				_handler.OnFormatInfo(format, (Dictionary<string, string>)null);
			}

			/// <summary>
			/// Adds up the numeric values of the selected measures and skips others. With values
			/// [10, "x", 5] and indexes [0, 2], the cell is 15.
			/// </summary>
			protected override void OutputValue(int cellIdx, object val)
			{
				double d;
				object[] values = val as object[];
				if (values != null)
				{
					double total = 0d;
					for (int i = 0; i < _measureIdxs.Length; i++)
					{
						if (QueryExecutorBase.TryGetDouble(values[_measureIdxs[i]], out d))
						{
							total += d;
						}
					}
					_handler.OnCell(cellIdx, (double?)total, null, null);
					return;
				}
				if (QueryExecutorBase.TryGetDouble(val, out d))
				{
					_handler.OnCell(cellIdx, (double?)d, null, null);
					return;
				}
				if (val == null)
				{
					_handler.OnCell(cellIdx, (double?)null, null, null);
					return;
				}
				_handler.OnCell(cellIdx, val.ToString(), null);
			}
		}

		private class ReadMultipleMeasures : ReadSingleMeasure
		{
			private string[] _measureUns;
			/// <summary>
			/// Axis and tuple position of the measures hierarchy, found once in InitMeasures and
			/// read for every cell.
			/// </summary>
			private int measuresAxis;
			private int measuresDimIdx;

			internal ReadMultipleMeasures(string[] measures)
				: base(measures[0])
			{
				_measureUns = measures;
			}

			/// <summary>
			/// The first axis holding measures is the one used.
			/// </summary>
			protected override void InitMeasures()
			{
				for (int a = 0; a < _cellset.Axes.Length; a++)
				{
					if (_cellset.Axes[a].MeasureHierarchyIndex > -1)
					{
						measuresAxis = a;
						measuresDimIdx = _cellset.Axes[a].MeasureHierarchyIndex;
						return;
					}
				}
			}

			/// <summary>
			/// Collects the default format of each distinct measure, skipping those whose metadata
			/// lookup fails. The first format found becomes the default.
			/// </summary>
			protected override void OuptutFormats()
			{
				string defaultFormat = null;
				var formats = new Dictionary<string, string>();
				foreach (string measure in _measureUns)
				{
					if (!formats.ContainsKey(measure))
					{
						try
						{
							string format = _accessor.GetMeasureProp(_report.Connection, measure, "DEFAULT_FORMAT_STRING");
							formats.Add(measure, format);
							if (defaultFormat == null)
							{
								defaultFormat = format;
							}
						}
						catch (MetadataException)
						{
						}
					}
				}
				_handler.OnFormatInfo(defaultFormat, formats);
			}

			protected override void OutputCell(int[] coords, int cellIdx)
			{
				// Takes the measure index from the tuple on the measures axis at the current
				// coordinate, so the base OutputValue picks that measure, e.g.
				// coords[measuresAxis] 2 reads tuple 2 at measuresDimIdx.
				_measureIdx = (int)_cellset.Axes[measuresAxis].Tuples[coords[measuresAxis]][measuresDimIdx];
				base.OutputCell(coords, cellIdx);
			}
		}
	}
}
