/*
 * Builds TM1 worksheet formulas for a report grid: SUBNM formulas that pick a dimension member,
 * DBRW formulas that read a cube value, and DBRA formulas that read a member property. Serialise
 * resets two per-run dictionaries and loads hierarchy aliases before handing over to the base
 * serialiser, which calls the overrides below. Member cells reported through OnMemberReference are
 * remembered by hierarchy. GetValueLookupFormula later writes those addresses as DBRW arguments,
 * so a hierarchy must be reported before the value formulas that should reference it are built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Alias;
using TalmeVio.Model;

namespace TalmeVio.View.TM1
{
    /// <summary>
    /// Report serialisation for TM1 using TM1 worksheet functions as the formulas
    /// </summary>
    public class FormulaReportSerialiser : View.FormulaReportSerialiser
    {
        public FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Point target, TalmeVio.Data.ReportDefinition.Report oReport) : base(de, book, sheet, target, oReport) { }


        public FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, TalmeVio.Model.Grid oGrid) : base(de, book, sheet, oGrid) { }

        /// <summary>
        /// Maps a hierarchy unique name to the address passed to OnMemberReference; a later report
        /// for the same hierarchy replaces the earlier one.
        /// </summary>
        private Dictionary<string, string> _memberReferences;
        /// <summary>
        /// Maps a hierarchy unique name to the alias added as the fourth SUBNM argument.
        /// </summary>
        private Dictionary<string, string> _hierarchyAliases;

        /// <summary>
        /// Both dictionaries are created only here, so the overrides that use them depend on
        /// running inside Serialise; recreating them also drops entries left from an earlier run.
        /// </summary>
        public override void Serialise()
        {
            _memberReferences = new Dictionary<string, string>();
            _hierarchyAliases = new Dictionary<string, string>();
            InitHierarchyAliases();

            base.Serialise();
        }

        private void InitHierarchyAliases()
        {
            Data.Connection cnn = m_oGrid.Report.Connection;



            // Default aliases are loaded only when the connection has this property and it parses
            // as true; each hierarchy with a non-empty TM1_DEFAULT_ALIAS gets that alias.
            if (cnn.Properties.TryGetValue("XL3_USE_CUBE_ALIAS_AS_CAPTION", out string options))
            {
                if (DataEngine.SchemaStringToBool(options))
                {
                    foreach (var h in m_oDataEngine.GetHierarchies(cnn))
                    {
                        string strHierarchyAlias = m_oDataEngine.GetHierProp(cnn, h["HIERARCHY_UNIQUE_NAME"], "TM1_DEFAULT_ALIAS");

                        if (!strHierarchyAlias.IsNullOrEmpty())
                        {
                            _hierarchyAliases[h["HIERARCHY_UNIQUE_NAME"]] = strHierarchyAlias;
                        }
                    }

                }
            }

            // Configured member aliases are applied second, so for the same hierarchy they
            // overwrite a default alias found above.
            if (m_oDataEngine.Aliases.TryGetAliases(cnn, out ConnectionAlias alias))
            {
                if (alias.GetAliases(Data.Access.Schemas.Members) is SchemaAliasByLevel memAlias && memAlias.HasAliases)
                {
                    foreach (var hierAlias in memAlias.HierarchyAliasProperties)
                    {
                        _hierarchyAliases[hierAlias.Key] = hierAlias.Value;
                    }
                }
            }
        }


        protected override string GetMemberLookup(TalmeVio.Data.ReportDefinition.Dimension oDim)
        {
            // Only the first selection across all member sets is examined; when there is none, or
            // it is neither a valid range nor a member, memberUN stays null and the hierarchy's
            // default member is used.
            var memberSelection = oDim.MemberSets.SelectMany(set => set.MemberSelections, (set, sel) => sel).FirstOrDefault();

            //This section looks to see if there is a single selected member for the dimension either in a range or a single member
            String memberUN = null;
            bool rangeFlag = false;
            if (memberSelection != null)
            {
                RangeSelectionItem range = memberSelection.Item as RangeSelectionItem;
                if (range != null)
                {
                    if (range.RangeIsOK)
                    {
                        // A valid range yields its cell address, which goes into the formula
                        // unescaped so SUBNM reads the member from that cell.
                        memberUN = range.Range.GetAddress();
                        rangeFlag = true;
                    }
                }
                else if (memberSelection.Item is Data.ReportDefinition.Member) 
                {
                    memberUN = memberSelection.Item.UniqueName;
                }
            }

            return GetMemberLookup(oDim.UniqueName, memberUN, rangeFlag, true);
        }

        /// <summary>
        /// Only the first listed member is used; an empty list gives null, which falls back to the
        /// default member.
        /// </summary>
        protected override string GetMemberLookup(string dimUN, List<string> strMembers, bool blnFilter)
        {
            return GetMemberLookup(dimUN, strMembers.FirstOrDefault(), false, blnFilter);
        }

        /// <summary>
        /// Builds =SUBNM(database:dimension, an escaped empty string, member[, alias]). A range is
        /// inserted as given; otherwise the member's MEMBER_NAME is looked up and escaped, so a
        /// unique name becomes its plain name.
        /// </summary>
        private string GetMemberLookup(string hierUN, string member, bool memberIsRange, bool blnFilter)
        {
            var cnn = m_oGrid.Report.Connection;
            string dimUN = m_oDataEngine.GetHierProp(cnn, hierUN, "DIMENSION_UNIQUE_NAME");
            var dimProps = m_oDataEngine.GetDimProps(cnn, dimUN);

            string memberSubNm;
            if (memberIsRange)
            {
                memberSubNm = member;
            }
            else
            {
                //If the member is empty then select the default for the hierarchy
                if (member.IsNullOrEmpty())
                {
                    member = m_oDataEngine.GetHierProp(cnn, hierUN, "DEFAULT_MEMBER");
                }

                memberSubNm = m_oDataEngine.GetMemberProp(cnn, member, "MEMBER_NAME");
                memberSubNm = SpreadsheetCommon.EscapeString(memberSubNm);
            }

            var alias = GetAlias(hierUN);

            string lookup = "=SUBNM(" + SpreadsheetCommon.EscapeString(cnn.Database.Value + ":" + dimProps["DIMENSION_NAME"]) +
                ", " + SpreadsheetCommon.EscapeString("") +", " + memberSubNm;

            // With no alias for the hierarchy, the SUBNM keeps three arguments.
            if (!alias.IsNullOrEmpty())
            {
                lookup += ", " + SpreadsheetCommon.EscapeString(alias);
            }

            lookup += ")";
            return lookup;
        }

        private string GetAlias(string hierUN)
        {
            _hierarchyAliases.TryGetValue(hierUN, out string alias);
            return alias;
        }

        protected override void OnMemberReference(string hierUN, string address)
        {
            _memberReferences[hierUN] = address;

            base.OnMemberReference(hierUN, address);
        }

        /// <summary>
        /// Produces =DBRW(database:cube, m1, m2, ...) with one argument per dimension, in the order
        /// GetDBRWDimensions returns them.
        /// </summary>
        protected override string GetValueLookupFormula(StringBuilder sbFilters, string strCols, string strRows)
        {
            var cnn = m_oGrid.Report.Connection;
            var dbrwDims = TalmeVio.Controller.TM1Controller.GetDBRWDimensions(m_oDataEngine, cnn);

            var sb = new StringBuilder();
            sb.Append("=DBRW(" + SpreadsheetCommon.EscapeString(cnn.Database.Value + ":" + cnn.Cube.Value));
            foreach (var dim in dbrwDims)
            {
                String memberSubNm;

                var defaultHier = dim["DEFAULT_HIERARCHY"];
                // Each dimension is keyed by its default hierarchy: a recorded member address is
                // used as is, otherwise the escaped name of that hierarchy's default member is
                // written as a constant. With two dimensions where only the first was reported,
                // the arguments are that address, then the second dimension's default member name.
                if (!_memberReferences.TryGetValue(defaultHier, out memberSubNm))
                {
                    var defMemberUN = m_oDataEngine.GetHierProp(cnn, defaultHier, "DEFAULT_MEMBER");
                    memberSubNm = m_oDataEngine.GetMemberProp(cnn, defMemberUN, "MEMBER_NAME");
                    memberSubNm = SpreadsheetCommon.EscapeString(memberSubNm);
                }

                sb.Append(", " + memberSubNm);
            }
            sb.Append(")");
            return sb.ToString();
        }

        protected override string GetMemberPropertyLookupFormula(TalmeVio.Data.ReportDefinition.Dimension oDim, string prop, String memAddress)
        {
            var strCnnStr = m_oGrid.Report.Connection;
            string dimUN = m_oDataEngine.GetHierProp(strCnnStr, oDim.UniqueName, "DIMENSION_UNIQUE_NAME");
            string dimNm = m_oDataEngine.GetDimProp(strCnnStr, dimUN, "DIMENSION_NAME");
            // The dimension name is reached through the hierarchy's DIMENSION_UNIQUE_NAME, and
            // memAddress is inserted unescaped.
            return "=DBRA(" + SpreadsheetCommon.EscapeString(strCnnStr.Database.Value + ":" + dimNm) + ", " + memAddress + ", " + SpreadsheetCommon.EscapeString(prop) + ")";
        }


    }
}
