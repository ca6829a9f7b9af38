/*
 * Keeps workbook content pointing at the right hierarchies when connection updates change their
 * unique names. GetReportDetails takes a snapshot of connection id, provider id and unique name
 * for each qualifying report dimension. GetModifiedDetails pairs two such snapshots by connection
 * and provider id to find renames. UpdateWorkbook passes those renames to each Update method.
 * Those methods rewrite old unique names in place in session calculations, named ranges,
 * small-multiple charts, report links, linked and calculated members, and cell parameters. Each
 * item only uses changes for the connection it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    public class UpdateConnectionsController
    {
        public List<CustomReportDetails> GetReportDetails(Model.Workbook book, IEnumerable<Data.ReportDefinition.Report> reportObjects = null)
        {
            List<CustomReportDetails> resultList = new List<CustomReportDetails>();
            // Only connections whose type reports IsLordanor take part; if the workbook has none,
            // an empty list comes back without walking any report.
            if (!book.Connections.Any(CanHaveHierarchyMapping)) return resultList;
            
            // A null argument means every report object in the workbook.
            reportObjects = reportObjects ?? book.ReportObjects;

            foreach (Data.ReportDefinition.Report rep in reportObjects)
            {
                Connection conn = rep.Connection;
                if (!CanHaveHierarchyMapping(conn))
                    continue;

                int connectionId = conn.Id;

                foreach (Axis axis in rep.Axes)
                {
                    foreach (Dimension dim in axis.Dimensions)
                    {
                        // Dimensions with no provider id, or with ROLE:OTHER, are left out of the
                        // snapshot.
                        if (!CanHaveHierarchyMapping(conn, dim)) 
                            continue;

                        // The same connection, provider id and unique name seen on another report
                        // or axis is listed once. The same provider id with a different unique
                        // name gets its own entry.
                        if (resultList.Where(a => (a.ConnectionID == connectionId && a.ProviderId == dim.ProviderId && a.UniqueName == dim.UniqueName)).Any()) 
                            continue;

                        CustomReportDetails reportDetails = new CustomReportDetails
                        {
                            ConnectionID = connectionId,
                            ProviderId = dim.ProviderId,
                            UniqueName = dim.UniqueName
                        };

                        resultList.Add(reportDetails);
                    }
                }
            }

            return resultList;
        }

        public bool CanHaveHierarchyMapping(Connection conn)
        {
            return conn.Type.IsLordanor();
        }

        /// <summary>
        /// Rejects a null provider id, and ROLE:OTHER in any letter case on a connection passing
        /// IsLordanor. Every other dimension qualifies.
        /// </summary>
        public bool CanHaveHierarchyMapping(Connection conn, Data.ReportDefinition.Dimension dim)
        {
            if (dim.ProviderId == null)
                return false;

            if (conn.Type.IsLordanor() && String.Equals(dim.ProviderId, "ROLE:OTHER", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Each before-entry is matched to the first after-entry with the same connection id and
        /// provider id. A change is produced only when such an entry exists and its unique name
        /// differs. Example: before (3, P, [Geo]) and after (3, P, [Geo].[Region]) give a rename
        /// from [Geo] to [Geo].[Region]. If P is gone afterwards, nothing is produced.
        /// </summary>
        public List<HierarchyChangeDetails> GetModifiedDetails(List<CustomReportDetails> detailsBeforeUpdate, List<CustomReportDetails> detailsAfterUpdate)
        {
            List<HierarchyChangeDetails> resultList = new List<HierarchyChangeDetails>();

            foreach (CustomReportDetails details in detailsBeforeUpdate)
            {
                string update = detailsAfterUpdate.Where(a => (a.ConnectionID == details.ConnectionID && a.ProviderId == details.ProviderId)).FirstOrDefault()?.UniqueName;
                if  (update != null && details.UniqueName != update )
                {
                    HierarchyChangeDetails hierarchyChangeDetails = new HierarchyChangeDetails
                    {
                        ConnectionID = details.ConnectionID,
                        ProviderId = details.ProviderId,
                        OldUniqueName = details.UniqueName,
                        NewUniqueName = update
                    };

                    resultList.Add(hierarchyChangeDetails);
                }
            }

            return resultList;
        }

        public void UpdateWorkbook(List<HierarchyChangeDetails> hierarchyChanges, Model.Workbook book)
        {
            // Nothing is touched for an empty list; otherwise each workbook area is rewritten in
            // turn.
            if (hierarchyChanges.Count == 0) return;

            UpdateSessionCalculations(hierarchyChanges, book);
            UpdateNamedRanges(hierarchyChanges, book);
            UpdateDynamicCharts(hierarchyChanges, book);
            UpdateGridLinks(hierarchyChanges, book);
            UpdateGridCalculations(hierarchyChanges, book);
            UpdateParameters(hierarchyChanges, book);
        }

        public void UpdateSessionCalculations(List<HierarchyChangeDetails> hierarchyChanges, Model.Workbook book)
        {
            //Skip unnecessary code if there's no changes to be made
            if (hierarchyChanges.Count == 0) 
                return;

            foreach (SessionCalculationCollection col in book.SessionCalculations)
            {
                // Only changes on the collection's own connection apply to its members.
                var changesForConn = hierarchyChanges.Where(x => x.ConnectionID == col.ConnectionID);

                foreach (SessionMember sm in col.OfType<SessionMember>())
                {
                    foreach (var change in changesForConn)
                    {
                        // Plain substring replacement: every occurrence of the old name in the
                        // expression text is replaced, one change after another.
                        sm.Expression = sm.Expression.Replace(change.OldUniqueName, change.NewUniqueName);

                        // The parent name is rewritten only when the member's own hierarchy is the
                        // one being renamed.
                        if (sm.HierarchyUniqueName == change.OldUniqueName)
                        {
                            sm.HierarchyUniqueName = change.NewUniqueName;
                            if (!string.IsNullOrEmpty(sm.ParentUniqueName))
                                sm.ParentUniqueName = sm.ParentUniqueName.Replace(change.OldUniqueName, change.NewUniqueName);
                        }
                    }
                }
            }
        }

        public void UpdateNamedRanges(List<HierarchyChangeDetails> hierarchyChanges, Model.Workbook book)
        {
            //Skip unnecessary code if there's no changes to be made
            if (hierarchyChanges.Count == 0)
                return;

            // Every grid on every worksheet is visited. The connection id of each grid's report
            // selects which changes apply to it.
            foreach (var grid in book.Worksheets.SelectMany(ws => ws.Grids, (ws, grid) => grid))
            {
                foreach (var namedRange in grid.NamedRanges)
                {
                    // ToList copies the options, so a renamed member option is put back into the
                    // named range's own options; renaming an existing option changes the shared
                    // object.
                    var nrOptions = namedRange.Options.OfType<IVariable<string>>().ToList();
                    var optionsCount = nrOptions.Count();

                    for (int i = 0; i < optionsCount; i++)
                    {
                        // A copy of the option is built so a renamed value can be stored as a new
                        // object at the option's position.
                        StringVariable stringVariable = new StringVariable
                        {
                            Name = nrOptions[i].Name,
                            Value = nrOptions[i].Value
                        };


                        switch (namedRange.Type)
                        {
                            // For the member type, the values is a member unique name
                            case Grid.NamedRangeTypes.Member:
                                // The option value must equal an old unique name exactly. On a
                                // match, the copy with the new value replaces the original at the
                                // same index in the range's options.
                                string memUpdate = hierarchyChanges.Where(hc => (hc.ConnectionID == grid.Report.Connection.Id && hc.OldUniqueName == nrOptions[i].Value)).FirstOrDefault()?.NewUniqueName;

                                if (memUpdate != null)
                                {
                                    stringVariable.Value = memUpdate;
                                    namedRange.Options[namedRange.Options.IndexOf(nrOptions[i])] = stringVariable;
                                }

                                // The local list slot takes the copy whether or not a rename
                                // happened.
                                nrOptions[i] = stringVariable;

                                break;

                            // For the multidim types, the name is the dimension or hierarchy
                            case Grid.NamedRangeTypes.MultiDimMember:
                            case Grid.NamedRangeTypes.MultiDimProperty:
                            case Grid.NamedRangeTypes.MultiDimHierarchy:
                                // Multi-dimensional ranges are matched on the option name, not its
                                // value.
                                string multiDimUpdate = hierarchyChanges.Where(hc => (hc.ConnectionID == grid.Report.Connection.Id && hc.OldUniqueName == nrOptions[i].Name)).FirstOrDefault()?.NewUniqueName;

                                if (multiDimUpdate != null)
                                {
                                    // Renamed on the option object itself rather than replaced in
                                    // the range's list.
                                    nrOptions[i].Name = multiDimUpdate;
                                }

                                break;

                            default:
                                break;
                        }
                    }
                }
            }
        }

        public void UpdateDynamicCharts(List<HierarchyChangeDetails> hierarchyChanges, Model.Workbook book)
        {
            //Skip unnecessary code if there's no changes to be made
            if (hierarchyChanges.Count == 0)
                return;

            // Only small-multiple charts that have a report are visited, since the connection id
            // comes from that report.
            foreach (var sarCh in book.Worksheets.SelectMany(ws => ws.SmallMultipleCharts, (ws, chart) => new { ws, chart }).Where(a => a.chart.Report != null).Select(a => a.chart))
            {
                // Axes that AxisDefined rejects are skipped. On each defined axis, hierarchy
                // entries are renamed by exact match.
                foreach (var axis in sarCh.Axes.Where(a => SmallMultipleChart.AxisDefined(a)))
                {
                    var hierarchyCollection = axis.Hierarchies;

                    for (int i = 0; i < hierarchyCollection.Count; i++)
                    {
                        string update = hierarchyChanges.Where(hc => (hc.ConnectionID == sarCh.Report.Connection.Id && hc.OldUniqueName == hierarchyCollection[i])).FirstOrDefault()?.NewUniqueName;

                        if (update != null)
                        {
                            hierarchyCollection[i] = update;
                        }
                    }
                }

                // The XYZ hierarchy is renamed the same way, but only when it is set.
                if (!string.IsNullOrEmpty(sarCh.XYZHierarchy))
                {

                    string memUpdate = hierarchyChanges.Where(hc => (hc.ConnectionID == sarCh.Report.Connection.Id && hc.OldUniqueName == sarCh.XYZHierarchy)).FirstOrDefault()?.NewUniqueName;

                    if (memUpdate != null)
                    {
                        sarCh.XYZHierarchy = memUpdate;
                    }
                }

            }  
        }

        public void UpdateGridLinks(List<HierarchyChangeDetails> hierarchyChanges, Model.Workbook book)
        {
            //Skip unnecessary code if there's no changes to be made
            if (hierarchyChanges.Count == 0)
                return;

            foreach (var link in book.ReportLinks.OfType<ReportLink>())
            {
                // The connection comes from the linked report whose Guid equals the link's
                // SourceID. Links whose source report or connection is not found are skipped.
                int? connection = book.LinkedReports.FirstOrDefault(a => a.Guid == link.SourceID)?.Report?.Connection?.Id;

                if (!connection.HasValue) 
                    continue;

                foreach (ReportDimensionLink dlink in link.DimensionLinks)
                {
                    // Each dimension link is renamed only on an exact match of its unique name.
                    string update = hierarchyChanges.Where(hc => (hc.ConnectionID == connection && hc.OldUniqueName == dlink.UniqueName)).FirstOrDefault()?.NewUniqueName;

                    if (update != null)
                    {
                        dlink.UniqueName = update;
                    }
                }
            }
        }

        public void UpdateGridCalculations(List<HierarchyChangeDetails> hierarchyChanges, Model.Workbook book)
        {
            //Skip unnecessary code if there's no changes to be made
            if (hierarchyChanges.Count == 0)
                return;

            foreach (var rep in book.ReportObjects)
            {
                foreach (ILinkedMember lm in rep.LinkedMembers)
                {
                    // Linked dimensions are renamed on exact match. Null lists and null entries
                    // are skipped.
                    if (lm.LinkedDimensions != null)
                    {
                        for (int i = 0; i < lm.LinkedDimensions.Count; i++)
                        {
                            string lmDim = lm.LinkedDimensions[i];
                            if (lmDim != null)
                            {
                                string update = hierarchyChanges.Where(hc => (hc.ConnectionID == rep.Connection.Id && hc.OldUniqueName == lmDim)).FirstOrDefault()?.NewUniqueName;

                                if (update != null) lm.LinkedDimensions[i] = update;
                            }
                        }
                    }

                    if (lm.LinkedMembers != null)
                    {
                        for (int i = 0; i < lm.LinkedMembers.Count; i++)
                        {
                            string lmMember = lm.LinkedMembers[i];
                            if (lmMember != null)
                            {
                                foreach (var hierChange in hierarchyChanges.Where(hc => (hc.ConnectionID == rep.Connection.Id)))
                                {
                                    // Linked members match by prefix, the old name plus a dot:
                                    // with [Geo] renamed to [Geo].[Region], [Geo].[North] becomes
                                    // [Geo].[Region].[North]. Each change is tested against the
                                    // original text, so when several match, the last one's result
                                    // is kept.
                                    if (lmMember.StartsWith(hierChange.OldUniqueName + "."))
                                    {
                                        lm.LinkedMembers[i] = hierChange.NewUniqueName + lmMember.Substring(hierChange.OldUniqueName.Length);
                                    }
                                }
                            }
                        }
                    }

                    if (lm is ClientCalculatedMember ccMem && ccMem.Formula != null)
                    {
                        foreach (var hierChange in hierarchyChanges.Where(hc => (hc.ConnectionID == rep.Connection.Id)))
                        {
                            // Every occurrence of the old name followed by a dot is replaced.
                            // Changes apply one after another, so a later change sees the text
                            // earlier ones produced.
                            ccMem.Formula = ccMem.Formula.Replace(hierChange.OldUniqueName + ".", hierChange.NewUniqueName + ".");
                        }
                    }
                }
            }
        }

        public void UpdateParameters(List<HierarchyChangeDetails> hierarchyChanges, Model.Workbook book)
        {
            //Skip unnecessary code if there's no changes to be made
            if (hierarchyChanges.Count == 0)
                return;

            foreach(Parameter param in book.Parameters)
            {
                // Only cell parameters carry a connection and hierarchy; other parameter types are
                // left as they are.
                if (param is CellParameter cellParam)
                {
                    int cpConn = cellParam.ConnectionId;
                    string cpHier = cellParam.HierarchyUniqueName;

                    if (!string.IsNullOrEmpty(cpHier))
                    {
                        string update = hierarchyChanges.Where(hc => (hc.ConnectionID == cpConn && hc.OldUniqueName == cpHier)).FirstOrDefault()?.NewUniqueName;

                        if (update != null) cellParam.HierarchyUniqueName = update;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One dimension in a snapshot. Connection id and provider id are the key GetModifiedDetails
    /// matches on; UniqueName is the value compared.
    /// </summary>
    public class CustomReportDetails
    {   
        public int ConnectionID { get; set; }

        public string ProviderId { get; set; }

        public string UniqueName { get; set; }
    }

    /// <summary>
    /// A rename of one provider id's hierarchy on one connection, as produced by GetModifiedDetails
    /// and consumed by the Update methods.
    /// </summary>
    public class HierarchyChangeDetails
    {
        public int ConnectionID { get; set; }
        public string ProviderId { get; set; }
        public string OldUniqueName { get; set; }
        public string NewUniqueName { get; set; }
    }
}
