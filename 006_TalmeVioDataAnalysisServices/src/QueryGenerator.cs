/*
 * Static helpers for query building: wrapping free text as a block comment, getting an axis's set
 * dimensionality through a data accessor, and deciding from combination mode and set functions
 * whether an axis uses generate for cross joins.
 */
using System;
using System.Linq;

using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices
{
	public static class QueryGenerator
	{
		public static string GetSafeCommentString(string comment)
		{
			string text = comment;
			while (text.Contains("/*") || text.Contains("*/"))
				text = text.Replace("/*", "").Replace("*/", "");
			return Environment.NewLine + Environment.NewLine + "/*" + Environment.NewLine +
				text +
				Environment.NewLine + "*/" + Environment.NewLine + Environment.NewLine;
		}

		public static string[] GetAxisSetsDimensionality(DataAccessorBase accessor, Connection conn, Axis axis)
		{
			// Only the first member selection across all sets is evaluated; an axis with no
			// selections yields null.
			return axis.MemberSets.SelectMany(
				set => set.MemberSelections,
				(set, sel) => accessor.GetSetDimensionality(conn, sel.Item)).FirstOrDefault();
		}

		public static bool UseGenerateForCrossJoins(Axis axis)
		{
			// Modes other than LinkedThroughAxis and Standalone fall through to the set-function check, like
			// LinkedThroughAxis.
			switch (axis.SetCombinationMode)
			{
				case AxisSetCombinationModes.LinkedThroughAxis:
					break;
				case AxisSetCombinationModes.Standalone:
					return false;
			}
			foreach (var dim in axis.Dimensions)
			{
				if (dim.SetFunctions.Count > 0 || dim.MemberSets.Any(ms => ms.SetFunctions.Count > 0))
					return true;
			}
			return false;
		}
	}
}
