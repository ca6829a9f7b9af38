/*
 * Rebuilds an OLAP dimension's member selections from posted form values. Each dimension posts
 * parallel strings (names, selection types, offsets, second offsets and kind codes) keyed by its
 * unique name, with entries joined by character code 1. GetNewDimensionSelection creates a fresh
 * dimension, copies the old one's XML and then rebuilds it, while RecreateDimension clears and
 * refills the given dimension in place. Micro-chart and dimension-slicer items are not rebuilt
 * from the strings; they are looked up among the dimension's existing selections, which are
 * captured before clearing. When a linked report is given, its custom selection links are updated
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using TalmeVio.Data;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Extensions;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Model;
using System.Security.Principal;
using System.Xml;

namespace TalmeVio.Web.Mvc.Model.Reporting
{
    public static class DimensionHelper
    {
        /// <summary>
        /// Separator for all parallel lists; entries at the same position in each list describe one
        /// selection.
        /// </summary>
        static char cSplit = Convert.ToChar(1);

        /// <summary>
        /// Creates a new dimension through the engine for the same unique name, copies the source
        /// XML into it and fills it from the form values; the source dimension is only read.
        /// </summary>
        public static TalmeVio.Data.ReportDefinition.Dimension GetNewDimensionSelection(Collections.IReadOnlyDictionary<string, string> Values, DataEngine de, TalmeVio.Model.Workbook book, ILinkedReport linkedReport, Connection conn, TalmeVio.Data.ReportDefinition.Dimension dim)
        {
            TalmeVio.Data.ReportDefinition.Dimension newDim = de.InitDimension(conn, dim.UniqueName);
            // The XML assignment runs while an UnknownElementReader built from the workbook's
            // ReadCustomXml is active, and disposing it at the end of the block ends that scope.
            using (new UnknownElementReader(book.ReadCustomXml))
            {
                newDim.Xml = dim.Xml;
            }

            RecreateDimension(Values, de, book, linkedReport, conn, newDim);
            return newDim;
        }

        /// <summary>
        /// Each key is a prefix plus the dimension's unique name, for example hName_ followed by
        /// the name. Of the strings fetched here, only the members and second-offset strings may be
        /// null in the next overload.
        /// </summary>
        public static void RecreateDimension(Collections.IReadOnlyDictionary<string, string> Values, DataEngine de, TalmeVio.Model.Workbook book, ILinkedReport linkedReport, Connection conn, TalmeVio.Data.ReportDefinition.Dimension dim)
        {
            string strMembers = Values["hName_" + dim.UniqueName];
            string strSelTypes = Values["hSelType_" + dim.UniqueName];
            string strOffsets = Values["hOffset_" + dim.UniqueName];
            string strOffsets2 = Values["hOffset2_" + dim.UniqueName];
            string strTypes = Values["hType_" + dim.UniqueName];

            RecreateDimension(de, book, linkedReport, conn, dim, strMembers, strSelTypes, strOffsets, strOffsets2, strTypes);
        }

        /// <summary>
        /// Appends one MemberSelection per entry in strMembers, choosing how to build it from the
        /// kind code at the same position. Every other list is indexed by that position, so each
        /// needs at least as many entries. When strOffsets2 is null, range selections get a second
        /// offset of 0.
        /// </summary>
        public static void RecreateDimension(DataEngine de, TalmeVio.Model.Workbook book, ILinkedReport linkedReport, Connection conn, TalmeVio.Data.ReportDefinition.Dimension dim, string strMembers, string strSelTypes, string strOffsets, string strOffsets2, string strTypes)
        {
            // Captured before ClearMemberSelections because the MC and DS cases reuse these
            // existing items by identifier, and clearing would lose them.
            List<MicroChartMember> microChartMembers = dim.MemberSelections.Where(memsel => memsel.Item is MicroChartMember).Select(memsel => (MicroChartMember)memsel.Item).ToList();
            List<TalmeVio.Model.DimensionSlicerSelectionItem> dimSlicerSelections = dim.MemberSelections.Where(memsel => memsel.Item is TalmeVio.Model.DimensionSlicerSelectionItem).Select(memsel => (TalmeVio.Model.DimensionSlicerSelectionItem)memsel.Item).ToList();

            // Only Range selections take a second offset. A null offset2 converts to 0, while
            // non-numeric text throws FormatException.
            void SetupSelectionItem(MemberSelection selection, string offset2)
            {
                if (selection.SelectionType == MemberSelectionType.Range)
                    selection.Offset2 = new IntVariable(Convert.ToInt32(offset2));
            };

            // Old selections are dropped first, so a null or empty strMembers leaves the dimension
            // with no selections.
            dim.ClearMemberSelections();
            if (!string.IsNullOrEmpty(strMembers))
            {
                // For example, two names joined by the separator with kinds L and K give a level
                // selection followed by a KPI selection.
                string[] arrMembers = strMembers.Split(cSplit);
                string[] arrSelTypes = strSelTypes.Split(cSplit);
                string[] arrOffsets = strOffsets.Split(cSplit);
                string[] arrOffsets2 = strOffsets2?.Split(cSplit);
                string[] arrTypes = strTypes.Split(cSplit);

                for (int i = 0; i < arrMembers.Length; i++)
                {
                    string t = arrTypes[i];
                    // Kind codes are L level, K KPI, NS named set, MDX_S fixed MDX text, MDX_R MDX
                    // bound to a worksheet range, R range selection, MC micro chart, DS dimension
                    // slicer and DM default member; any other code is treated as a member unique
                    // name.
                    switch (t)
                    {
                        case "L":
                            MemberSelection l = new MemberSelection(de.InitLevel(conn, arrMembers[i]));
                            dim.MemberSelections.Add(l);
                            break;
                        case "K":
                            Kpi kpi = de.InitKpi(conn, arrMembers[i]);
                            // For KPIs the selection-type slot holds a KpiParts name instead of a
                            // MemberSelectionType, and no offset is read.
                            kpi.Part = arrSelTypes[i].ParseEnum<KpiParts>();
                            MemberSelection k = new MemberSelection(kpi);
                            dim.MemberSelections.Add(k);
                            break;
                        case "NS":
                            MemberSelectionType selTypeNS = arrSelTypes[i].ParseEnum<MemberSelectionType>();
                            int offsetNS = Convert.ToInt32(arrOffsets[i]);

                            NamedSet ns = new NamedSet();
                            ns.UniqueName = arrMembers[i];
                            // If the caption lookup throws for any reason, the unique name serves
                            // as the caption so the selection is still added.
                            try { ns.Caption = de.GetNamedSetProp(conn, ns.UniqueName, "SET_CAPTION"); }
                            catch { ns.Caption = ns.UniqueName; }
                            MemberSelection nsel = new MemberSelection(ns, selTypeNS, offsetNS);
                            SetupSelectionItem(nsel, arrOffsets2?[i]);

                            dim.MemberSelections.Add(nsel);
                            break;
                        case "MDX_S":
                            MemberSelection ms = new MemberSelection(new MdxStringSelectionItem { MdxVariable = new StringVariable(arrMembers[i]) });
                            dim.MemberSelections.Add(ms);
                            break;
                        case "MDX_R":
                            MdxStringSelectionItem msr = new MdxStringSelectionItem();
                            string[] RangeParts = arrMembers[i].Split('*');  // Split Worksheet-name* and cell-range
                            // Only the first two parts are used, so Sheet1*A1:A3 evaluates A1:A3
                            // on the sheet named Sheet1.
                            TalmeVio.Model.Range r = book.Worksheets[RangeParts[0]].EvaluateRange(RangeParts[1]);
                            // The MDX text is bound to the evaluated range instead of to a fixed
                            // string.
                            msr.MdxVariable = new StringRangeVariable(r);
                            MemberSelection mr = new MemberSelection(msr);
                            dim.MemberSelections.Add(mr);
                            break;
                        case "R":
                            MemberSelectionType selTypeR = arrSelTypes[i].ParseEnum<MemberSelectionType>();
                            int offsetR = Convert.ToInt32(arrOffsets[i]);
                            string[] RangePartsR = arrMembers[i].Split('*');  // Split Worksheet-name* and cell-range
                            TalmeVio.Model.Range rr = book.Worksheets[RangePartsR[0]].EvaluateRange(RangePartsR[1]);
                            // Unlike MDX_R, the range is wrapped as a RangeSelectionItem, and the
                            // selection type and offsets apply to it.
                            MemberSelection r2 = new MemberSelection(new RangeSelectionItem(rr), selTypeR, offsetR);
                            SetupSelectionItem(r2, arrOffsets2?[i]);
                            dim.MemberSelections.Add(r2);
                            break;
                        case "MC":
                            string guid = arrMembers[i];
                            // The member slot holds the micro chart's UniqueName, which is matched
                            // against the charts captured before clearing.
                            MicroChartMember microChartMember = microChartMembers.Where(item => item.UniqueName == guid).FirstOrDefault();
                            // With no match, the entry is skipped and that micro chart drops out
                            // of the dimension.
                            if (microChartMember == null)
                                continue;
                            
                            MemberSelection mc = new MemberSelection(microChartMember);
                            dim.MemberSelections.Add(mc);
                            break;
                        case "DS":
                            string strslicerID = arrMembers[i];
                            // An empty slicer identifier drops the entry.
                            if (string.IsNullOrEmpty(strslicerID))
                                break;

                            // Text that is not a GUID throws FormatException here.
                            Guid dimSlicerGuid = new Guid(strslicerID);
                            // Items without a slicer are skipped; if no captured slicer has this
                            // Guid, the entry is dropped.
                            TalmeVio.Model.DimensionSlicerSelectionItem dimSlicer = dimSlicerSelections.Where(mem => mem.Slicer is not null && mem.Slicer.Guid == dimSlicerGuid).FirstOrDefault();
                            if (dimSlicer == null)
                                break;

                            MemberSelectionType selTypeDS = arrSelTypes[i].ParseEnum<MemberSelectionType>();
                            int offsetDS = Convert.ToInt32(arrOffsets[i]);
                            MemberSelection dsel = new MemberSelection(dimSlicer, selTypeDS, offsetDS);
                            SetupSelectionItem(dsel, arrOffsets2?[i]);
                            dim.MemberSelections.Add(dsel);
                            break;
                        case "DM":
                            MemberSelectionType selTypeDM = arrSelTypes[i].ParseEnum<MemberSelectionType>();
                            int offsetDM = Convert.ToInt32(arrOffsets[i]);
                            // The default member needs no name from the list; only the selection
                            // type and offsets are used.
                            MemberSelection dmsel = new MemberSelection(new DefaultMember(), selTypeDM, offsetDM);
                            SetupSelectionItem(dmsel, arrOffsets2?[i]);
                            dim.MemberSelections.Add(dmsel);
                            break;
                        default:
                            // Handle the sel type for each different type of selection in the array
                            MemberSelectionType selType = arrSelTypes[i].ParseEnum<MemberSelectionType>();
                            int offset = Convert.ToInt32(arrOffsets[i]);
                            // The unique name is resolved through the data engine on the given
                            // connection.
                            MemberSelection sel = new MemberSelection(de.InitMember(conn, arrMembers[i]), selType, offset);
                            SetupSelectionItem(sel, arrOffsets2?[i]);
                            dim.MemberSelections.Add(sel);
                            break;
                    }
                }
            }

            // Runs after every entry is rebuilt so the link controller sees the final selections;
            // it is skipped when there is no linked report.
            if (linkedReport is not null)
                new TalmeVio.Controller.ReportLinkController(book).UpdateCustomSelectionLinks(linkedReport);
        }
    }
}
