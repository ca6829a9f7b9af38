using System.Linq;
using System.Text;

using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	internal class BetweenFunction : MdxSet
	{
		private bool _canUseNull;

		#region Constructors

		public BetweenFunction(Query query)
			: base(query)
		{
			// Read once per instance; decides whether a missing range end can be written as NULL.
			_canUseNull = m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "NULL_BETWEEN_OPERAND");
		}

		#endregion

		#region Properties

		public string Dimension { get; set; }

		public BetweenSelectionItem Between { get; set; }

		#endregion

        
		/// <summary>
		/// A missing end of the range is filled in: both missing gives NULL : NULL; one missing
		/// gives NULL or the first or last member of the other end's level.
		/// </summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			//TM1 doesn't support Null in Between so we will need to get the actual highest/lowest value

			string fromItem = GetItemUniqueName(Between.FromItem);
			string toItem = GetItemUniqueName(Between.ToItem);

			//If both items are null, we can use NULL for both
			if (fromItem == null && toItem == null)
			{
				fromItem = toItem = "NULL";
			}
			//If from item is null, return the head of the to item.
			else if (fromItem == null && toItem != null)
			{
				fromItem = GetBlankFromMdx(toItem);
			}
			//If to item is null, return the tail of the from item.
			else if (toItem == null && fromItem != null)
			{
				toItem = GetBlankToMdx(fromItem);
			}

			sbMdx.Append(" { " + fromItem + " : " + toItem + " } ");

		}

		private string GetItemUniqueName(SelectionItem item)
		{
			if (item == null) { return null; }

			CustomSelectionItem customItem = item as CustomSelectionItem;
			if (customItem != null)
			{
				// A custom item resolves to the first resolved member of its range, or null when
				// the range is empty, which is then treated as an open end.
				return m_Query.GetRangeMembers(Dimension, customItem).Item1.FirstOrDefault()?.resolvedText;
			}
			else
			{
				return item.UniqueName;
			}
		}

		internal string GetBlankFromMdx(string uniqueName)
		{
			return GetBlankOperandMdx(uniqueName, true);
		}

		internal string GetBlankToMdx(string uniqueName)
		{
			return GetBlankOperandMdx(uniqueName, false);
		}

		private string GetBlankOperandMdx(string uniqueName, bool isFromOperand)
		{
			if (_canUseNull)
			{
				return "NULL";
			}
			else
			{
				string levelName = m_Query.DataEngine.GetMemberProp(m_Query.Report.Connection, uniqueName, "LEVEL_UNIQUE_NAME");
				// For example a level [Time].[Year] with a missing from end gives
				// Head([Time].[Year].Members).Item(0).Item(0).
				return (isFromOperand ? "Head" : "Tail") + "(" + levelName + ".Members).Item(0).Item(0)";
			}
		}

	}
}
