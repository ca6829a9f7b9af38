/*
 * Groups a query's hierarchies by dimension and tracks, per hierarchy, whether its member may vary
 * across the tuples batched into one query. The constructor looks up each hierarchy's dimension
 * and marks hierarchies sharing one as ManyEither. MembersAreCompatible accepts a new tuple only
 * if, against the first tuple, it changes no ManyFixed hierarchy and at most one ManyEither
 * hierarchy per dimension. PostAddRequest settles which hierarchy varies, and
 * GetHierarchyPositions places members on rows or WHERE from the final statuses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TalmeVio.Data;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	/// <summary>
	/// Turns the tuples for a query into a set of queries with a single tuple per hierarchy per dimension.
	/// Only returns queries than can use WithMembers on WHERE safely if WithMembersOnWhere is true.
	/// This is required because of a limitation in SSAS.
	/// </summary>
	public class QueryByDimension : QuerySplitter
    {
		/// <summary>
		/// Solo: only hierarchy of its dimension. ManyEither: shares a dimension, not yet settled.
		/// ManyVariable: the one in its dimension that varies. ManyFixed: must keep the first
		/// tuple's member.
		/// </summary>
		protected enum HierarchyStatus { Solo, ManyEither, ManyVariable, ManyFixed };

		protected string[] Hierarchies;
		protected string[] Dimensions;
		protected HierarchyStatus[] HierarchyStatuses;
		protected bool HasRepeatedDimensions = false;
		protected bool HasManyEitherHierarchies = false;

		internal static QueryByDimension Create(String[] hiers, DataEngine de, Connection conn, IHierarchyNameFixer hierarchyNameFixer, bool? withMembersOnWhere=null)
		{
			// A null argument falls back to Settings.WithMembersOnWhere.
			if (withMembersOnWhere ?? Settings.WithMembersOnWhere)
				return new QueryByDimensionSingleWithMembers(hiers, de, conn, hierarchyNameFixer);
		    return new QueryByDimension(hiers, de, conn, hierarchyNameFixer);
		}
        internal QueryByDimension(String[] hiers, DataEngine de, Connection conn, IHierarchyNameFixer hierarchyNameFixer)
        {
            Hierarchies = hiers;
			Dimensions = new string[hiers.Length];
			HierarchyStatuses = new HierarchyStatus[hiers.Length];

			Dictionary<string, int> found = new Dictionary<string, int>();
			string[] HierarchyUniqueNames = hierarchyNameFixer.GetHierarchyUniqueNames(conn, Hierarchies);
			for (int m = 0; m < HierarchyUniqueNames.Length; m++)
			{
				String hier_name = HierarchyUniqueNames[m];
				string hier_dim_name = de.GetHierProp(conn, hier_name, "DIMENSION_UNIQUE_NAME");
				Dimensions[m] = hier_dim_name;

				// With three hierarchies in one dimension, found keeps the first index, and each
				// later duplicate marks that index and itself ManyEither, so all three end up
				// ManyEither.
				if (found.TryGetValue(hier_dim_name, out int old_ind))
				{
					HierarchyStatuses[old_ind] = HierarchyStatus.ManyEither;
					HierarchyStatuses[m] = HierarchyStatus.ManyEither;
					HasRepeatedDimensions = true;
					HasManyEitherHierarchies = true;
				}
				else
				{
					found.Add(hier_dim_name, m);
					HierarchyStatuses[m] = HierarchyStatus.Solo;
				}
			}
		}

		internal override bool MembersAreCompatible(string[] Members, List<string[]> Tuples, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			if (!HasRepeatedDimensions || Tuples.Count == 0)
				return true;

			Dictionary<string, bool> matched_dims = new Dictionary<string, bool>();
			string[] comparison = Tuples[0];

			for (int h = 0; h < comparison.Length; h++)
			{
				// Example: H0 and H1 share dimension D and are ManyEither; against a first tuple
				// (a,x), (b,x) passes but (b,y) fails because D would vary twice. Solo and
				// ManyVariable differences are always allowed.
				if (comparison[h] != Members[h])
				{
					switch (HierarchyStatuses[h])
					{
						case HierarchyStatus.ManyFixed:
						{
							return false;
						}
						case HierarchyStatus.ManyEither:
						{
							string dim_name = Dimensions[h];
							if (matched_dims.ContainsKey(dim_name))
								return false;
							matched_dims.Add(dim_name, true);
							break;
						}
					}
				}
			}
			return true;
		}

		internal override void PostAddRequest(string[] Members, List<string[]> Tuples)
		{
			// Needs at least two tuples, since statuses are settled by comparing Members with the
			// first tuple.
			if (!HasRepeatedDimensions || !HasManyEitherHierarchies || Tuples.Count<2)
				return;

			// Recomputed during the scan: set again whenever a hierarchy is still ManyEither when
			// reached.
			HasManyEitherHierarchies = false;
			string[] members1 = Tuples[0];
			for (int h = 0; h < HierarchyStatuses.Length; h++)
			{
				if (HierarchyStatuses[h] == HierarchyStatus.ManyEither)
				{
					HasManyEitherHierarchies = true;
					if (members1[h] != Members[h])
						UpdateHierarchyStatus(h);
				}
			}
		}

		private void UpdateHierarchyStatus(int VariableHierarchyIndex)
		{
			string dim_name = Dimensions[VariableHierarchyIndex];
			for (int h = 0; h < Dimensions.Length; h++)
			{
				if (Dimensions[h] == dim_name)
				{
					// The differing hierarchy becomes ManyVariable and every other hierarchy of
					// its dimension ManyFixed, so later tuples may vary only along that one.
					HierarchyStatuses[h] = h == VariableHierarchyIndex ? HierarchyStatus.ManyVariable : HierarchyStatus.ManyFixed;
				}
			}
		}

		internal bool QueryGuaranteesSameMemberInHierarchy(int HierarchyIndex)
		{
			return HierarchyStatuses[HierarchyIndex] == HierarchyStatus.ManyFixed;
		}

		public void GetHierarchyPositions(bool[] CommonMems, out bool[] CommonMemForRows, out bool[] CommonMemForWhere, out bool AnyHierOnWhere)
		{
			CommonMemForRows = new bool[CommonMems.Length];
			CommonMemForWhere = new bool[CommonMems.Length];
			AnyHierOnWhere = false;
			for (int i = 0; i < CommonMemForRows.Length; i++)
			{
				var status = HierarchyStatuses[i];
				var lForRows = status == HierarchyStatus.ManyFixed;
				// ManyFixed hierarchies go to rows even without a common member; any other
				// hierarchy goes to WHERE only when CommonMems[i] is set.
				var lForWhere = CommonMems[i] && status != HierarchyStatus.ManyFixed;
				AnyHierOnWhere = AnyHierOnWhere || lForWhere;
				CommonMemForRows[i] = lForRows;
				CommonMemForWhere[i] = lForWhere;
			}
		}
	}
}
