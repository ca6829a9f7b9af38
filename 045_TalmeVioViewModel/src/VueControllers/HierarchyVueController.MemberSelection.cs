/*
 * Turns a dynamic item from the view into a report member selection. It switches on the OLAP
 * object type to resolve the item through a matching path: an address range, a named set, a slicer
 * or active cell, a level, a member or tuple, or a tabular aggregate measure. In most branches the
 * resolved object is wrapped with the requested selection type and offset. Range selections also
 * get a second offset. Any exception is logged and the method returns null.
 */
#nullable enable
using Serilog;
using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class HierarchyVueController : VueController
    {
        /// <summary>
        /// Only the Range branch and the member or tuple branch can leave the result unset without
        /// throwing; callers must handle a null return.
        /// </summary>
        private TalmeVio.Data.ReportDefinition.MemberSelection? GetMemberSelection(
            TalmeVio.Model.Workbook book,
            TalmeVio.Data.Connection conn,
            dynamic item,
            OlapObjectType type,
            MemberSelectionType seltype,
            IVariable<int> offset,
            IVariable<int> offset2,
            TalmeVio.Data.ReportDefinition.Dimension h)
        {
            MemberSelection? ret = null;
            try
            {
                // For members and tuples a null uniqueName is meaningful: it selects the XML
                // reading path below instead of a lookup by name.
                string uniqueName = (string)item.uniqueName;
                switch (type)
                {
                    case OlapObjectType.Range:
                        var extref = new RangeViewModel(dhl, true);
                        if (extref.CheckTypedAddress(uniqueName))
                        {
                            ret = new TalmeVio.Data.ReportDefinition.MemberSelection(
                                new TalmeVio.Model.RangeSelectionItem(extref.Range),
                                seltype, offset);
                        }
                        break;
                    case OlapObjectType.NamedSet:
                        ret = new TalmeVio.Data.ReportDefinition.MemberSelection(
                            new TalmeVio.Data.ReportDefinition.NamedSet(uniqueName),
                            seltype, offset);
                        break;
                    case OlapObjectType.Slicer:
                        // A missing or null isActiveCell counts as false, so the item is treated
                        // as a dimension slicer.
                        var activecell = item.isActiveCell != null && (bool)item.isActiveCell;
                        if (activecell)
                        {
                            // For slicers, uniqueName carries a GUID. A non-GUID string makes
                            // Guid.Parse throw, and the catch below turns that into a null result.
                            var grid = book.FindGrid(Guid.Parse(uniqueName));
                            ret = new TalmeVio.Data.ReportDefinition.MemberSelection(
                                new TalmeVio.Model.ActiveCellSelectionItem(book, grid, h.UniqueName),
                                seltype, offset);
                        }
                        else
                        {
                            var ds = book.FindDimensionSlicer(Guid.Parse(uniqueName));
                            ret = new TalmeVio.Data.ReportDefinition.MemberSelection(
                                new TalmeVio.Model.DimensionSlicerSelectionItem(book, ds),
                                seltype, offset);
                        }
                        break;
                    case OlapObjectType.Level:
                        // A level cannot be selected as a single member, so Member is promoted to
                        // Level. Other selection types, such as Range, pass through unchanged.
                        if (seltype == MemberSelectionType.Member) seltype = MemberSelectionType.Level;
                        ret = new TalmeVio.Data.ReportDefinition.MemberSelection(
                            dhl.DataEngine.InitLevel(conn, uniqueName))
                        {
                            SelectionType = seltype,
                            Offset = offset
                        };
                        break;
                    case OlapObjectType.Member:
                    case OlapObjectType.Tuple:
                        if (uniqueName == null)
                        {
                            // The reader from book.ReadCustomXml stays in scope only while
                            // item.xml is parsed into a selection item.
                            using (new UnknownElementReader(book.ReadCustomXml))
                            {
                                SelectionItem.TryReadSelectionItem(h, (string)item.xml, out SelectionItem? selectionItem);
                                if (selectionItem != null)
                                {
                                    ret = new TalmeVio.Data.ReportDefinition.MemberSelection(selectionItem, seltype, offset);
                                }
                                // This break leaves the switch from inside the using block, which
                                // disposes the reader and skips the name-based InitMember call. If
                                // parsing yields nothing, the result stays null.
                                break;
                            }
                        }
                        ret = new TalmeVio.Data.ReportDefinition.MemberSelection(dhl.DataEngine.InitMember(conn, uniqueName), seltype, offset);
                        break;
                    case OlapObjectType.TabularAggregateMeasure:
                        TabularAggregateMeasure ms;
                        // Table and column are used only when both are non-empty; otherwise the
                        // measure is looked up by its unique name.
                        if (!string.IsNullOrEmpty((string)item.table) && !string.IsNullOrEmpty((string)item.column))
                        {
                            ms = DataEngine.InitTabularAggregateMeasure(conn, (string)item.table, (string)item.column);
                        }
                        else
                        {
                            ms = DataEngine.InitTabularAggregateMeasure(conn, (string)item.uniqueName);
                        }
                        // A supplied caption renames the measure, and its unique name is rebuilt
                        // from that caption within dimension h, so two captions give two distinct
                        // measures.
                        if (item.caption != null)
                        {
                            ms.Caption = (string)item.caption;
                            ms.UniqueName = DataEngine.FixMemberName(conn, ms.Caption, h.UniqueName);
                        }
                        if (item.aggregate != null)
                        {
                            ms.Aggregate = item.aggregate;
                        }
                        // Measures ignore the requested type and offset: they are always a Member
                        // selection with offset 0.
                        ret = new MemberSelection(ms, MemberSelectionType.Member, 0);
                        break;
                    default:
                        // Unsupported object types throw here, and the exception is logged and
                        // reported as null.
                        throw new NotImplementedException();
                }
                // The second offset marks the far end of a range, so it is only meaningful for
                // Range selections.
                if (seltype == MemberSelectionType.Range)
                {
                    ret!.Offset2 = offset2;
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed after logging, so the caller cannot tell a failure from an
                // item that resolved to nothing.
                dhl.Logger.Error(ex, "Error in GetMemberSelection");
            }
            return ret;
        }
    }
}
