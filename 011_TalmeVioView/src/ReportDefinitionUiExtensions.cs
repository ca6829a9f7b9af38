/*
 * Builds readable captions for the member selections of dimensions and axes in a report
 * definition, for display in the UI. The public entry points on Dimension and Axis walk the member
 * sets. Within a set, selection captions are joined with commas, and sets are joined with -, & or
 * + according to their combination mode. Each selection's caption comes from
 * GetMemberGroupCaption, which resolves custom item members one by one, expands named sets by
 * running a query, or asks the DataEngine for member properties. It then adds a prefix for the
 * selection type, such as "Children of". Most failed engine lookups fall back to the unique name
 * or to the raw text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using System.Linq;
using System.Text;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data.Readers;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    /// <summary>
    /// Methods on the RD (data) layer objects which relate to the UI, and hence should be in the View project
    /// </summary>
    public static class ReportDefinitionUiExtensions
    {
        /// <summary>
        /// Report overload: the report's UseDefaultMemberForEmptySelections decides whether an
        /// empty result shows the default member. The report's DefaultMemberType decides whether
        /// that default member is looked up on the server.
        /// </summary>
        public static string GetMemberString(this Dimension dim, DataEngine de, Report rep, bool expandSets = false, string displayProp = null)
        {
            return GetMemberStringImpl(dim, de, rep.Connection, expandSets, rep.UseDefaultMemberForEmptySelections, rep.DefaultMemberType?.Value, displayProp);
        }

        /// <summary>
        /// Connection overload: it always falls back to the default member. It uses the dimension's
        /// saved DefaultMember, because no default member type is passed.
        /// </summary>
        public static string GetMemberString(this Dimension dim, DataEngine de, Connection conn, bool expandSets = false, string displayProp = null)
        {
            return GetMemberStringImpl(dim, de, conn, expandSets, true, null, displayProp);
        }

        static string GetMemberStringImpl(Dimension dim, DataEngine de, Connection conn, bool expandSets, bool writeDefaultForNoSelections, string defaultMemberType, string displayProp)
        {

            // An MDX override takes precedence over every selection and is returned verbatim.
            if (dim.MdxOverrideMethod != MdxOverrideMethods.None)
                return dim.MdxOverride;

            // With no selections at all, the default member caption is returned even when
            // writeDefaultForNoSelections is false. That flag only applies when selections exist
            // but yield no members.
            if (dim.MemberSelections.Count() == 0)
            {
                return GetDefaultMemberCaption(dim, de, conn, defaultMemberType, displayProp);
            }
            else
            {
                bool anyMembers;
                var memberStr = GetMemberString(dim.MemberSets, de, conn, expandSets, displayProp, out anyMembers);

                // anyMembers stays false only when every selection is a custom item whose member
                // list is empty. Every other item type counts as a member.
                if (!anyMembers)
                {
                    if (!writeDefaultForNoSelections)
                        return "";

                    return GetDefaultMemberCaption(dim, de, conn, defaultMemberType, displayProp);
                }
                return memberStr;
            }
        }

        /// <summary>
        /// Example: two sets, the first with Union mode and members a and b, the second with member
        /// c. Set 1 adds "(a, b" and then ") + ". Set 2 adds "(c" and then ")". The result is "(a,
        /// b) + (c)". A single set gets no parentheses.
        /// </summary>
        static string GetMemberString(MemberSetCollection sets, DataEngine de, Connection conn,
            bool expandSets, string displayProp, out bool anyMembers)
        {
            string sSel = "";
            anyMembers = false;
            foreach (var set in sets)
            {
                // Parentheses are only needed to group sets when there is more than one.
                if (sets.Count() > 1)
                    sSel += "(";

                string joinStr = "";

                foreach (var selection in set.MemberSelections)
                {
                    bool anyMemberGroup;
                    string memberCap = GetMemberGroupCaption(de, conn, selection, expandSets, displayProp, out anyMemberGroup);
                    anyMembers = anyMembers || anyMemberGroup;
                    // Empty captions are skipped without consuming a separator, so no doubled ", "
                    // appears.
                    if (!String.IsNullOrEmpty(memberCap))
                    {
                        sSel += joinStr + memberCap;
                        joinStr = ", ";
                    }
                }

                // The closing parenthesis for non-last sets is written together with the
                // combination operator below.
                if (set == sets.Last())
                {
                    if (sets.Count() > 1)
                        sSel += ")";
                }
                else
                {
                    switch (set.CombinationMode)
                    {
                        case SetFunctionCombinationModes.Exclude:
                            sSel += ") - ";
                            break;
                        case SetFunctionCombinationModes.Intersection:
                            sSel += ") & ";
                            break;
                        case SetFunctionCombinationModes.Union:
                            sSel += ") + ";
                            break;
                    }

                }


            }
            return sSel;
        }

        /// <summary>
        /// Looks up displayProp (default MEMBER_CAPTION) for a unique name. If an alternative
        /// property fails or is null, it retries with MEMBER_CAPTION. If that lookup throws, it
        /// returns the unique name itself.
        /// </summary>
        private static string GetMemberCaption(DataEngine de, Connection conn, string un, string displayProp)
        {
            displayProp = displayProp ?? "MEMBER_CAPTION";
            try
            {
                string cap;

                // The inner catch only handles alternative properties. A failing MEMBER_CAPTION
                // lookup goes to the outer catch instead.
                try
                {
                    cap =  de.GetMemberProp(conn, un, displayProp);
                }
                catch when (displayProp != "MEMBER_CAPTION")
                {
                    // if trying to get from an alternative display property, fall back to default cap if not found
                    cap = null;
                }

                if (cap == null && (displayProp != "MEMBER_CAPTION")) // fallback for dimension memberkeys and unavailable prop for member
                    cap = de.GetMemberProp(conn, un, "MEMBER_CAPTION");

                return cap;
            }
            catch
            {
                return un;
            }
        }

        /// <summary>
        /// Without defaultMemberType the dimension's saved default unique name is used. With it,
        /// the engine resolves the default member at call time. GetMemberCaption swallows its own
        /// errors, so the catch here mainly covers a failed GetDefaultMember, which leaves the
        /// saved name to return.
        /// </summary>
        public static string GetDefaultMemberCaption(Dimension dim, DataEngine de, Connection conn, string defaultMemberType = null, string displayProp = null)
        {
            string defaultMemberUn = dim.DefaultMember;

            try
            {
                if (defaultMemberType != null)
                {
                    // No saved UN or forcing to not use cached UN, so get default member UN dynamically
                    defaultMemberUn = de.GetDefaultMember(conn, dim.UniqueName, defaultMemberType);
                }

                // Get Caption
                return GetMemberCaption(de, conn, defaultMemberUn, displayProp);
            }
            catch
            {
                return defaultMemberUn;
            }
        }

        /// <summary>
        /// Wraps a single item as a plain Member selection with offset 0, so the caption gets no
        /// type prefix.
        /// </summary>
        public static string GetMemberCaption(DataEngine de, Connection conn, SelectionItem item, bool expandSets = false, string displayProp = null)
        {
            return GetMemberGroupCaption(de, conn, new MemberSelection(item, MemberSelectionType.Member, 0), expandSets, displayProp);
        }

        public static string GetMemberGroupCaption(DataEngine de, Connection conn, MemberSelection sel,
            bool expandSets = false, string displayProp = null)
        {
            bool anyMembers;
            return GetMemberGroupCaption(de, conn, sel, expandSets, displayProp, out anyMembers);
        }

        /// <summary>
        /// anySelections reports whether the selection contributes any members. Only custom items
        /// can set it to false, namely when GetMembers returns an empty list.
        /// </summary>
        static string GetMemberGroupCaption(DataEngine de, Connection conn, MemberSelection sel, bool expandSets,
            string displayProp, out bool anySelections)
        {
            if (sel.Item is CustomSelectionItem cust)
            {
                string capList = "";
                string separator = "";
                IList<string> members = cust.GetMembers();
                anySelections = members.Count() > 0;

                // A named aggregate shows its own caption alone, without the "Aggregate of"
                // prefix. If it has no caption, it is listed member by member like other custom
                // items.
                if (sel.SelectionType == MemberSelectionType.Aggregate)
                {
                    string cap = (sel.Item as OlapObject).Caption;
                    if (!String.IsNullOrEmpty(cap))
                        return cap;
                }

                // This will be used to determine if we can test the unique name and get a localized version of it
                Func<DataEngine, Connection, ReportObject, string, (bool, string)> tryFormatCaptionFromString = null;
                Func<string, string, CultureInfo, string> tryFormatCaption = null;
                string numberFormat = null;

                // For a valid range, the Excel number format is converted to a .NET format string.
                // A date/time format makes members be read as OLE Automation dates, and any other
                // format as numbers. If conversion yields nothing, members are left unformatted.
                if (cust is RangeSelectionItem range)
                {
                    if (range.RangeIsOK)
                    {
                        numberFormat = range.Range.NumberFormat;
                        numberFormat = NumberFormatConvertor.ConvertExcelFormatStringToDotNet(numberFormat, de.CurrentCulture);

                        if (StringExtensions.IsNullOrEmpty(numberFormat))
                            tryFormatCaption = null;
                        else if (NumberFormatConvertor.IsDotNetFormatStringDateTime(numberFormat))
                            tryFormatCaption = FormatDateTimeCaption;
                        else
                            tryFormatCaption = FormatNumberCaption;
                    }
                }

                // For Dorrilia only, try to convert member id to caption
                if (conn.Type == ConnectionType.Dorrilia)
                    tryFormatCaptionFromString = TryFormatDorriliaCaption;


                // Each member string tries these steps in order: a bracketed unique name resolved
                // on the server, then an MDX colon member, then an MDX colon set, then a Dorrilia
                // numeric id, then number formatting, and finally the raw text.
                foreach (var member in members)
                {
                    string capItem;

                    // If the server caption lookup fails, the member is tried as a measure unique
                    // name. If that also fails, the raw string is kept.
                    if (!String.IsNullOrEmpty(member) && member[0] == '[')
                    {
                        try
                        {
                            capItem = GetMemberCaption(de, conn, member, displayProp);
                        }
                        catch
                        {
                            capItem = member;
                            //if we cannot get the caption of a member, try to see if this is a measure and use its caption
                            try
                            {
                                Kpi kpi = de.InitKpiFromMeasureUniqueName(conn, member);
                                string measureCaption = kpi.GetCaptionIncludingPart();
                                capItem = GetMemberGroupCaption(de, conn, sel, measureCaption);
                            }
                            catch { }
                        }
                    }
                    else if (de.IsMdxColonMember(conn, member, out var un, out var cap))
                    {
                        capItem = cap ?? un;
                    }
                    else if(de.IsMdxColonSet(conn, member, out un, out cap))
                    {
                        capItem = cap ?? un;
                    }
                    else if (tryFormatCaptionFromString != null && tryFormatCaptionFromString(de, conn, sel, member) is (true, var captionFromString))
                    {
                        capItem = captionFromString;
                    }
                    else if (tryFormatCaption != null)
                        capItem = tryFormatCaption(member, numberFormat, de.CurrentCulture);
                    else
                        capItem = member;
                    // Each member caption gets the selection type prefix on its own, for example
                    // "Children of A, Children of B".
                    capList = capList + separator + GetMemberGroupCaption(de, conn, sel, capItem);
                    separator = ", ";
                }
                return capList;
            }

            // Non-custom items always count as a selection.
            anySelections = true;

            string caption;
            // expandSets only changes named sets here. For between items it is passed down to both
            // ends.
            if (expandSets && sel.Item is NamedSet)
            {
                caption = GetExpandedSetCaptions(de, conn, sel);
            }
            else if (sel.Item is BetweenSelectionItem betweenSI)
            {
                caption = GetMemberCaption(de, conn, betweenSI.FromItem, expandSets) + " to " +
                    GetMemberCaption(de, conn, betweenSI.ToItem, expandSets);
            }
            else if (sel.Item is MdxStringSelectionItem mdx)
            {
                caption = mdx.Mdx;
            }
            else if (sel.Item is HierarchyMembers)
            {
                caption = TextResources.GetString("All");
            }
            else if (sel.Item is Kpi kpiItem)
            {
                caption = kpiItem.GetCaptionIncludingPart();
            }
            else if (sel.Item is DefaultMember && sel.MemberSelections?.Dimension is Dimension dim)
            {
                // The default member type comes from the nearest enclosing Report, if any. The
                // result is returned without a type prefix.
                Report rep = dim.Closest<Report>();
                return GetDefaultMemberCaption(dim, de, conn, rep?.DefaultMemberType?.Value, displayProp);
            }
            else if (sel.Item is TalmeVio.Data.ReportDefinition.Member mem && displayProp != null)
            {
                caption = GetMemberCaption(de, conn, mem.UniqueName, displayProp);
            }
            else
            {
                // Member items without a displayProp also fall through here and use their stored
                // caption without a server lookup.
                caption = sel.Item.Caption;
            }

            return GetMemberGroupCaption(de, conn, sel, caption);
        }

        /// <summary>
        /// Copies the selection through its XML into a fresh report from the engine and places it
        /// as the only selection on the rows axis. It then runs the query and lists the returned
        /// row members. If no rows come back, the item's own caption is returned.
        /// </summary>
        static string GetExpandedSetCaptions(DataEngine de, Connection conn, MemberSelection sel)
        {
            Dimension dim = sel.Closest<Dimension>();
            Report rep = de.BuildReport(conn, false);

            var newSel = new MemberSelection();
            // The copy is made while the UnknownElementReader is in scope, so XML elements it does
            // not recognise are handled by DetachedUnknownElementReader.ReadCustomXml during the
            // copy.
            using (var unknownElementReader = new UnknownElementReader(Model.DetachedUnknownElementReader.ReadCustomXml))
            {
                newSel.Xml = sel.Xml;
            }
            
            // Add an entire axis for the sole purpose of expanding the set
            rep.Axes[Axes.Rows].MemberSets.Add(new MemberSet());
            rep.Axes[Axes.Rows].MemberSets[0].MemberSelections.Add(newSel);

            // For a non-measures dimension, a calculated measure with MDX "Null" is added and the
            // measures dimension is moved to the filter axis. This keeps the measures off the
            // rows, which are read below.
            if (dim != null && dim.UniqueName != rep.MeasuresHierarchyUniqueName)
            {
                Dimension measDim = rep.MeasuresDimension;
                ServerCalculatedMember mem = new ServerCalculatedMember();
                mem.Caption = "XL3Searcher";
                mem.UniqueName = measDim.UniqueName + ".[XL3Searcher]";
                mem.Mdx = "Null";
                measDim.MemberSelections.Add(new MemberSelection(mem));
                measDim.Move(Axes.Filters);
            }

            MemberInfoReader reader = new MemberInfoReader();
            de.ExecuteQueryReader(rep, reader);

            // mInfo is indexed first by hierarchy (tI) and then by row position (mI). Example: two
            // hierarchies with two rows give "(a1, b1), (a2, b2)". A single hierarchy gives "a1,
            // a2" with no parentheses.
            if (reader.AxisMembers.TryGetValue(Axes.Rows, out var mInfo) && mInfo.Count > 0)
            {
                StringBuilder memStr = new StringBuilder();
                string tupStart = mInfo.Count > 1 ? "(" : "";
                string tupEnd = mInfo.Count > 1 ? ")" : "";
                string sep = "";

                for (int mI = 0; mI < mInfo[0].Count; mI++)
                {
                    memStr.Append(sep + tupStart);
                    string tupSep = "";
                    for (int tI = 0; tI < mInfo.Count; tI++)
                    {
                        memStr.Append(tupSep + mInfo[tI][mI].Caption);
                        tupSep = ", ";
                    }

                    memStr.Append(tupEnd);
                    sep = ", ";
                }
                return memStr.ToString();
            }
            return sel.Item.Caption;
        }

        /// <summary>
        /// Maps the selection type to an English phrase around the caption. NextX and PrevX show
        /// the offset, for example "Next 3 from Jan". DescendantsToLevel finds the level whose
        /// LEVEL_NUMBER equals the offset and shows its LEVEL_CAPTION. Any other type throws
        /// ArgumentException.
        /// </summary>
        static string GetMemberGroupCaption(DataEngine de, Connection conn, MemberSelection sel, string Caption)
        {
            switch (sel.SelectionType)
            {
                case MemberSelectionType.Member:
                    return Caption;
                case MemberSelectionType.Children:
                    return "Children of " + Caption;
                case MemberSelectionType.FirstChild:
                    return "First Child of " + Caption;
                case MemberSelectionType.LastChild:
                    return "Last Child of " + Caption;
                case MemberSelectionType.Descendants:
                    return "Descendants of " + Caption;
                case MemberSelectionType.LowestDescendants:
                    return "Lowest Descendants of " + Caption;
                case MemberSelectionType.DescendantsToLevel:
                    return "Descendants of " + Caption + " from " + de.GetHierLevels(conn, sel.MemberSelections.Dimension.UniqueName).Find(lvl => lvl["LEVEL_NUMBER"] == sel.Offset.Value.ToString())["LEVEL_CAPTION"];
                case MemberSelectionType.NextX:
                    return "Next " + sel.Offset.Value.ToString() + " from " + Caption;
                case MemberSelectionType.PrevX:
                    return "Previous " + sel.Offset.Value.ToString() + " from " + Caption;
                case MemberSelectionType.All:
                    return "Members of " + Caption;
                case MemberSelectionType.Parent:
                    return "Parent of " + Caption;
                case MemberSelectionType.Siblings:
                    return "Siblings of " + Caption;
                case MemberSelectionType.FirstSibling:
                    return "First Sibling of " + Caption;
                case MemberSelectionType.LastSibling:
                    return "Last Sibling of " + Caption;
                case MemberSelectionType.Ancestors:
                    return "Ancestors of " + Caption;
                case MemberSelectionType.Ascendants:
                    return "Ascendants of " + Caption;
                case MemberSelectionType.Aggregate:
                    return "Aggregate of " + Caption;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// The anyMembers result is discarded, so an axis with no members yields "" with no default
        /// member fallback.
        /// </summary>
        public static string GetMemberString(this Axis axis, DataEngine de, Connection conn, bool expandSets = false,
            string displayProp = null)
        {
            bool anyMembers;
            return GetMemberString(axis.MemberSets, de, conn, expandSets, displayProp, out anyMembers);
        }

        /// <summary>
        /// The caption is parsed with the invariant culture, so "1.5" is read as 1.5. With format
        /// "yyyy-MM-dd" that becomes 1899-12-31, because OA date 1.5 is noon on 31 Dec 1899. Text
        /// that does not parse is returned unchanged.
        /// </summary>
        private static string FormatDateTimeCaption(string cap, string fmt, CultureInfo currentCulture)
        {
            if (!double.TryParse(cap, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return cap;
            try
            {
                var dt = DateTime.FromOADate(d);
                var dtstr = dt.ToString(fmt, currentCulture);
                return dtstr;
            }

            catch
            {
                // DateTime.FromOADate throws for values outside the OA date range. Such values are
                // shown as plain numbers in the current culture.
                return d.ToString(currentCulture);
            }
        }

        /// <summary>
        /// Example: "1234.5" with format "N1" under en-US gives "1,234.5". Text that does not parse
        /// is returned unchanged.
        /// </summary>
        private static string FormatNumberCaption(string cap, string fmt, CultureInfo currentCulture)
        {
            if (!double.TryParse(cap, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return cap;

            return d.ToString(fmt, currentCulture);
        }

        /// <summary>
        /// Only applies when the object has a Dimension ancestor and the caption is an integer.
        /// Example: "42" is turned into a full member name in that dimension, and its
        /// MEMBER_CAPTION is returned with true.
        /// </summary>
        private static (bool, string) TryFormatDorriliaCaption(DataEngine de, Connection conn, ReportObject obj, string cap)
        {
            var dim = obj.Closest<Dimension>();
            if (dim == null)
                return (false, null);

            var fullMemStr = "";

            try
            {
                // Only MetadataException is caught here. Any other exception from the engine
                // propagates to the caller.
                if (Int64.TryParse(cap, NumberStyles.Integer, CultureInfo.InvariantCulture, out var memNum))
                {
                    fullMemStr = de.FixMemberName(conn, memNum.ToString(CultureInfo.InvariantCulture), dim.UniqueName);
                    var retMemCap = de.GetMemberProp(conn, fullMemStr, "MEMBER_CAPTION");
                    return (true, retMemCap);
                }
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                // Ignore, as we're only trying to do this as a nice-to-have
            }

            return (false, null);
        }

    }
}
