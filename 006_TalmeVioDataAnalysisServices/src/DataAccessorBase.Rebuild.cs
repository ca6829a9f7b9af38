/*
 * Rebuilds a saved report definition against the current cube metadata of a connection, checking
 * axes, sub cubes, dimensions, member sets, set functions, drilled members, member properties and
 * hidden levels. Items whose hierarchy, member, level or measure group no longer resolves are
 * removed, set to null, or passed to the OnInvalidDimension handler, while resolved dimensions get
 * their properties refreshed from hierarchy rows. Control flows from axis to dimension to member
 * sets, drilled members and set functions, with set functions recursing into nested sets and into
 * the dimension collections they slice by. Before lookup, a dimension whose hierarchy is missing
 * may be renamed through GetUpdatedHierarchy. The Init methods build fresh metadata objects and
 * throw MetadataException when the matching rebuild reports failure.
 */
using Serilog;
using TalmeVio.Data.Access;
using TalmeVio.Logging;
using TalmeVio.Data.ReportDefinition;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Linq;
using Tuple = System.Tuple;
using TalmeVio.Data;
using TalmeVio.Collections;

namespace TalmeVio.Data.AnalysisServices
{
	public abstract partial class DataAccessorBase : AccessorBase
	{
		#region Main rebuild methods of Report structure.

		/// <summary>
		/// Rebuilds the dimensions, member sets, set functions and non empty slice of an axis
		/// from the connection's metadata.
		/// </summary>
		private void RebuildAxis(Report Rep, ReportDefinition.Axis axis, ServerTypes ServerType, Dictionary<string, Dictionary<string, string>> Hiers, List<string> FoundHiers)
		{
			// Renaming runs first, so the hierarchy lookups below see the updated unique names.
			UpdateDimensionsIfMissing(Rep.Connection, axis.Dimensions);

			// Walks backwards so that RemoveAt(j) does not shift the indexes of dimensions not yet
			// visited.
			for (int j = axis.Dimensions.Count - 1; j >= 0; j--)
			{
				var dim = axis.Dimensions[j];

				Dictionary<string, string> hierProps;
				try
				{
					// Without a preloaded map the props are fetched per dimension; with one, a
					// missing key leaves hierProps null. Any exception from either lookup is
					// treated the same as a missing hierarchy.
					if (Hiers == null)
					{
						hierProps = GetHierProps(Rep.Connection, dim.UniqueName);
					}
					else
					{
						Hiers.TryGetValue(dim.UniqueName, out hierProps);
					}
				}
				catch
				{
					hierProps = null;
				}

				if (hierProps == null)
				{
					LogMissingObject(dim.UniqueName, "Hierarchy");

					// On the Filters axis a missing dimension is always removed, even if a handler
					// is set; on other axes the handler receives it and it is not removed here.
					if (OnInvalidDimension != null && axis.ID != Axes.Filters)
					{
						OnInvalidDimension(dim);
					}
					else
					{
						axis.Dimensions.RemoveAt(j);
					}
				}
				else
				{
					SetDimensionProps(Rep.Connection, dim, hierProps, ServerType);
					RebuildDimensionAndMembers(Rep.Connection, dim);

					// Only dimensions whose hierarchy resolved are recorded; sub cube rebuilds
					// pass null and skip this.
					if (FoundHiers != null)
					{
						FoundHiers.Add(dim.UniqueName);
					}
				}
			}

			foreach (var memberSet in axis.MemberSets)
			{
				RebuildMemberSet(Rep.Connection, memberSet);
			}

			// Set functions and the non-empty slice are rebuilt after the axis dimensions, using
			// the connection's own hierarchy lookup rather than Hiers.
			RebuildSets(Rep.Connection, axis.SetFunctions); 
			RebuildDimensions(Rep.Connection, axis.NonEmptySlice);
		}

