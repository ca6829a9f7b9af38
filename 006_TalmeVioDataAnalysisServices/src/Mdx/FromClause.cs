/*
 * Builds the FROM part of an MDX statement, either as a bare cube reference or as a chain of
 * nested subselects. WriteSet first turns the report's subcube chain into linked subselects. It
 * then optionally appends a subselect limited to the axis selections, and then one carrying the
 * where-clause tuple, each attached at the innermost end. Axis sets are rewritten before use:
 * wrappers such as filtering, ordering, ranking and subsetting become blank wrappers, calculated
 * members are excluded, and dimension sets are kept, reduced to the default member or wrapped in a
 * remove-ancestors function. When no subselect results, only the cube name is written.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using TalmeVio.Data.ReportDefinition;
using TalmeVio.Collections;
using TalmeVio;

using Dimension = TalmeVio.Data.ReportDefinition.Dimension;
using Member = TalmeVio.Data.ReportDefinition.Member;


namespace TalmeVio.Data.AnalysisServices.Mdx
{
	#region FromClause - Top Select generator

	/// <summary>
	/// Generates the FROM clause for an MDX statement
	/// </summary>
	class FromClause : FromWhereClauseBase 
	{

		internal FromClause(Query query)
			: base(query) { }


		/// <summary>
		/// Returns the basic From Clause, for example : " From [MyCube] "
		/// </summary>
		/// <returns>A string for the MDX query</returns>
		public string GetCubeFromClause()
		{	
			return GetCubeFromClause(m_Query);
		}

		/// <summary>
		/// Returns the basic From Clause, for example : " From [MyCube] "
		/// </summary>
		/// <returns>A string for the MDX query</returns>
		public static string GetCubeFromClause(Query query)
		{
			// The leading and trailing spaces let callers concatenate this text without adding
			// separators.
			return " From [" + query.CubeName + "] ";
		}

		protected override void WriteSet(StringBuilder sbMdx)
		{
			// The order of steps fixes the nesting: subcube subselects are outermost, then the
			// axes subselect, then the where subselect innermost.
			SubSelect ss = GenerateSubSelect();

			if (m_Query.Report.WriteSubSelectForSelectAxes)
				ss = CreateSelectAxesSubselect(ss);

			if (m_Query.Report.WhereClauseStyle == WhereClauseStyles.SubSelect)
			{
				// A where subselect is built only if at least one dimension has something to
				// write, so an empty restriction is never nested.
				if (DimensionsToWriteInFromClause.Any(d => MdxSet.RequiresWriting(d, false)))
				{
					ss = CreateWhereSubselect(ss);
				}
			}

			// ss stays null only when there are no subcube sets, no axis selections and no where
			// subselect.
			if (ss == null)
				sbMdx.Append(GetCubeFromClause());
			else
				ss.WriteMdx(sbMdx);
		}

		private SubSelect CreateSelectAxesSubselect(SubSelect ss)
		{
			SubSelect axesSubSelect = new SubSelect(m_Query);

			foreach (Axes axis in Axis.QueryAxes)
			{
				Axis axRep = m_Query.Report.Axes[axis];

				if(MdxGenerator.AxisHasSelections(axRep))
				{
					if (axRep.UsingDimensionSelections)
					{
						// An axis that uses dimension selections but has no dimensions contributes
						// nothing.
						if (axRep.Dimensions.Count > 0)
						{
							MdxSet setDef = MdxGenerator.GetSelectClause(m_Query, axRep, false);

							// Put this in a Blank function - to contain any subsetting etc.
							MdxSet blankFunction = new BlankFunction(m_Query)
							{
								InnerSet = setDef
							};
							// The wrapper must be added first, because RemoveUnwantedFunctions and
							// ReplaceWithRemoveAncestors only replace the children of a function
							// and never the set they are given, so a removable function at the top
							// of setDef would otherwise survive.
							RemoveUnwantedFunctions(blankFunction);
							ReplaceWithRemoveAncestors(blankFunction);

							axesSubSelect.SelectClauses.Add(blankFunction);
						}
					}
					else
					{
						// Axes that do not use dimension selections are added unchanged, without
						// the function stripping applied above.
						MdxSet setDef = MdxGenerator.GetSelectClause(m_Query, axRep, false);
                        axesSubSelect.SelectClauses.Add(setDef);
					}
				}
			}
			if (axesSubSelect.SelectClauses.Count > 0)
				ss = AddInnermostSubSelect(ss, axesSubSelect);
			return ss;
		}

		/// <summary>
		/// Removes and adds in appropriate Functions
		/// </summary>
		/// <param name="set">The set to be tested and/or changed.</param>
		private void RemoveUnwantedFunctions(MdxSet set)
		{
			MdxSetFunction unary;
			MdxTwoSetFunction twoSetFunction;
			MemberSet memberSet;

			if ((unary = set as MdxSetFunction) != null)
			{
				// Only the direct child is swapped, and recursion then continues into the new
				// blank wrapper. The cast assumes that every type matched by RemoveFunction
				// derives from MdxSetFunction.
				if (RemoveFunction(unary.InnerSet))
				{
					BlankFunction blank = new BlankFunction(m_Query)
					{
						InnerSet = ((MdxSetFunction)unary.InnerSet).InnerSet
					};
					unary.InnerSet = blank;
				}
				RemoveUnwantedFunctions(unary.InnerSet);
			}
			else if ((twoSetFunction = set as MdxTwoSetFunction) != null)
			{
				if (RemoveFunction(twoSetFunction.Set1))
				{
					BlankFunction blank = new BlankFunction(m_Query)
					{
						InnerSet = ((MdxSetFunction)twoSetFunction.Set1).InnerSet
					};
					twoSetFunction.Set1 = blank;
				}
				if (RemoveFunction(twoSetFunction.Set2))
				{
					BlankFunction blank = new BlankFunction(m_Query)
					{
						InnerSet = ((MdxSetFunction)twoSetFunction.Set2).InnerSet
					};
					twoSetFunction.Set2 = blank;
				}
				RemoveUnwantedFunctions(twoSetFunction.Set1);
				RemoveUnwantedFunctions(twoSetFunction.Set2);
			}
			// This check stands apart from the branches above, so a MemberSet reached at any depth
			// gets calculated members excluded.
			if ((memberSet = set as MemberSet) != null)
			{
				memberSet.ExcludeCalculatedMembers = true;
			}
		}

		private bool RemoveFunction(MdxSet set)
		{
			// Exact type equality is used, so subclasses of these types are not matched.
			if (set.GetType() == typeof(NonEmptyStatement)
				|| set.GetType() == typeof(AddCalculatedMembersFunction)
				|| set.GetType() == typeof(DrillDownMemberFunction)
				|| set.GetType() == typeof(RankFunction)
				|| set.GetType() == typeof(FilterFunction)
				|| set.GetType() == typeof(OrderFunction)
				|| set.GetType() == typeof(SubsetFunction)
				|| set.GetType() == typeof(SearchFunction)
				|| set.GetType() == typeof(DistinctFunction)
				|| set.GetType() == typeof(SubsetGrouping)
				|| set.GetType() == typeof(NonEmptyFunction)
				|| set.GetType() == typeof(ExistsFunction)
				|| set.GetType() == typeof(AggregateSetMember)
				|| set.GetType() == typeof(VisualTotalsFunction))
				return true;

			return false;
		}

		/// <summary>
		/// Replaces any Dimension Sets with Remove Ancestors Functions so that if the
		/// member/level is part of any tuples in the filter then the ancestors are not 
		/// removed from the subselect.
		/// </summary>
		/// <param name="currentSet">The set definition on which to remove the functions.</param>
		private void ReplaceWithRemoveAncestors(MdxSet currentSet)
		{
			MdxSetFunction unary = currentSet as MdxSetFunction;

			// Only a DimensionSet child is replaced, and recursion stops at any set that is
			// neither a one-set nor a two-set function.
			if (unary != null)
			{
				if (unary.InnerSet as DimensionSet != null)
					unary.InnerSet = RemoveAncestorsFromDimension((DimensionSet)unary.InnerSet);
				else
					ReplaceWithRemoveAncestors(unary.InnerSet);

				return;
			}

			MdxTwoSetFunction twoSetFunction = currentSet as MdxTwoSetFunction;

			if (twoSetFunction != null)
			{
				if (twoSetFunction.Set1 as DimensionSet != null)
					twoSetFunction.Set1 = RemoveAncestorsFromDimension((DimensionSet)twoSetFunction.Set1);
				else
					ReplaceWithRemoveAncestors(twoSetFunction.Set1);
				
                if (twoSetFunction.Set2 as DimensionSet != null)
                    twoSetFunction.Set2 = RemoveAncestorsFromDimension((DimensionSet)twoSetFunction.Set2);
                else
                    ReplaceWithRemoveAncestors(twoSetFunction.Set2);

				return;
			}
		}

		private MdxSet RemoveAncestorsFromDimension (DimensionSet dimensionClause)
		{
			Dimension dim = m_Query.Report.FindDimension(dimensionClause.UniqueName);

			bool useDefaultDimClause = false;
			bool onlyUseDimensionClause = false;

			// The outcome is chosen like this: measures keep the dimension set as it is, and a
			// dimension with nothing to write becomes its default member. A single member set
			// whose selections all keep the default also becomes the default member. Anything else
			// is wrapped in RemoveAncestors, unless it is a single changing selection, which is
			// kept as it is.
			if (dim.DimensionType == DimensionTypes.Measures)
			{
				onlyUseDimensionClause = true;
			}
			else if (!MdxSet.RequiresWriting(dim))
			{
				useDefaultDimClause = true;
			}
			else if (dim.MemberSets.Count == 1)
			{
				MemberSelectionCollection memberSelections = dim.MemberSelections;
				if (!memberSelections.Any(sel => ChangesMemberRestrictions(dim, sel)))
				{
					useDefaultDimClause = true;
				}
				else if (memberSelections.Count == 1)
				{
					onlyUseDimensionClause = true;
				}
			}

			if (useDefaultDimClause)
			{
				MemberListSet defaultMemberSet = new MemberListSet(m_Query);
				defaultMemberSet.Members = new List<string>();
				defaultMemberSet.Members.Add(GetDefaultMemberMdx(dim));

				return defaultMemberSet;
			}
			if (onlyUseDimensionClause)
			{
				return dimensionClause;
			}

			// For example, one member set with two selections, one of them a non-default member,
			// sets neither flag and ends up here, as does any dimension with several member sets.
			return new RemoveAncestorsFunction(m_Query)
						{
							InnerSet = dimensionClause
						};
		}

		private bool ChangesMemberRestrictions(Dimension dim, MemberSelection obj)
		{
			const int LevelTypeAll = 1;
			const int MemberTypeRegular = 1;
			const int MemberTypeAll = 2;

			// A level selection counts as a change unless the hierarchy's default member is an All
			// member.
			if (obj.Item is Level || obj.SelectionType == MemberSelectionType.Level)
			{
				string defMemUn = m_Query.DataEngine.GetHierProp(m_Query.Report.Connection, dim.UniqueName, "DEFAULT_MEMBER");
				string memType = m_Query.DataEngine.GetMemberProp(m_Query.Report.Connection, defMemUn, "MEMBER_TYPE");

				int memberType;
				if (!memType.IsNullOrEmpty()) //Member types can be retrieved from TD
				{
					// int.Parse throws if the property text is not an integer.
					memberType = int.Parse(memType, CultureInfo.InvariantCulture);
				}
				else //Member type needs to be retrieved from ADO
				{
					string levelUnique = m_Query.DataEngine.GetMemberProp(m_Query.Report.Connection, defMemUn, "LEVEL_UNIQUE_NAME");
					int levelType = int.Parse(m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, levelUnique, "LEVEL_TYPE"), CultureInfo.InvariantCulture);
					// When MEMBER_TYPE is empty, the member type is inferred from the level type
					// of the default member's level: an All level gives an All member, and every
					// other level gives a regular member.
					memberType = (levelType == LevelTypeAll) ? MemberTypeAll : MemberTypeRegular;
				}

				if (memberType == MemberTypeAll)
				{
					return false;
				}
				return true;
			}

			switch (obj.SelectionType)
			{
				case MemberSelectionType.Member:
				case MemberSelectionType.DefaultMember:
				case MemberSelectionType.Future:
				case MemberSelectionType.Past:
				case MemberSelectionType.NoMember:
				case MemberSelectionType.RelativeMember:
				case MemberSelectionType.Parameter:
					{
						// && binds tighter than ||, so this is true for a Member equal to the
						// hierarchy's default member, or for any DefaultMember.
						if (obj.Item is Member 
							&& obj.Item.UniqueName == m_Query.DataEngine.GetHierProp(m_Query.Report.Connection, dim.UniqueName, "DEFAULT_MEMBER")
							|| obj.Item is DefaultMember)
						{
							return false;
						}
					}
					break;
			}
			// Selection types outside the list above always count as changing the restrictions.
			return true;
		}

		private bool RemoveSetForSubSelect(TalmeVio.Data.ReportDefinition.MemberSet set)
		{
			return set.MemberSelections.Count == 0;
		}


		private SubSelect CreateWhereSubselect(SubSelect ss)
		{
			StringBuilder sbWhere = new StringBuilder();

            // The where subselect is added only when AddTupleClause reports that it wrote a tuple,
            // and the written text is wrapped as a literal string set.
            if (AddTupleClause(sbWhere, DimensionsToWriteInFromClause, null, null, false, false, false))
			{
				SubSelect whereSubSelect = new SubSelect(m_Query);
				whereSubSelect.SelectClauses.Add(new StringFunction(m_Query) { SetDefinition = sbWhere.ToString() });

				ss = AddInnermostSubSelect(ss, whereSubSelect);
			}

			return ss;
		}

		private static SubSelect AddInnermostSubSelect(SubSelect ss, SubSelect whereSubSelect)
		{
			// When there is no chain yet, the new subselect becomes the root. Otherwise it is
			// appended after the deepest link, so a chain A→B with W added becomes A→B→W.
			if (ss == null)
				ss = whereSubSelect;
			else
			{
				SubSelect nested = ss;
				while (nested.NestedSubSelect != null)
					nested = nested.NestedSubSelect;

				nested.NestedSubSelect = whereSubSelect;
			}

			return ss;
		}

		private SubSelect GenerateSubSelect()
		{
			SubSelect baseSubSelect = null;

			// Generate a set for each subcube and any other outer subcubes
			SubCube subCube = m_Query.Report.SubCube;
			SubSelect deepestSubSelect = null;

			// The subcube chain is walked from outermost to innermost. A subcube with no set is
			// skipped, but its nested subcubes are still processed, so subcubes S1 (set), S2
			// (none) and S3 (set) give SubSelect(S1)→SubSelect(S3).
			while (subCube != null)
			{
				MdxSetFunction set = MdxGenerator.GetSelectClause(m_Query, subCube.Selections, false);

                if (set != null)
				{
					SubSelect innerSubSelect = new SubSelect(m_Query);
					innerSubSelect.SelectClauses.Add(set);
					innerSubSelect.UseReportWhereClause = subCube.UseReportWhereClause;

					if (deepestSubSelect != null)
					{
						deepestSubSelect.NestedSubSelect = innerSubSelect;
					}
					deepestSubSelect = innerSubSelect;

					if (baseSubSelect == null)
					{
						baseSubSelect = deepestSubSelect;
					}
				}
				subCube = subCube.NestedSubCube;
			}
			return baseSubSelect;
		}
	}

	#endregion

}
