/*
 * When a single member is looked up on a Qlik dimension cell, the formula is wrapped so the sheet
 * shows that member's caption as an alias. The alias applies only when the dimension has member
 * restrictions other than levels. When every restriction selects one member, the lookup is widened
 * to those restricted members. Otherwise the base serialiser's lookup is returned unchanged.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.View.Qlik
{
	public class FormulaReportSerialiser : View.FormulaReportSerialiser
	{
		internal FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Grid oGrid)
			: base(de, book, sheet, oGrid)
		{
		}

		internal FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Point target, Report oReport)
			: base(de, book, sheet, target, oReport)
		{
		}

		protected override string GetMemberLookup(string dimUN, List<string> strMembers, bool blnFilter)
		{
			string alias = null;
			string strDimName;
			string captionType;
			// The alias path applies only when there is exactly one member, it is not a DAX colon
			// measure, and the connection reports an XL3_QLIK_DIMCELLTYPE property for it.
			if (strMembers.Count == 1 && !m_oDataEngine.IsDaxColonMeasure(m_oGrid.Report.Connection, strMembers[0], out strDimName, out captionType) && m_oDataEngine.GetMemberProp(m_oGrid.Report.Connection, strMembers[0], "XL3_QLIK_DIMCELLTYPE") != null)
			{
				string memberName = strMembers[0];
				Dimension dimension = m_oGrid.Report.FindDimension(dimUN);
				if (dimension.MemberSelections.Count > 0)
				{
					// Level selections are dropped, so a dimension restricted only by levels gets
					// no alias.
					List<MemberSelection> restrictions = dimension.MemberSelections.Where(IsValidRestriction).ToList();
					if (restrictions.Count > 0)
					{
						// When every remaining restriction selects a single member, those members
						// replace the lookup list; mixed selection types keep the original
						// one-member list.
						if (restrictions.All(IsSingleMember))
						{
							strMembers = restrictions.Select((MemberSelection sel) => sel.Item.UniqueName).ToList();
						}
						if (strMembers.Count > 0)
						{
							// The alias is the caption of the member that was originally asked
							// for, even when the lookup list was widened.
							alias = m_oDataEngine.GetMemberProp(m_oGrid.Report.Connection, memberName, "MEMBER_CAPTION");
						}
					}
				}
			}
			string lookup = base.GetMemberLookup(dimUN, strMembers, blnFilter);
			if (alias != null)
			{
				// Drops the first character of the base formula and nests the rest as the third
				// argument of XL3MemberAlias, after the connection id and dimension name.
				lookup = lookup.Substring(1);
				lookup = "=XL3MemberAlias(" + m_oGrid.Report.Connection.Id.ToString() + ", " + SpreadsheetCommon.WrapString(dimUN) + ", " + lookup + ", " + SpreadsheetCommon.WrapString(alias) + ")";
			}
			return lookup;
		}

		private bool IsValidRestriction(MemberSelection sel)
		{
			if (sel.Item is Level)
			{
				return false;
			}
			return true;
		}

		private bool IsSingleMember(MemberSelection sel)
		{
			if (sel.Item is TalmeVio.Data.ReportDefinition.Member && sel.SelectionType == MemberSelectionType.Member)
			{
				return true;
			}
			return false;
		}
	}
}