		/// <summary>
		/// Rebuilds the selections of the sub cube and of all its nested sub cubes.
		/// </summary>
		private void RebuildSubCube(Report Rep, ReportDefinition.SubCube subCube, ServerTypes serverType, Dictionary<string, Dictionary<string, string>> hiers)
		{
			// Recursion stops at the first null nested sub cube; every level shares the same Hiers
			// map and records no found hierarchies.
			if (subCube == null)
			{
				return;
			}
			RebuildAxis(Rep, subCube.Selections, serverType, hiers, null);
			RebuildSubCube(Rep, subCube.NestedSubCube, serverType, hiers);
		}

		#endregion

		#region Reports with dynamic dimensions

		/// <summary>
		/// Tries to fill in missing properties for members in the tuple for dynamic dimensions.
		/// </summary>
		public bool TryRebuildTuple(Connection conn, ReportDefinition.Tuple tuple)
		{
			return TryRebuildTuple(conn, tuple, true);
		}

		private bool TryRebuildTuple(Connection conn, ReportDefinition.Tuple tuple, bool rebuildDimensionality)
		{
			foreach (var item in tuple.Selections)
			{
				if (!TryRebuildSelectionItem(conn, item))
				{
					return false;
				}
			}
			// Dimensionality is derived only when absent: the first tuple from GetTuples is mapped
			// member by member to its HIERARCHY_UNIQUE_NAME, so a tuple of two members yields two
			// hierarchy names, and no tuples yields an empty array. Returning false above happens
			// at the first failed selection, leaving earlier selections rebuilt and Dimensionality
			// untouched.
			if (rebuildDimensionality && tuple.Dimensionality == null)
			{
				var tuples = tuple.GetTuples().FirstOrDefault();
				if (tuples == null)
				{
					tuple.Dimensionality = new string[] { };
				}
				else
				{
					tuple.Dimensionality = tuples.Select(mem => GetMemberProp(conn, mem, "HIERARCHY_UNIQUE_NAME")).ToArray();
				}
			}
			return true;
		}

		#endregion

		#region Individual item structure rebuild methods.

		/// <summary>
		/// Rebuilds a dimension from its unique name using the hierarchy metadata of the connection.
		/// </summary>
		public void RebuildDimension(Connection conn, Dimension dim)
		{
			Dictionary<string, string> hierProps;
			if (!TryGetOlapRow(conn, Schemas.Hierarchies, dim.UniqueName, 5, out hierProps))
			{
				LogMissingObject(dim.UniqueName, "Hierarchy");

				// Unlike RebuildDimensions, a missing hierarchy with no handler throws instead of
				// dropping the dimension.
				if (OnInvalidDimension != null)
				{
					OnInvalidDimension(dim);
					return;
				}
				else
				{
					throw new MetadataException("Invalid Hierarchy " + dim.UniqueName);
				}
			}

			var serverType = GetServerType(conn);
			SetDimensionProps(conn, dim, hierProps, serverType);
			RebuildDimensionAndMembers(conn, dim);
		}

		/// <summary>
		/// Allows nesting of sets.
		/// </summary>
		protected void RebuildSets(Connection conn, SetFunctionCollection sets)
		{
			if (sets.Count == 0)
			{
				return;
			}

			// Each child goes through RebuildSet, which recurses into that child's own nested
			// sets, so nesting of any depth is walked.
			foreach (var child in sets)
			{
				RebuildSet(conn, child);
			}
		}

		#endregion

		#region Subsidiary rebuild methods

		private void RebuildDimensions(Connection conn, DimensionCollection dimensions)
		{
			UpdateDimensionsIfMissing(conn, dimensions);

			// Backward iteration keeps indexes valid when a missing dimension is removed.
			for (var i = dimensions.Count - 1; i >= 0; i--)
			{
				var dim = dimensions[i];

				Dictionary<string, string> hierProps;
				if (!TryGetOlapRow(conn, Schemas.Hierarchies, dim.UniqueName, 5, out hierProps))
				{
					LogMissingObject(dim.UniqueName, "Hierarchy");

					if (OnInvalidDimension != null)
					{
						OnInvalidDimension(dim);
					}
					else
					{
						dimensions.RemoveAt(i);
					}
				}
				else
				{
					// The server type is queried again for each dimension that resolves.
					var serverType = GetServerType(conn);
					SetDimensionProps(conn, dim, hierProps, serverType);
					RebuildDimensionAndMembers(conn, dim);
				}
			}
		}

