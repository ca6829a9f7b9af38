/*
 * Keeps a workbook's custom member-selection links in step with what a report currently
 * references. Each update gathers the GUIDs of slicers and source reports that drive the report
 * now, adds a link for each, and removes existing links to the report whose source is no longer
 * referenced. The public entry point picks a path by data source. A report definition walks its
 * dimensions' member selections and, for cube connections, its slicer variables, keyed by
 * dimension unique name. A tabular report works column by column, and SQL and OData queries
 * collect slicer GUIDs from parameters or filter columns, with two nested iterators gathering
 * objects during the walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    public class ReportLinkController
    {
        /// <summary>
        /// The workbook whose ReportLinks collection every update reads and rewrites; set once in
        /// the constructor and shared by all methods.
        /// </summary>
        private Workbook workbook;

        public ReportLinkController( Workbook wb )
        {
            workbook = wb;
        }

        /// <summary>
        /// dso.Report is tested before dso.Query, so a data-sourced object with both set follows
        /// the report-definition path. The query types are tried in this order, and a query of any
        /// other type returns without changing any link.
        /// </summary>
        public void UpdateCustomSelectionLinks( ILinkedReport report )
        {
            if ( report is IDataSourcedObject dso )
            {
                if ( dso.Report != null )
                {
                    UpdateCustomSelectionLinks( report, dso.Report );
                    return;
                }

                if ( dso.Query is Data.ReportDefinition.Report olapReport )
                {
                    UpdateCustomSelectionLinks( report, olapReport );
                    return;
                }

                if ( dso.Query is TabularReport tabularReport )
                {
                    UpdateCustomSelectionLinks( report, tabularReport );
                    return;
                }

                if ( dso.Query is SqlQuery sqlQuery2 )
                {
                    UpdateCustomSelectionLinks( report, sqlQuery2 );
                    return;
                }

                if ( dso.Query is ODataQuery odataQuery )
                {
                    UpdateCustomSelectionLinks( report, odataQuery );
                    return;
                }

                return;
            }

            // Objects that are not IDataSourcedObject are reconciled against their own Report.
            UpdateCustomSelectionLinks( report, report.Report );
        }

        /// <summary>
        /// Builds two maps from a dimension unique name (or, for slicer variables, a variable name)
        /// to source GUIDs: what the report references now, and existing links to drop. The
        /// workbook's links are changed only after the scan of existing links has finished.
        /// </summary>
        private void UpdateCustomSelectionLinks( ILinkedReport report, Data.ReportDefinition.Report rep )
        {
            Dictionary<string, HashSet<Guid>> SourceGuidsToAdd = new Dictionary<string, HashSet<Guid>>();
            Dictionary<string, HashSet<Guid>> SourceGuidsToRemove = new Dictionary<string, HashSet<Guid>>();
            CustomLinkReportObjectIterator obI = new CustomLinkReportObjectIterator( rep );
            obI.FindObjects(ReportObjectIterator.ObjectTypes.Dimension);
            foreach ( Dimension dim in obI.Dimensions )
            {
                foreach ( MemberSet ms in dim.MemberSets )
                {
                    foreach ( MemberSelection sel in ms.MemberSelections )
                    {
                        UpdateSelectionItemLinks( SourceGuidsToAdd, dim.UniqueName, sel.Item );
                    }
                }
            }

            // Slicer variables are keyed by variable name, and Value2 is checked as well when
            // present, so a variable bound to two slicers yields two GUIDs under one key.
            if ( rep.Connection.Type == Data.ConnectionType.Cube )
            {
                foreach ( var variable in rep.Connection.Variables )
                {
                    UpdateVariableSlicerLinks( SourceGuidsToAdd, variable.Name, variable.Value );
                    if ( variable.Value2 != null )
                        UpdateVariableSlicerLinks( SourceGuidsToAdd, variable.Name, variable.Value2 );
                }
            }

            // Get all the links in the book that point to this report
            foreach ( ReportLink rl in workbook.ReportLinks.OfType<ReportLink>() )
            {
                if ( rl.DestinationID == report.Guid ) //report object links us, update the dimension links that are member selections
                {
                    foreach ( ReportDimensionLink dimLink in rl.DimensionLinks )
                    {
                        if ( dimLink.LinkType == ReportObjectLinkItemType.MemberSelections )
                        {
                            // A member-selection link survives only when its source is in the set
                            // gathered for the same dimension name; e.g. a link from slicer S on
                            // [Product] is removed when S was found only under [Date].
                            if ( !SourceGuidsToAdd.TryGetValue( dimLink.UniqueName, out var dimGuids ) || !dimGuids.Contains( rl.SourceID ) )
                            {
                                CheckAndAddGuid( SourceGuidsToRemove, dimLink.UniqueName, rl.SourceID );
                            }
                        }
                    }
                }
            }

            //Store any custom links
            foreach ( var item in SourceGuidsToAdd )
            {
                foreach ( var slicerGuid in item.Value )
                {
                    // Adds are issued for every referenced source, including sources that already
                    // have a link.
                    workbook.ReportLinks.AddCustomMemberSelectionLink( slicerGuid, report.Guid, item.Key );
                }
            }

            foreach ( var item in SourceGuidsToRemove )
            {
                foreach ( var slicerGuid in item.Value )
                {
                    workbook.ReportLinks.RemoveCustomMemberSelectionLink( slicerGuid, report.Guid, item.Key );
                }
            }
        }

        /// <summary>
        /// Only DimensionSlicerVariable values with a non-null Slicer contribute; other variable
        /// kinds and unbound slicers add nothing.
        /// </summary>
        private void UpdateVariableSlicerLinks( Dictionary<string, HashSet<Guid>> sourceGuidsToAdd, string name, IVariable value )
        {
            if ( value is DimensionSlicerVariable )
            {
                DimensionSlicerVariable dlv = value as DimensionSlicerVariable;
                if ( dlv.Slicer != null )
                    CheckAndAddGuid( sourceGuidsToAdd, name, dlv.Slicer.Guid );
            }
        }

        /// <summary>
        /// The type tests run in this order and only the first matching branch contributes. A
        /// RankCalculatedMember recurses through CheckTuple into the tuple it ranks by, and those
        /// nested selections are keyed by the tuple's own dimension names rather than by dim.
        /// </summary>
        private void UpdateSelectionItemLinks( Dictionary<string, HashSet<Guid>> SourceGuidsToAdd, string dim, SelectionItem selItem )
        {
            if ( selItem is DashboardSelectionItem )
            {
                foreach ( ILinkedReport sourceReport in ((DashboardSelectionItem) selItem).DrivingReports )
                {
                    CheckAndAddGuid( SourceGuidsToAdd, dim, sourceReport.Guid );
                }
            }
            else if ( selItem is IGuidObjectSelectionItem )
            {
                IGuidObjectSelectionItem gosi = (IGuidObjectSelectionItem) selItem;
                // The recorded GUID is gosi.Guid, gated on Object being set; an item with no bound
                // object adds nothing.
                if ( gosi.Object != null )
                {                   
                        CheckAndAddGuid( SourceGuidsToAdd, dim, gosi.Guid );
                }
            }
            else if ( selItem is ActiveCellSelectionItem )
            {
                ActiveCellSelectionItem aci = (ActiveCellSelectionItem) selItem;
                // SrcGrid is added with no null or empty check.
                CheckAndAddGuid( SourceGuidsToAdd, dim, aci.SrcGrid );
            }
            else if ( selItem is RankCalculatedMember )
            {
                RankCalculatedMember cm = (RankCalculatedMember)selItem;
                CheckTuple( SourceGuidsToAdd, cm.RankBy );
            }
        }

        /// <summary>
        /// Pairs each selection with the dimension name at the same index, so Dimensionality needs
        /// at least Selections.Count entries; a null Dimensionality skips the whole tuple.
        /// </summary>
        private void CheckTuple( Dictionary<string, HashSet<Guid>> SourceGuidsToAdd, Data.ReportDefinition.Tuple tup )
        {
            if ( tup.Dimensionality == null )
                return;

            for ( int dim = 0; dim < tup.Selections.Count; ++dim )
            {
                UpdateSelectionItemLinks( SourceGuidsToAdd, tup.Dimensionality[dim], tup.Selections[dim] );
            }
        }

        /// <summary>
        /// Get-or-create of the per-key set: adding ("[Date]", g1) twice leaves a single g1 under
        /// [Date], so repeated references never yield duplicate adds from this map.
        /// </summary>
        private void CheckAndAddGuid( Dictionary<string, HashSet<Guid>> dict, string dimUN, Guid guid )
        {
            if ( !dict.TryGetValue( dimUN, out var guids ) )
            {
                guids = new HashSet<Guid>();
                dict.Add( dimUN, guids );
            }

            guids.Add( guid );
        }

        /// <summary>
        /// Removes links in both directions, whether the report drives other objects or is driven
        /// by them.
        /// </summary>
        public void DeleteLinkedReport( ILinkedReport report )
        {
            workbook.ReportLinks.RemoveAll( link => link.SourceID == report.Guid || link.DestinationID == report.Guid );
        }

        /// <summary>
        /// Where columns are processed before select columns; a MemberColumn present in both
        /// collections is reconciled twice.
        /// </summary>
        private void UpdateCustomSelectionLinks( ILinkedReport report, TabularReport rep )
        {
            UpdateCustomSelectionLinks( report, rep, rep.WhereColumns );
            UpdateCustomSelectionLinks( report, rep, rep.SelectColumns );
        }

        private void UpdateCustomSelectionLinks( ILinkedReport report, TabularReport rep, ColumnCollection cols )
        {
            foreach ( Column col in cols )
            {
                // Only MemberColumn entries are reconciled; other column kinds are skipped.
                if ( col is MemberColumn mc )
                {
                    UpdateCustomSelectionLinks( report, rep, mc );
                }
            }
        }

        /// <summary>
        /// Reconciles links for a single column. The iterator appends matching slicer GUIDs
        /// straight into SourceGuidsToAdd, which it holds by reference, so FindObjects must run
        /// before the link scan reads that list.
        /// </summary>
        public void UpdateCustomSelectionLinks( ILinkedReport report, TabularReport rep, MemberColumn column )
        {
            List<Guid> SourceGuidsToAdd = new List<Guid>();
            List<Guid> SourceGuidsToRemove = new List<Guid>();

            CustomLinkTabularObjectIterator obI = new CustomLinkTabularObjectIterator( rep, SourceGuidsToAdd, column );
            obI.FindObjects();
            foreach ( TabularLink tl in workbook.ReportLinks.OfType<TabularLink>() )
            {
                if ( tl.DestinationID == report.Guid )
                {
                    // A TabularLink to this report is queued for removal only when its source was
                    // not found in a filter on this column and it has a member-selection column
                    // link matching the column; links that concern only other columns are left
                    // alone.
                    bool sourceGuidFoundInSlicer = false;
                    if ( SourceGuidsToAdd.Contains( tl.SourceID ) )
                    {
                        sourceGuidFoundInSlicer = true;
                    }

                    //if not found add to 'to Remove'
                    foreach ( TabularColumnLink col in tl.ColumnLinks )
                    {
                        if ( col.LinkType == ReportObjectLinkItemType.MemberSelections && col.IsMatch( column ) && !sourceGuidFoundInSlicer )
                        {
                            SourceGuidsToRemove.Add( tl.SourceID );
                        }
                    }
                }
            }

            foreach ( var slicerGuid in SourceGuidsToAdd )
            {
                workbook.ReportLinks.AddCustomMemberSelectionLink( slicerGuid, report.Guid, column );
            }

            foreach ( var slicerGuid in SourceGuidsToRemove )
            {
                workbook.ReportLinks.RemoveCustomMemberSelectionLink( slicerGuid, report.Guid, column );
            }
        }

        /// <summary>
        /// Slicer GUIDs come from filter column values; the Contains check keeps the list distinct
        /// because it is a List rather than a set.
        /// </summary>
        private void UpdateCustomSelectionLinks( ILinkedReport report, ODataQuery odataQuery )
        {
            List<Guid> SourceGuidsToAdd = new List<Guid>();
            List<Guid> SourceGuidsToRemove = new List<Guid>();
            
            foreach( var filterColumn in odataQuery.FilterColumns )
            {
                if( filterColumn.Value is DimensionSlicerVariable dsv && dsv.Slicer != null && !SourceGuidsToAdd.Contains(dsv.Slicer.Guid) )
                    SourceGuidsToAdd.Add(dsv.Slicer.Guid);
            }

            UpdateWorkbookLinks( report, SourceGuidsToAdd, SourceGuidsToRemove );
        }

        /// <summary>
        /// Reconciles against SqlQueryLink entries only, for both the SQL and OData paths. Any such
        /// link to the report whose source is not in SourceGuidsToAdd is appended to the caller's
        /// removal list; adds and removes are then applied without a dimension or column key.
        /// </summary>
        private void UpdateWorkbookLinks( ILinkedReport report, List<Guid> SourceGuidsToAdd, List<Guid> SourceGuidsToRemove )
        {
            //Cleanup existing original source mappings
            foreach( SqlQueryLink sqll in workbook.ReportLinks.OfType<SqlQueryLink>() )
            {
                if ( sqll.DestinationID == report.Guid && !SourceGuidsToAdd.Contains( sqll.SourceID ) )
                {
                    SourceGuidsToRemove.Add( sqll.SourceID );
                }
            }

            //Store any custom links
            foreach( var slicerGuid in SourceGuidsToAdd)
            {
                workbook.ReportLinks.AddCustomMemberSelectionLink( slicerGuid, report.Guid );
            }

            foreach( var slicerGuid in SourceGuidsToRemove )
            {
                workbook.ReportLinks.RemoveCustomMemberSelectionLink( slicerGuid, report.Guid );
            }
        }

        private void UpdateCustomSelectionLinks( ILinkedReport report, SqlQuery sqlQuery )
        {
            List<Guid> SourceGuidsToAdd = new List<Guid>();
            List<Guid> SourceGuidsToRemove = new List<Guid>();
            
            // Same collection as the OData path, reading each parameter's Variable instead of a
            // filter value.
            foreach( var param in sqlQuery.Parameters )
            {
                if( param.Variable is DimensionSlicerVariable dsv && dsv.Slicer != null && !SourceGuidsToAdd.Contains(dsv.Slicer.Guid) )
                    SourceGuidsToAdd.Add(dsv.Slicer.Guid);
            }

            UpdateWorkbookLinks( report, SourceGuidsToAdd, SourceGuidsToRemove );
        }

        /// <summary>
        /// Records every Dimension the base iterator reports, in visit order, so the caller can
        /// walk member sets after FindObjects returns.
        /// </summary>
        private class CustomLinkReportObjectIterator : ReportObjectIterator
        {
            internal List<Dimension> Dimensions { get; private set; }

            public CustomLinkReportObjectIterator( Data.ReportDefinition.Report rep )
                : base( rep )
            {
                Dimensions = new List<Dimension>();
            }

            protected override void OnDimension( Dimension dim )
            {
                Dimensions.Add( dim );
            }
        }

        /// <summary>
        /// Collects slicer GUIDs from filter items that belong to the target column. The base
        /// iterator reports columns through OnColumn and filter items through the OnFilterItem
        /// overloads; each item is checked against whichever column was reported last.
        /// </summary>
        private class CustomLinkTabularObjectIterator : TabularReportObjectIterator
        {
            /// <summary>
            /// The caller's own list, filled in place, so results are visible to the caller without
            /// a return value.
            /// </summary>
            internal List<Guid> Guids { get; private set; }
            internal MemberColumn FilterColumn { get; private set; }

            /// <summary>
            /// Last column passed to OnColumn; null when that column is not a MemberColumn, which
            /// makes OnVariable ignore its filter items.
            /// </summary>
            private MemberColumn _currentColumn = null;

            internal CustomLinkTabularObjectIterator( TabularReport rep, List<Guid> guids, MemberColumn column )
                : base( rep )
            {
                Guids = guids;
                FilterColumn = column;
            }

            protected override void OnColumn( Column column )
            {
                _currentColumn = column as MemberColumn;
            }

            /// <summary>
            /// Every overload, array or single-value, forwards its value to OnVariable; only the
            /// variable matters, not the item's data type.
            /// </summary>
            protected override void OnFilterItem(StringArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(BoolArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(DateTimeArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(DoubleArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(IntArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(BoolNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(DateTimeNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(DoubleNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(IntNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(StringFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(BoolFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(DateTimeFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(DoubleFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(IntFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(BoolNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(DateTimeNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(DoubleNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(IntNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            /// <summary>
            /// A column matches only when table name, column name and exact runtime type all equal
            /// FilterColumn's; a column of a derived type does not match. Slicer GUIDs already in
            /// Guids are skipped, keeping the shared list distinct.
            /// </summary>
            private void OnVariable(IVariable v)
            {
                if (_currentColumn != null &&
                    _currentColumn.TableName == FilterColumn.TableName &&
                    _currentColumn.ColumnName == FilterColumn.ColumnName &&
                    _currentColumn.GetType() == FilterColumn.GetType() &&
                    v is DimensionSlicerVariable dlv)
                {
                    DimensionSlicer slicer = dlv.Slicer;
                    if (slicer != null && !Guids.Contains(slicer.Guid))
                    {
                        Guids.Add(slicer.Guid);
                    }
                }
            }
        }
    }
}
