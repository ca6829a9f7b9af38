/*
 * Serves a multi-sheet print dialog through two request handlers. The first prepares the
 * workbook's report and returns, as JSON, the workbook's multisheet slicers, any selections
 * carried in the request, and two publication options. The second returns the child nodes of one
 * slicer's member tree on demand. Initialising the dialog rebuilds a copy of each multisheet
 * slicer into _dimensionSlicers and hands that collection to the slicer hierarchy controller. The
 * tree handler and the selection parsing both look slicers up in that collection, so they rely on
 * an earlier init call. Member trees are built on first request for each slicer Guid and then
 * reused from _slicerTrees.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using DimensionSlicerCollection = TalmeVio.Web.Mvc.Model.DimensionSlicerCollection;

namespace TalmeVio.Web.Site.ViewModel
{
    public class MultiPrintVueController : VueController
    {
        // This is a collection of DimensionSlicers tied to the current workbook.
        // It is rebuilt from the workbook's multisheet slicers when the dialog is invoked.
        DimensionSlicerCollection _dimensionSlicers;

        /// <summary>
        /// Receives the rebuilt slicer collection at the end of each GetSlicers call.
        /// </summary>
        SlicerHierarchyVueController _slicerHierCtrl;

        /// <summary>
        /// Cache of member trees keyed by slicer Guid. GetSlicerTree(Guid) adds each entry once and
        /// returns the cached tree on later requests.
        /// </summary>
        Dictionary<Guid, HierarchyTreeViewModel> _slicerTrees;

        public MultiPrintVueController(ApplicationContext ctx, IVueController ctrl, SlicerHierarchyVueController slicerHierCtrl) : base(ctx, ctrl)
        {
            _slicerHierCtrl = slicerHierCtrl;
            _dimensionSlicers = new DimensionSlicerCollection();

            _slicerTrees = new Dictionary<Guid, HierarchyTreeViewModel>();

            // Each handler passes the request parameters through and returns the method's JSON
            // string unchanged.
            Handlers.Add(@"/initmultiprintdialog", (args) =>
            {
                return InitMultiPrintDialog(args.parms);
            });

            Handlers.Add(@"/getslicertree", (args) =>
            {
                return GetSlicerTree(args.parms);
            });

            // The same instance that GetSlicers later fills with slicers is registered here as a
            // child controller.
            Controllers.Add(slicerHierCtrl);
        }

        string InitMultiPrintDialog(Dictionary<string, string> query)
        {
            // The workbook is resolved from the query through the parent controller, and the
            // result may be null.
            WebBook book = (WebBook)_ctrl.GetWorkbook(query);
            if (book != null)
                new WebRenderer(((VueController)_ctrl).Context) { Book = book }.PrepareReport(true);

            // Tell the browser which multisheet slicers the workbook has
            object slicerSelections = null;
            if (book != null)
            {
                // Must run before the anonymous object below is built, because GetSlicersJson and
                // GetSlicerSelectionsForSchedule both read _dimensionSlicers.
                GetSlicers(book);
                // Anonymous-type members are evaluated in order, so selections applied by
                // GetSlicerSelectionsForSchedule are in place before GetSlicersJson reads the
                // slicers.
                slicerSelections = new
                {
                    // This will be non null only if the request carries multisheet selections.
                    multiSheetSelections = query.ContainsKey("multiSheetSelections")
                        ? GetSlicerSelectionsForSchedule(query)
                        : null,
                    multiSheetSlicers = GetSlicersJson(book),
                    multisheetRules = new
                    {
                       UseMultiSheetSlicerToSheet = book.PublicationOptions.UseMultiSheetSlicerToSheet,
                       MultisheetNameOverride = book.PublicationOptions.MultisheetNameOverride
                    }
                    
                };
            }

            // With no workbook, slicerSelections stays null and the response is the JSON literal
            // null.
            return JsonConvert.SerializeObject(slicerSelections);
        }

        void GetSlicers(WebBook book)
        {
            // Cleared first so the collection holds only the slicers of the workbook from this
            // request.
            _dimensionSlicers.Clear();

            // Those slicers in the workbook that are defined as multisheet slicers
            foreach (DimensionSlicer s in book.MultisheetDimensionSlicers.OrderBy(s => s.Order))
            {

                // A new slicer is populated from the source slicer's Xml inside an
                // UnknownElementReader scope built with book.ReadCustomXml.
                DimensionSlicer newSlicer = new DimensionSlicer();

                using (new TalmeVio.Xml.Serialization.UnknownElementReader(book.ReadCustomXml))
                {
                    newSlicer.Xml = s.Xml;
                }

                // The output range is reset on the new slicer.
                newSlicer.OutputRange = null;

                // The session ID is carried over only when both the new slicer and the source have
                // a report connection.
                if(newSlicer.Report?.Connection != null)
                {
                    if (s.Report?.Connection != null)
                    {
                        newSlicer.Report.Connection.SessionID = s.Report.Connection.SessionID;
                    }                    
                }

                // Cube slicers rebuild their report and table-query slicers rebuild their query;
                // other data source types skip this step.
                switch (newSlicer.DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        dhl.DataEngine.RebuildReport(newSlicer.Report);
                        break;

                    case DataSourceTypes.TableQuery:
                        dhl.DataEngine.RebuildQuery(newSlicer.Query);
                        break;
                }

                DimensionSliceBuilder b = new DimensionSliceBuilder(newSlicer, dhl.DataEngine, book);

                bool hasChangedMembers = false;
                // The changed-members flag is discarded. The properties that follow are assigned
                // after RebuildMembers, so they keep the source slicer's values whatever the
                // rebuild set.
                b.RebuildMembers(out hasChangedMembers, false);
                newSlicer.RetrievedMembersChangedLastRender = s.RetrievedMembersChangedLastRender;
                newSlicer.RetrievedNodes = s.RetrievedNodes;
                newSlicer.HierarchyLevelCount = s.HierarchyLevelCount;
                newSlicer.MembersSelectedCaptions = s.MembersSelectedCaptions;
                newSlicer.ShowSelectAll = s.ShowSelectAll;
                _dimensionSlicers.Add(newSlicer);
            }

            _slicerHierCtrl.SetSlicers(_dimensionSlicers);                
        }

        object GetSlicersJson(WebBook book)
        {
            // The list is typed as object, so Add goes through dynamic dispatch. One entry is
            // added per slicer, in collection order.
            object slicers = new List<object>();

            foreach (DimensionSlicer s in _dimensionSlicers)
            {
                ((dynamic)slicers).Add(GetSlicerJson(s, book));
            }

            return slicers;
        }

        /// <summary>
        /// When overrideSelection is given, selectedMembers becomes a one-element array holding it
        /// instead of the slicer's own selection.
        /// </summary>
        dynamic GetSlicerJson(DimensionSlicer s, WebBook book, object overrideSelection = null)
        {
            var bldr = new DimensionSliceBuilder(s, dhl.DataEngine, book);
            var title = bldr.GetTitle();

            // Defaults to a resource string. It is replaced by the name of the first worksheet
            // whose DimensionSlicers contains a slicer with the same Guid.
            string worksheetName = TextResources.GetString("mnuToggleWorkbookSlicers");
            foreach (var sheet in book.Worksheets)
            {
                var slicerOnSheet = sheet.DimensionSlicers.Find((slicer) => { return slicer.Guid.Equals(s.Guid); });
                if (slicerOnSheet != null)
                {
                    worksheetName = sheet.Name;
                    break;
                }
            }

            // When Report is null, dimension is null; conId is then null too through the
            // conditional access.
            return new
            {
                id = s.Guid.ToString(),
                conId = s.Report?.Connection.Id,
                title = s.Name,
                caption = title,
                dimension = s.Report == null ? null : new { id = s.SlicerDimension.UniqueName, caption = s.SlicerDimension.Caption, olapType = OlapObjectType.Hierarchy, imageType = OlapObjectImageType.HierarchyUser },
                slicerType = s.SlicerType.ToString(),
                retrievedMembers = s.RetrievedMembers.Select(m => new { id = m.UniqueName, caption = m.Caption, olapType = OlapObjectType.Member, imageType = OlapObjectImageType.Member }),
                selectedMembers = overrideSelection != null ? new[] { overrideSelection } : ((TalmeVio.Extensions.ISlicer)s).SelectedMembers.Select(m => new { id = m.UniqueName, caption = m.Caption, olapType = OlapObjectType.Member, imageType = OlapObjectImageType.Member }).ToArray(),
                showSelectAll = s.ShowSelectAll,
                showAllItem = s.ShowAllItem,
                worksheetName = worksheetName
            };
        }

        /// <summary>
        /// The query must contain both "id" and "parent", or the indexer throws. An id that is not
        /// a Guid yields an empty JSON array.
        /// </summary>
        string GetSlicerTree(Dictionary<string, string> query)
        {
            string id = query["id"];
            string parent = query["parent"];

            var jsonChildNodes = new List<object>();

            if (Guid.TryParse(id, out var slicerGuid))
            {
                // Unlike the selection code, this lookup indexes the collection by Guid directly.
                var s = _dimensionSlicers[slicerGuid] as DimensionSlicer;
                var tree = GetSlicerTree(slicerGuid);

                IEnumerable<OlapNodeViewModel> children = null;

                // Searches the cached tree for the node whose UniqueName equals parent. If no node
                // matches, the response stays an empty array.
                var branch = HierarchyVueController.FindParentOlapNode((n) => { return n.UniqueName == parent; }, tree.Children);

                if (branch != null)
                {
                    // Children are loaded on demand, and only OlapNodeViewModel entries are kept.
                    branch.LoadChildren();
                    children = branch.Children.OfType<OlapNodeViewModel>();
                }

                if (children != null)
                {
                    foreach (var node in children)
                    {
                        // Each child is converted using the slicer's report connection.
                        jsonChildNodes.Add(HierarchyVueController.CreateJsonNode(dhl.DataEngine, s.Report.Connection, node, null));
                    }
                }
            }

            return JsonConvert.SerializeObject(jsonChildNodes);
        }

        /// <summary>
        /// The tree's top-level nodes are the slicer's retrieved members, in retrieval order, each
        /// wrapped as a Member node on the slicer's connection.
        /// </summary>
        HierarchyTreeViewModel GetSlicerTree(Guid slicerGuid)
        {
            if (_slicerTrees.ContainsKey(slicerGuid))
            {
                return _slicerTrees[slicerGuid];
            }

            var s = _dimensionSlicers[slicerGuid] as DimensionSlicer;
            var conn = s.Report.Connection;
            var inUseMembers = s.RetrievedMembers.Select((mem) => { return mem.UniqueName; }).ToList();
            
            var tree = new HierarchyTreeViewModel();
            tree.SetOlapContext(conn, s.SlicerDimension.UniqueName);
            // Any existing children are removed so the top level consists only of the retrieved
            // members added below.
            tree.Children.Clear();

            foreach (var mem in inUseMembers)
            {
                var node = new OlapNodeViewModel(dhl, conn, OlapObjectType.Member, mem);
                tree.Children.Add(node);
            }

            _slicerTrees.Add(slicerGuid, tree);

            return tree;
        }

        /// <summary>
        /// Two encodings are accepted. The custom form is a list of Guid-to-member maps, and each
        /// map becomes a numbered set. For example, two maps give ids 1 and 2, with captions made
        /// from the "memSetSet" text plus " 1" and " 2".
        /// </summary>
        object GetSlicerSelectionsForSchedule(Dictionary<string, string> query)
        {
            string multiSheetSelections = query["multiSheetSelections"];

            List<object> success = new List<object>();

            WebBook book = (WebBook)_ctrl.GetWorkbook(query);

            // Inside each set, a Guid with no matching slicer is skipped. A matched slicer
            // contributes its full JSON with the chosen member, captioned by MEMBER_CAPTION, as
            // its only selection.
            if (Dispatcher.TryGetCustomMultiSheetMembers(multiSheetSelections, out List<Dictionary<Guid, string>> multisheetMembers))
            {
                for (int i = 0; i < multisheetMembers.Count; i++)
                {
                    var set = multisheetMembers[i];

                    List<object> memberList = new List<object>();

                    foreach (var selection in set)
                    {
                        var slicer = _dimensionSlicers.FirstOrDefault(s => s.Guid.Equals(selection.Key)) as DimensionSlicer;
                        if (slicer != null)
                        {
                            var memberCaption = dhl.DataEngine.GetMemberProp(slicer.Report.Connection, selection.Value, @"MEMBER_CAPTION");
                            var mem = new { id = selection.Value, caption = memberCaption, olapType = OlapObjectType.Member, imageType = OlapObjectImageType.Member };
                            memberList.Add(GetSlicerJson(slicer, book, mem));
                        }
                    }

                    var setToUpdate = new
                    {
                        id = i + 1,
                        caption = TextResources.GetString("memSetSet") + " " + (i + 1).ToString(),
                        members = memberList
                    };

                    ((dynamic)success).Add(setToUpdate);
                }
            }
            // Apply the member selections to the matching multisheet slicers
            else if (Dispatcher.TryGetMultisheetMembers(multiSheetSelections, out Dictionary<Guid, List<string>> memberSets))
            {
                // In this form the member lists are applied to the matching slicers rather than
                // returned, and unknown Guids are ignored.
                foreach (var item in memberSets)
                {
                    var slicer = _dimensionSlicers.FirstOrDefault(s => s.Guid.Equals(item.Key)) as DimensionSlicer;

                    if (slicer != null)
                    {
                        slicer.SetMembersSelected(item.Value);
                    }

                }
            }

            // Non-empty only in the custom form. The other form, or unparseable input, returns an
            // empty list.
            return success;
        }
    }
}