		public void RebuildSet(Connection conn, SetFunction setfunc)
		{
			// The set itself is rebuilt before its nested sets.
			RebuildSingleSet(conn, setfunc);
			RebuildSets(conn, setfunc.SetFunctions);
		}

		protected void RebuildSingleSet(Connection conn, SetFunction setfunc)
		{
			// Dispatches on the runtime type; a set function matching none of these branches is
			// left unchanged.
			if (setfunc is Ranking ranking)
			{
				RebuildDimensions(conn, ranking.Slice);
			}
			else if (setfunc is Filter filter)
			{
				RebuildDimensions(conn, filter.LeftDimensions);
				RebuildDimensions(conn, filter.RightDimensions);
			}
			else if (setfunc is Sorting sorting)
			{
				RebuildDimensions(conn, sorting.Slice);
			}
			else if (setfunc is Search search)
			{
				// Each search level is probed with GetLevelProps; any exception clears that bound
				// rather than failing the rebuild.
				if (!string.IsNullOrEmpty(search.MinimumLevel))
				{
					try
					{
						GetLevelProps(conn, search.MinimumLevel);
					}
					catch
					{
						search.MinimumLevel = null;
					}
				}
				if (!string.IsNullOrEmpty(search.MaximumLevel))
				{
					try
					{
						GetLevelProps(conn, search.MaximumLevel);
					}
					catch
					{
						search.MaximumLevel = null;
					}
				}
			}
			else if (setfunc is SubsetGrouping subSetGroup)
			{
				// A Custom grouping goes through RebuildDimension, which throws MetadataException
				// when its hierarchy is missing and no handler is set; types other than the three
				// listed rebuild nothing here.
				switch (subSetGroup.Type)
				{
					case SubsetGrouping.SubsetGroupingTypes.Ranking:
						RebuildSingleSet(conn, subSetGroup.Ranking);
						break;
					case SubsetGrouping.SubsetGroupingTypes.Filter:
						RebuildSingleSet(conn, subSetGroup.Filter);
						break;
					case SubsetGrouping.SubsetGroupingTypes.Custom:
						RebuildDimension(conn, subSetGroup.CustomSelections);
						break;
				}
				// An AlwaysShowMember that can no longer be rebuilt is dropped instead of failing
				// the grouping.
				if (subSetGroup.AlwaysShowMember != null &&
					!TryRebuildSelectionItem(conn, subSetGroup.AlwaysShowMember))
				{
					subSetGroup.AlwaysShowMember = null;
				}
			}
			else if (setfunc is NonEmpty nonEmpty)
			{
				RebuildDimensions(conn, nonEmpty.Slice);
			}
			else if (setfunc is Exists ex)
			{
				RebuildDimensions(conn, ex.Slice);

				// check measure group if populated
				if (ex.MeasureGroup != null)
				{
					// The measure group is kept only when a measure group with exactly that name
					// (ordinal comparison) exists on the connection.
					if (!GetMeasureGroups(conn).Exists(mg => mg[Properties.MeasureGroup.Name] == ex.MeasureGroup))
					{
						ex.MeasureGroup = null;
					}
				}
			}
		}
		#endregion

		#region TryRebuildObject return true if sucessful, or false if missing

		private void UpdateDimensionsIfMissing(Connection conn, DimensionCollection dims)
		{
			foreach (var dim in dims)
			{
				UpdateDimensionIfMissing(conn, dim);
			}
		}

