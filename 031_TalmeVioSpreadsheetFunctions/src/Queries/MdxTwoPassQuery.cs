/*
 * Base for MDX queries that batch many member tuples, one member per hierarchy, and report
 * failures per cell. Requests add a tuple and its cell reference to index-aligned lists, and the
 * async form also adds a completion source. When execution fails, OnExecutionException runs the
 * base handling, then ValidateQuery checks the hierarchies and then each member. The
 * InvalidQueryException naming the first bad hierarchy or member, with its cell address, is passed
 * to SetException.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public abstract class MdxTwoPassQuery : TwoPassStringQuery
	{
		private readonly String[] m_Hierarchies;
		/// <summary>
		/// Filled only by AddRequestAsync, at the same time as the tuple and cell reference;
		/// AddRequest adds no entry here.
		/// </summary>
		protected readonly List<TaskCompletionSource<LookupResultPayload>> m_CompletionSources = new List<TaskCompletionSource<LookupResultPayload>>();

		internal MdxTwoPassQuery
			(
				Int32 ConnectionID,
				String[] Hierarchies
			)
			: base(ConnectionID)
		{
			m_Hierarchies = Hierarchies;
		}

		internal MdxTwoPassQuery
			(
				Connection Connection,
				String[] Hierarchies
			)
			: base(Connection)
		{
			m_Hierarchies = Hierarchies;
		}

		#region Queries

		public String[] Hierarchies
		{
			get
			{
				return m_Hierarchies;
			}
		}

		public IReadOnlyList<TaskCompletionSource<LookupResultPayload>> CompletionSources
		{
			get
			{
				return m_CompletionSources;
			}
		}

		#endregion

		#region Methods

		internal virtual void AddRequest(String[] Members, String cellRef)
		{
			lock (m_Tuples)
			{
				m_Tuples.Add(Members);
				m_CellRefs.Add(cellRef);
			}
		}

		internal virtual TaskCompletionSource<LookupResultPayload> AddRequestAsync(String[] Members, String cellRef)
		{
			// RunContinuationsAsynchronously stops code awaiting this task from running inline on
			// the thread that completes the source.
			TaskCompletionSource<LookupResultPayload> source = new TaskCompletionSource<LookupResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously); // we need these to run asynchronously
			lock(m_Tuples)
			{
				m_Tuples.Add(Members);
				m_CellRefs.Add(cellRef);
				m_CompletionSources.Add(source);
			}
			return source;
		}

		/// <summary>
		/// Attempts to retrieve the cellref for the given tuple - as in multiple tuples can reference the given cellref obviously this wont return them all.
		/// </summary>
		/// <param name="Members">The tuple for whom we seek the cellref</param>
		/// <param name="CellRef">The resultant cellref</param>
		/// <returns>True if found, false if not </returns>
		public Boolean TryGetCellRef(String[] Members, out String CellRef)
		{
			// Linear scan that returns the cell reference of the first tuple equal to Members;
			// later duplicates are not reported.
			for (int i = 0; i < Tuples.Count; i++)
			{
				if (IList.Equals(Tuples[i], Members))
				{
					CellRef = m_CellRefs[i];
					return true;
				}
			}
			CellRef = null;
			return false;
		}

		public override void OnExecutionException
			(
				DataEngine de,
				Connection conn,
				IDictionary<String, List<WithMember>> WithMembersByHier,
				IDictionary<String, CalcMemberFunctionBase> CalcMeasures,
				String Mdx,
				Exception ex,
				IHierarchyNameFixer hierNameFixer
			)
		{
			// Base handling runs first; the validation below then narrows the failure down to a
			// specific hierarchy or member.
			base.OnExecutionException(de, conn, WithMembersByHier, CalcMeasures, Mdx, ex, hierNameFixer);
			try
			{
				ValidateQuery(de, conn, WithMembersByHier, CalcMeasures, Mdx, ex, hierNameFixer);
			}
			catch (InvalidQueryException ivEx)
			{
				SetException(Mdx, ivEx);
			}
		}

		public override bool QueryGuaranteesSameMemberInHierarchy(int HierarchyIndex)
		{
			return false;
		}

		public override int TupleSize => Hierarchies.Length;


		protected virtual Boolean ValidateQuery
			(
				DataEngine de,
				Connection conn,
				IDictionary<String, List<WithMember>> WithMembersByHier,
				IDictionary<String, CalcMemberFunctionBase> CalcMeasures,
				String Mdx,
				Exception ex,
				IHierarchyNameFixer hierNameFixer
			)
		{
			if (!ValidateQueryHierarchies(de, conn, hierNameFixer, out String msg, out String uname, out String cellAddr))
			{
				throw new InvalidQueryException(msg, uname, cellAddr, Mdx, ex);
			}

			if (!ValidateQueryMembers(de, conn, WithMembersByHier, CalcMeasures, hierNameFixer, out msg, out uname, out cellAddr))
			{
				throw new InvalidQueryException(msg, uname, cellAddr, Mdx, ex);
			}

			// Reached when every hierarchy and member checks out, so the caller still gets a
			// generic InvalidQueryException; each path of this method throws.
			throw new InvalidQueryException(Mdx, ex);		// We shouldn't get here but throw anyway so there's an error
		}

		private bool ValidateQueryHierarchies(DataEngine de, Connection conn, IHierarchyNameFixer hierNameFixer, out string Message, out string UniqueName, out string CellAddress)
		{
			bool result = FormulaQueryBase.ValidateQueryHierarchies(de, conn, Hierarchies, hierNameFixer, out Message, out UniqueName);
			// A hierarchy failure is not tied to one tuple, so the address of the first request's
			// cell is reported.
			CellAddress = result ? null : SpreadsheetCommon.GetCellAddressFromRef(CellRefs[0]);
			return result;
		}

		private Boolean ValidateQueryMembers
			(
				DataEngine de,
				Connection conn,
				IDictionary<String, List<WithMember>> WithMembersByHier,
				IDictionary<String, CalcMemberFunctionBase> CalcMeasures,
				IHierarchyNameFixer hierNameFixer,
				out string Message,
				out string UniqueName,
				out string CellAddress
			)
		{
			// Caches keyed by member unique name across all tuples and positions, so each distinct
			// member is looked up at most once per call; a member found valid in one position
			// counts as valid in any other.
			Dictionary<String, String> memValid = new Dictionary<String, String>();
			Dictionary<String, String> memInvalid = new Dictionary<String, String>();
			List<String> calcMeasuresUNs = ResolveCalcMeasureUniqueNames(de, conn, CalcMeasures);

			bool lExists;
			// Fixed hierarchy names are computed once and indexed by position j, matching the
			// member's position in its tuple.
			string[] lFixedHiernames = hierNameFixer.FixHierNames(conn, Hierarchies);
			for (int i = 0; i < Tuples.Count; i++)
			{
				String[] members = Tuples[i];
				for (int j = 0; j < members.Length; j++)
				{
					String mem = members[j];
					if (memValid.ContainsKey(mem))
					{
						lExists = true;
						continue;
					}
					if (memInvalid.ContainsKey(mem))
					{
						lExists = false;
					}
					else if (WithMemberExists(WithMembersByHier, Hierarchies[j], mem))
					{
						memValid.Add(mem, mem);
						lExists = true;
					}
					else if (CalcMeasuresExists(calcMeasuresUNs, mem))
					{
						memValid.Add(mem, mem);
						lExists = true;
					}
					else
					{
						try
						{
							var lFixedMemberName = de.FixMemberName(conn, mem, lFixedHiernames[j]);
							// Reading MEMBER_CAPTION serves as an existence probe; a
							// MetadataException means the member cannot be resolved.
							de.GetMemberProp(conn, lFixedMemberName, "MEMBER_CAPTION");
							memValid.Add(mem, mem);
							lExists = true;
						}
						catch (MetadataException)
						{
							memInvalid.Add(mem, mem);
							lExists = false;
						}
					}

					// The first missing member stops validation and is reported with the cell
					// address of the tuple containing it.
					if (!lExists)
					{
						Message = InvalidQueryException.GetInvalidMemberMessage(mem);
						UniqueName = mem;
						CellAddress = SpreadsheetCommon.GetCellAddressFromRef(CellRefs[i]);
						return false;
					}
				}
			}

			Message = null;
			UniqueName = null;
			CellAddress = null;

			return true;
		}

		private List<string> ResolveCalcMeasureUniqueNames(DataEngine de, Connection conn, IDictionary<String, CalcMemberFunctionBase> CalcMeasures)
		{
			// Returning null here makes CalcMeasuresExists return false without searching.
			if (CalcMeasures == null || CalcMeasures.Count == 0)
				return null;

			var calcMeasuresUN = new List<string>();
			foreach (CalcMemberFunctionBase calcMeasure in CalcMeasures.Values)
			{
				calcMeasuresUN.Add(calcMeasure.ResolveWithMemberUniqueName(de, conn));
			}

			return calcMeasuresUN;
		}

		private Boolean WithMemberExists(IDictionary<String, List<WithMember>> WithMembersByHier, String Hierarchy, String member)
		{
			// WITH members are grouped by the internally fixed hierarchy name, so the raw name is
			// normalized before lookup; the UniqueName match is exact.
			if (WithMembersByHier != null && WithMembersByHier.TryGetValue(DataAccessorBase.FixHierarchyNameInternal(Hierarchy), out List<WithMember> lWithMembers))
			{
				foreach (WithMember wm in lWithMembers)
				{
					if (wm.UniqueName == member)
					{
						return true;
					}
				}
			}
			return false;
		}

		private Boolean CalcMeasuresExists(List<string> CalcMeasuresUNs, string mem)
		{
			if (CalcMeasuresUNs == null || CalcMeasuresUNs.Count == 0)
				return false;

			return CalcMeasuresUNs.Contains(mem);
		}

		#endregion
	}
}