		private void UpdateDimensionIfMissing(Connection conn, Dimension dim)
		{
			// Example: renaming "[A]" to "[B]" turns selection "[A].[X]" into "[B].[X]" by keeping
			// the text after the old name's length; the prefix match ignores case. Member
			// properties whose LevelUniqueName equals the old name are renamed too. dim.UniqueName
			// is assigned last because the steps above need the old name.
			var uniqueName = GetUpdatedHierarchyIfMissing(conn, dim.UniqueName, dim.ProviderId);
			if (uniqueName != null)
			{
				var items = from memberSet in dim.MemberSets
							from selection in memberSet.MemberSelections
							where selection.Item.UniqueName.StartsWith(dim.UniqueName, StringComparison.InvariantCultureIgnoreCase)
							select selection.Item;
				foreach (var item in items)
				{
					item.UniqueName = uniqueName + item.UniqueName.Substring(dim.UniqueName.Length);
				}
				if (dim.MemberProperties.Any())
				{
					foreach (var mp in dim.MemberProperties)
					{
						if (mp.LevelUniqueName.Equals(dim.UniqueName, StringComparison.InvariantCultureIgnoreCase))
						{
							mp.LevelUniqueName = uniqueName;
						}
					}
				}
				dim.UniqueName = uniqueName;
			}
		}

		protected string GetUpdatedHierarchyIfMissing(Connection conn, string uniqueName, string providerId)
		{
			// Only a dimension with a ProviderId and no hierarchy row is considered for renaming;
			// null tells the caller to keep the current name.
			if (!providerId.IsNullOrEmpty() && !TryGetOlapRow(conn, Schemas.Hierarchies, uniqueName, 5, out _))
			{
				return GetUpdatedHierarchy(conn, providerId);
			}
			return null;
		}

		protected virtual string GetUpdatedHierarchy(Connection conn, string providerId)
		{
			// Returns null, so no renaming happens unless a derived class overrides this.
			return null;
		}

		public Dimension InitDimension(Connection Conn, string UniqueName)
		{
			var dim = new Dimension { UniqueName = UniqueName };
			if (TryRebuildDimension(dim, Conn))
			{
				return dim;
			}
			throw new MetadataException("Hierarchy " + UniqueName + " not found.");
		}

		public Member InitMember(Connection Conn, string UniqueName)
		{
			var mem = new Member { UniqueName = UniqueName };
			if (TryRebuildMember(mem, Conn))
			{
				return mem;
			}
			else
			{
				throw new MetadataException("Member " + UniqueName + " not found.");
			}
		}

		public bool TryInitMember(Connection conn, string uniquename, out Member result)
		{
			var m = new Member { UniqueName = uniquename };
			if (TryRebuildMember(m, conn))
			{
				result = m;
			}
			else
			{
				result = null;
			}
			// Reports failure as false with a null result instead of throwing like InitMember.
			return result != null;
		}

		public Level InitLevel(Connection Conn, string hierarchyUniqueName, int levelNumber)
		{
			// Resolves the level's unique name from the hierarchy and level number, then delegates
			// to the name-based overload.
			var name = GetLevelProp(Conn, hierarchyUniqueName, levelNumber, Properties.Level.UniqueName);
			return InitLevel(Conn, name);
		}

		public Level InitLevel(Connection Conn, string UniqueName)
		{
			var lvl = new Level { UniqueName = UniqueName };
			if (TryRebuildLevel(lvl, Conn))
			{
				return lvl;
			}
			throw new MetadataException("Level " + UniqueName + " not found.");
		}

		public Kpi InitKpi(Connection Conn, string UniqueName)
		{
			var kpi = new Kpi { UniqueName = UniqueName };
			if (TryRebuildKpi(kpi, Conn))
			{
				return kpi;
			}
			throw new MetadataException("KPI " + UniqueName + " not found.");
		}

		public Kpi InitKpiFromMeasureUniqueName(Connection Conn, string UniqueName)
		{
			var kpis = GetKpis(Conn);
			string firstKpiName = null;
			KpiParts usedKpiPart = KpiParts.Value;
			// Scans KPIs in order and, per KPI, tries the Value, Goal, Status and Trend parts; the
			// first match on either name or caption wins and records its part.
			foreach (var kpi in kpis)
			{
				var kpiName = kpi[Properties.Kpi.Name];
				var kpiCaption = kpi[Properties.Kpi.Caption];
				foreach (KpiParts kpiPart in new[] { KpiParts.Value, KpiParts.Goal, KpiParts.Status, KpiParts.Trend })
				{
					// Compare both KPI_NAME and KPI_CAPTION.
					if ((UniqueName == FixKpiUniqueName(Conn, kpiName, kpiPart)) || (UniqueName == FixKpiUniqueName(Conn, kpiCaption, kpiPart)))
					{
						firstKpiName = kpiName;
						usedKpiPart = kpiPart;
						break;
					}
				}
				if (firstKpiName != null)
				{
					break;
				}
			}
			if (firstKpiName == null)
			{
				throw new MetadataException("KPI " + UniqueName + " not found.");
			}

			// The KPI is initialised by its name even when the match came from the caption.
			var firstKpi = InitKpi(Conn, firstKpiName);
			firstKpi.Part = usedKpiPart;
			return firstKpi;
		}

		public SelectionItem InitMeasureOrKpi(Connection Conn, string UniqueName)
		{
			var measures = GetMeasures(Conn);
			// Measures are checked before KPIs, so a name that matches both yields a member;
			// measures match on unique name and KPIs on Name, both exactly.
			if (measures.FirstOrDefault(m => m[Properties.Measure.UniqueName] == UniqueName) != null)
			{
				return InitMember(Conn, UniqueName);
			}
			var kpis = GetKpis(Conn);
			if (kpis.FirstOrDefault(k => k[Properties.Kpi.Name] == UniqueName) != null)
			{
				return InitKpi(Conn, UniqueName);
			}
			throw new MetadataException("Measure or KPI " + UniqueName + " not found.");
		}
		#endregion

		#region Rebuild subsidiary dimension structures

		protected void RebuildReportProps(Report Rep)
		{
			// Only the first Measures dimension found on any axis is used, and the method returns
			// after it; without one, the report properties are left unchanged.
			foreach (var axis in Rep.Axes)
			{
				foreach (var dim in axis.Dimensions)
				{
					if (dim.DimensionType == DimensionTypes.Measures)
					{
						try
						{
							Rep.MeasuresHierarchyUniqueName = dim.UniqueName;
							Rep.MeasuresDimensionUniqueName = GetHierProp(
								Rep.Connection,
								Rep.MeasuresHierarchyUniqueName,
								Properties.Dimension.UniqueName);
						}
						catch (MetadataException)
						{
							// missing metadata for measures hierarchy
							var missMeasure = GetMeasures(Rep.Connection).FirstOrDefault();
							if (missMeasure != null)
							{
								Rep.MeasuresHierarchyUniqueName = missMeasure[Properties.Hierarchy.UniqueName];
								Rep.MeasuresDimensionUniqueName = GetHierProp(
									Rep.Connection,
									Rep.MeasuresHierarchyUniqueName,
									Properties.Dimension.UniqueName);
							}
						}

						return;
					}
				}
			}
		}

		protected void RebuildDimensionAndMembers(Connection Conn, Dimension dim)
		{
			// Steps run in order: member sets, drilled members, drill-and-replace members, member
			// properties, set functions, then hidden levels.
			foreach (var mem in dim.MemberSets)
			{
				RebuildMemberSet(Conn, mem);
			}

			RebuildDrilledMembers(Conn, dim.DrilledMembers, CheckDrilledMem);
			RebuildDrilledMembers(Conn, dim.DrilledMembersAsym, CheckDrilledMemAsym);

			RebuildMemberSet(Conn, dim.DrillAndReplaceMembers);

			RebuildMemberProperties(Conn, dim);

			RebuildSets(Conn, dim.SetFunctions);

			// A hidden level is removed only when GetLevelProps throws MetadataException; other
			// exceptions propagate to the caller.
			for (int j = dim.HiddenLevels.Count - 1; j >= 0; j--)
			{
				try
				{
					GetLevelProps(Conn, dim.HiddenLevels[j]);
				}
				catch (MetadataException)
				{
					dim.HiddenLevels.RemoveAt(j);
				}
			}

		}

		protected bool CheckDrilledMem(Connection Conn, DrilledMember dm)
		{
			// Any exception is logged and counted as invalid, so the drilled member is dropped
			// rather than aborting the rebuild.
			try
			{
				var res = CheckMemberIsValid(dm.UniqueName, Conn);
				return res;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error checking drilled member {UniqueName}", dm.UniqueName);
				return false;
			}
		}

		protected bool CheckDrilledMemAsym(Connection Conn, DrilledMemberAsymmetric dm)
		{
			// An asymmetric drill is valid only if the member itself and every outer member are
			// valid; exceptions from the outer member checks are not caught here.
			if (!CheckDrilledMem(Conn, dm))
			{
				return false;
			}
			foreach (var dmp in dm.OuterMembers)
			{
				if (!CheckMemberIsValid(dmp, Conn))
				{
					return false;
				}
			}
			return true;
		}

		protected void RebuildDrilledMembers<T>(Connection Conn, IList<T> DrilledMems, Func<Connection, T, bool> checkValid)
			where T : DrilledMember
		{
			// Backward iteration keeps indexes valid while invalid entries are removed.
			for (int j = DrilledMems.Count - 1; j >= 0; j--)
			{
				var dm = DrilledMems[j];

				if (!checkValid.Invoke(Conn, dm))
				{
					DrilledMems.RemoveAt(j);
					continue;
				}

				// A negative Level means it is unset; it is filled from the member's level number
				// property.
				if (dm.Level < 0)
				{
					dm.Level = Convert.ToInt32(
						GetMemberProp(Conn, dm.UniqueName, Properties.Level.Number));
				}
			}
		}

		protected void RebuildMemberProperties(Connection Conn, Dimension dim)
		{
			if (dim.MemberProperties.Count > 0)
			{
				// Runs only when at least one property has a known type; properties of Unknown
				// type are never checked or removed.
				if (dim.MemberProperties.Any(mp => mp.MemberPropertyType != MemberPropertyTypes.Unknown))
				{
					// only checking properties because they have to be requested again

					var midProps = GetMemberPropertiesByHierarchy(Conn, dim.UniqueName, true, false);
					for (int j = dim.MemberProperties.Count - 1; j >= 0; j--)
					{
						var prop = dim.MemberProperties[j];
						try
						{
							if (prop.MemberPropertyType != MemberPropertyTypes.Unknown)
							{
								// A hierarchy-level property is matched by name alone; a level
								// property must match both the resolved level unique name and the
								// name. First throws when nothing matches, and that, like any
								// lookup failure, removes the property.
								if (prop.LevelUniqueName == dim.UniqueName)
								{
									midProps.First(p => p[Properties.MemberProperty.Name] == prop.Name);
								}
								else
								{
									var lvl = GetLevelProp(Conn, prop.LevelUniqueName, Properties.Level.UniqueName);
									midProps.First(p =>
																p[Properties.Level.UniqueName] == lvl &&
																p[Properties.MemberProperty.Name] == prop.Name);
								}
							}
						}
						catch
						{
							dim.MemberProperties.RemoveAt(j);
						}
					}
				}
			}
		}

		public void RebuildMemberSet(Connection Conn, MemberSet set)
		{
			RebuildMemberSelections(Conn, set.MemberSelections);
			RebuildSets(Conn, set.SetFunctions);
		}

		public void RebuildMemberSelections(Connection Conn, MemberSelectionCollection memberSelections)
		{
			// Walks backwards and removes each selection whose item cannot be rebuilt.
			for (int j = memberSelections.Count - 1; j >= 0; j--)
			{
				var msel = memberSelections[j];
				if (!TryRebuildSelectionItem(Conn, msel.Item))
				{
					memberSelections.RemoveAt(j);
				}
			}
		}
		#endregion
	}
}
