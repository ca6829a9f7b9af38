/*
 * Holds a dashboard's layout model: its items, colour categories, layout targets, and a
 * newest-first list of activated items used to pass member selections between items that share a
 * category. GetTarget chooses a target by override description, or by orientation and diagonal
 * size range. When an item is zoomed, it swaps in a generated target with ID -1 whose per-item
 * configs hide every item except the zoomed one. WriteXml strips that generated target before
 * saving. ReadXml resolves the saved activated-item guids against Items only after the whole
 * element is read. GetActiveMembers walks the activated list and returns the first non-empty
 * member selection found on a hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Resources;
using TalmeVio.Extensions;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using System.Drawing.Imaging;
using TalmeVio.Logging;
using TalmeVio.Collections;
using System.ComponentModel;
using System.Reflection;

namespace TalmeVio.Model
{
	public class Dashboard : SerialisableObject, IGuidObject
	{		
        /// <summary>
        /// A new dashboard starts with four categories described by their colour names, and one
        /// landscape target with ID 1 and description "(Default)", a 10 by 10 grid and a lower
        /// range of 0.
        /// </summary>
        public Dashboard()
        {
			Guid = Guid.NewGuid();
			// The list exists from construction, so ControlActivated and GetActiveMembers need no
			// null check before ReadXml runs; ReadXml replaces it with a freshly built list.
			_activatedControls = new List<DashboardItem>();
            AutoAssignCategories = true;
            Categories = new DashboardCategories();
            Color[] colours = { Color.Red, Color.Green, Color.Blue, Color.Orange };
            foreach (var col in colours)
            {
                DashboardCategory cat = new DashboardCategory();
                cat.Color = col;
                cat.Description = col.Name;
                Categories.Add(cat);
            }
            Items = new DashboardItemCollection();
            Targets = new DashboardTargetCollection()
            { 
                new DashboardTarget(1, "(Default)")
                {
                    Rows = 10,
                    Columns = 10,
                    LowerRange = 0,
                    IsLandscape = true,
                }
            };
        }

        public Guid Guid { get; set; }

        public bool AutoAssignCategories { get; set; }

        public DashboardCategories Categories { get; private set; }

        public DashboardItemCollection Items { get; private set; }

        public string OverideTarget { get; set; }

        public DashboardTargetCollection Targets { get; private set; }

        public Color BackColour { get; set; }

        public SizeF CurrentSize { get; set; }

        public Guid ZoomedItemGuid { get; set; }

        public DashboardItem ZoomedItem
        {
            get
            {
                // Guid.Empty is the "nothing zoomed" marker; any other value is looked up in Items
                // by guid.
                return ZoomedItemGuid == Guid.Empty ? null : Items[ZoomedItemGuid];
            }
        }

        public int ActiveTargetID { get; set; }

        public DashboardTarget GetTarget(double diagonalsize, bool isLandscape)
        {
            // The normal target is resolved even when zooming, because GetSingleItemTarget copies
            // each item's title and footer flags from its config for that target.
            DashboardTarget result = GetTargetImpl(diagonalsize, isLandscape);
            var zi = ZoomedItem;
            if (zi is not null)
            {
                return GetSingleItemTarget(zi, result);
            }
            return result;
        }

        private DashboardTarget GetTargetImpl(double diagonalsize, bool isLandscape)
        {
            List<DashboardTarget> targets = new List<DashboardTarget>();
            // The override matches a description exactly, or by prefix when it ends in '*'. For
            // example, "Tablet*" matches "Tablet Small" and "Tablet Large". A single match is
            // returned at once, ignoring orientation and size. Several matches go on to size-based
            // selection among themselves only. No match falls back to all targets.
            if (!OverideTarget.IsNullOrEmpty())
            {
                targets.AddRange(Targets.Where(t => t.Description == OverideTarget || (OverideTarget.EndsWith("*") && t.Description != null && t.Description.StartsWith(OverideTarget.TrimEnd(new char[] { '*' })))));
                if (targets.Count == 1)
                {
                    return targets.First();
                }
                else if (targets.Count == 0)
                {
                    targets.AddRange(Targets);
                }
            }
            else
            {
                targets.AddRange(Targets);
            }
            // The generated single-item target must never win size-based selection, so it is
            // dropped from the candidates here.
            targets.RemoveAll(t => t.TargetID == -1);
            // Bounds are exclusive and a null bound is open. Candidates of the right orientation
            // are ordered by specificity. For example, at diagonal 10 in landscape, a target with
            // range 8 to 12 (specificity 2) beats the default with lower bound 0 (specificity 0).
            // Ties keep collection order because OrderByDescending is stable. At diagonal 0 the
            // default target fails 0 > 0, so the fallbacks apply: first the first target of that
            // orientation, then the first target of any orientation.
            return targets.Where(t =>
                t.IsLandscape == isLandscape &&
                (t.LowerRange == null || diagonalsize > t.LowerRange) &&
                (t.UpperRange == null || diagonalsize < t.UpperRange))
                .OrderByDescending(GetSpecificity).FirstOrDefault()
                    ?? targets.FirstOrDefault(t => t.IsLandscape == isLandscape)
                        ?? targets.FirstOrDefault();
        }

        /// <summary>
        /// The -1 target is created once and kept in Targets: one column, two rows, with row 0
        /// given a FixedRows entry of 20. Each item gets a -1 config at column 0, row 1 if it lacks
        /// one. Every call then refreshes all items: only the zoomed item is visible, and title and
        /// footer flags come from the item's config for the normal target, or false when it has
        /// none.
        /// </summary>
        private DashboardTarget GetSingleItemTarget(DashboardItem singleItem, DashboardTarget nonZoomed)
        {
            DashboardTarget singleTgt = Targets.FirstOrDefault(t => t.TargetID == -1);

            if (singleTgt is null)
            {
                singleTgt = new DashboardTarget()
                {
                    TargetID = -1,
                    Columns = 1,
                    Rows = 2,
                    ViewedColumns = 0,
                    ViewedRows = 0,
                };
                singleTgt.FixedRows.Add(0, 20);
                Targets.Add(singleTgt);
            }

            foreach (var item in Items)
            {
                var singleConfig = item.Configs.FirstOrDefault(c => c.TargetID == singleTgt.TargetID);
                var nonZoomedConfig = item.Configs.FirstOrDefault(c => c.TargetID == nonZoomed.TargetID);
                if (singleConfig is null)
                {
                    singleConfig = new DashboardItemConfig()
                    {
                        TargetID = singleTgt.TargetID,
                        BorderThickness = 1.5,
                        BorderColour = Color.Silver,
                        IsUndefined = true,
                        Column = 0,
                        Row = 1,
                        ColumnSpan = 1,
                        RowSpan = 1,
                        DisplayZoomControls = true,
                    };
                    item.Configs.Add(singleConfig);
                }
                bool isVisible = item.Guid == singleItem.Guid;
                singleConfig.Hidden = !isVisible;
                singleConfig.ShowTitle = nonZoomedConfig?.ShowTitle ?? false;
                singleConfig.ShowFooter = nonZoomedConfig?.ShowFooter ?? false;
            }
            return singleTgt;
        }

        private static int GetSpecificity(DashboardTarget target)
        {
            // A positive lower bound adds 1 and any upper bound adds 1. For example, range 0 to 15
            // scores 1, range 7 to 15 scores 2, and a target with no bounds scores 0.
            int specificity = 0;
            if (target.LowerRange.HasValue)
            {
                if (target.LowerRange.Value > 0)
                    specificity++;
            }
            if (target.UpperRange.HasValue)
            {
                specificity++;
            }

            return specificity;
        }

        /// <summary>
        /// The loop has no exit except reaching the element named "dashboard" again, which is the
        /// closing tag once the contents have been entered. Every other name is dispatched by the
        /// switch, and unknown elements go to the base class.
        /// </summary>
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "dashboard")
                throw new Exception("Unexpected Node");

            // An empty dashboard element is stepped over, leaving every constructor default in
            // place, including the default target and categories.
            if (reader.IsEmptyElement) { reader.Read(); return; }

            List<Guid> controlGuids = new List<Guid>();
            reader.Read(); // Move to contents
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "dashboard":
                        reader.Read();
                        // Guids are resolved only here, after all items are read, so the order of
                        // elements inside the dashboard does not matter. Guids with no matching
                        // item are dropped silently.
                        _activatedControls = new List<DashboardItem>();
                        foreach (Guid guid in controlGuids)
                        {
                            var control = Items.FirstOrDefault(di => di.Guid == guid);
                            if (control != null)
                            {
                                _activatedControls.Add(control);
                            }
                        }
                        return;
                    case "guid":
                        // The Guid constructor throws FormatException on malformed text.
                        Guid = new Guid(reader.ReadElementContentAsString());
                        break;
                    case "autoassigncategories":
                        AutoAssignCategories = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "categories":
                        Categories.ReadXml(reader, "categories", "category");
                        break;
                    case "dashboarditems":
                        Items.ReadXml(reader); // Move Past
                        break;
                    case "dashboardtargets":
                        Targets.ReadXml(reader);
                        break;
                    case "backcolour":
                        // The colour is stored as a single ARGB integer, matching the ToArgb value
                        // written by WriteXml.
                        BackColour = Color.FromArgb(reader.ReadElementContentAsInt());
                        break;
                    case "overidetarget":
                        OverideTarget = reader.ReadElementContentAsString();
                        break;
                    case "activatedcontrols":
                        // This case handles both the start tag and the end tag of the
                        // activatedcontrols wrapper. The start tag steps into the children, the
                        // activatedcontrolguid elements are handled by the same loop, and the end
                        // tag is stepped past here.
                        reader.Read();
                        break;
                    case "activatedcontrolguid":
                        controlGuids.Add(Guid.Parse(reader.ReadElementContentAsString()));
                        break;
                    default:
                        base.ReadUnknownElement(reader);
                        break;
                }
            }
        }
        
        private void RemoveAutoGeneratedModels()
        {
            Targets.RemoveAll(tgt => tgt.TargetID == -1);
        }

        public override void WriteXml(XmlWriter writer)
        {
            // This removes ID -1 targets from the live collection, not just from the output. A
            // later zoomed GetTarget call creates the target again. Items keep their ID -1
            // configs.
            RemoveAutoGeneratedModels();

            writer.WriteStartElement("dashboard");

            writer.WriteElementString("guid", Guid.ToString());

            Targets.WriteXml(writer);

            Items.WriteXml(writer);

            writer.WriteElementString("autoassigncategories", BoolToString(this.AutoAssignCategories));
            Categories.WriteXml(writer, "categories", false);

            writer.WriteElementString("overidetarget", OverideTarget);

            writer.WriteElementString("backcolour", BackColour.ToArgb().ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (_activatedControls != null)
            {
                writer.WriteStartElement("activatedcontrols");
                // Guids are written newest-activated first, so reading them back restores the same
                // priority order used by GetActiveMembers.
                _activatedControls.ForEach(i => writer.WriteElementString("activatedcontrolguid", i.Guid.ToString()));
                writer.WriteEndElement();
            }
            
            writer.WriteEndElement();
        }

        #region Synchronisation
        public event EventHandler<EventArgsWithReturnValue<Type, List<object>>> FindControls;
        /// <summary>
        /// Delegates to FindControls subscribers, which fill the event argument's Value. With no
        /// subscriber, an empty list is returned.
        /// </summary>
        public List<object> GetControls(Type type)
        {
            var handler = FindControls;
            if (handler != null)
            {
                var res = new EventArgsWithReturnValue<Type, List<object>>(type);
                handler(this, res);
                return res.Value;
            }
            return new List<object>();
        }

        private List<DashboardItem> _activatedControls;
        /// <summary>
        /// Moves the item to the front, so the list stays ordered newest first with each item at
        /// most once.
        /// </summary>
        public void ControlActivated(DashboardItem control)
        {
            if (_activatedControls.Contains(control))
            {
                _activatedControls.Remove(control);
            }
            _activatedControls.Insert(0, control);
        }

        /// <summary>
        /// Tries each known driver type in turn. It returns null when the driver is of none of
        /// these types, has no report, or has nothing selected on the hierarchy; callers treat null
        /// the same as an empty list. A slicer counts only when the first dimension on its filter
        /// axis is the requested hierarchy. A grid or treemap gives at most one member.
        /// </summary>
        private List<string> GetHierarchyMembers(string strHierarchy, ILinkedReport driver)
        {
            var smc = driver as SmallMultipleChart;
            if (smc?.Report != null && smc.SelectedMembers.ContainsKey(strHierarchy))
            {
                return smc.SelectedMembers[strHierarchy]
                    .Where(m => m.MemberType == Data.MemberInfo.MemberTypes.Member)
                    .Select(m => m.UniqueName).Distinct().ToList();
            }
            var slicer = driver as DimensionSlicer;
            if (slicer?.Report != null)
            {
                var dim = slicer.Report.Axes[Data.ReportDefinition.Axes.Filters].Dimensions.FirstOrDefault();
                if (dim != null && dim.UniqueName == strHierarchy)
                {
                    return new List<string>(slicer.MembersSelected);
                }
            }
            var grid = driver as Grid;
            string gridMember;
            if (grid?.Report != null && grid.ActiveMembers.TryGetValue(strHierarchy, out gridMember))
            {
                return new List<string>() { gridMember };
            }
            var tm = driver as Treemap;
            string tmMember;
            if (tm?.Report != null && tm.SelectedMembers.TryGetValue(strHierarchy, out tmMember))
            {
                return new List<string>() { tmMember };
            }
            return null;
        }

        /// <summary>
        /// Get all the members on a given hierarchy that have been selected by controls that are
        /// driving the supplied control (drivenControl).
        /// </summary>
        /// <param name="hierarchy">The hierarchy required.</param>
        /// <param name="drivenControl">The control that is being driven.</param>
        /// <returns></returns>
        public List<string> GetActiveMembers(string hierarchy, DashboardItem drivenControl)
        {
            // A null driven item gets an empty list.
            if (drivenControl != null)
            {
                // Walking from index 0 means the most recently activated matching item wins. The
                // driven item itself is not excluded if it appears in the list.
                for (int i = 0; i < _activatedControls.Count; i++)
                {
                    DashboardItem driverControl = _activatedControls[i];
                    if (CategoriesMatch(drivenControl, driverControl))
                    {
                        if (driverControl.ContainedObject is TalmeVio.Model.Widgets.WidgetContainer wc)
                        {
                            // A widget whose output turns out empty falls through to older
                            // activated items.
                            if (TryGetWidgetMembers(wc, hierarchy, out var members) && members.Count > 0)
                            {
                                return members;
                            }
                        }
                        else
                        {
                            foreach (var driver in GetLinkedReports(driverControl))
                            {
                                var members = GetHierarchyMembers(hierarchy, driver);
                                    
                                if (members != null && members.Count > 0)
                                {
                                    return members;
                                }
                            }
                        }
                    }
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// A slicer list contributes every one of its slicers; any other item contributes its
        /// single LinkedReport. That report may be null, which the as-casts and is-patterns
        /// downstream reject.
        /// </summary>
        private static List<ILinkedReport> GetLinkedReports(DashboardItem driverControl)
        {
            var list = new List<ILinkedReport>();
            if (driverControl.ContainedObject is DimensionSlicerList dsl)
            {
                list.AddRange(dsl.Slicers.Select(s => s.Slicer));
            }
            else
            {
                list.Add(driverControl.LinkedReport);
            }
            return list;
        }

        public bool HasHierarchy(DashboardItem item, string hier)
        {
            foreach (var driver in GetLinkedReports(item))
            {
                if (HasHierarchy(hier, driver))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The axes searched depend on the driver type: a small multiple checks all five listed
        /// axes, a slicer only filters, and a grid or treemap filters and rows.
        /// </summary>
        private bool HasHierarchy(string strHierarchy, ILinkedReport driver)
        {
            if (driver is SmallMultipleChart smc && smc.Report != null)
            {
                return HasHierarchy(strHierarchy, driver, Data.ReportDefinition.Axes.Filters, Data.ReportDefinition.Axes.Rows,
                    Data.ReportDefinition.Axes.Columns, Data.ReportDefinition.Axes.Pages, Data.ReportDefinition.Axes.Chapters);
            }
            else if (driver is DimensionSlicer ds && ds.Report != null)
            {
                return HasHierarchy(strHierarchy, driver, Data.ReportDefinition.Axes.Filters);
            }
            else if (driver is Grid grid && grid.Report != null)
            {
                return HasHierarchy(strHierarchy, driver, Data.ReportDefinition.Axes.Filters, Data.ReportDefinition.Axes.Rows);
            }
            else if (driver is Treemap tm && tm.Report != null)
            {
                return HasHierarchy(strHierarchy, driver, Data.ReportDefinition.Axes.Filters, Data.ReportDefinition.Axes.Rows);
            }
            return false;
        }

        private bool HasHierarchy(string strHierarchy, ILinkedReport driver, params Data.ReportDefinition.Axes[] axes)
        {
            foreach (var axis in axes)
            {
                foreach (var dim in driver.Report.Axes[axis].Dimensions)
                {
                    if (dim.UniqueName == strHierarchy)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool CategoriesMatch(DashboardItem drivenControl, DashboardItem driverControl)
        {
            // True when the two items share at least one category, so an item with no categories
            // neither drives nor is driven.
            return driverControl.AssignedCategories.Any(cat => drivenControl.AssignedCategories.Contains(cat));
        }

        /// <summary>
        /// Reads only when the widget declares an output named after the hierarchy. Array outputs
        /// become the strings of their non-null elements, and any other value becomes a one-element
        /// list. The method returns true even when an array gives an empty list, which is why the
        /// caller also checks Count.
        /// </summary>
        private bool TryGetWidgetMembers(TalmeVio.Model.Widgets.WidgetContainer wc, string hierarchy, out List<string> members)
        {
            members = null;
            if (wc.Widget != null && wc.Widget.Outputs.Any(p => p.Name == hierarchy))
            {
                var output = wc.Widget.GetOutput(hierarchy);
                if (output != null)
                {
                    if (output is Array)
                    {
                        members = ((Array)output).Cast<object>().Where(v => v != null).Select(v => v.ToString()).ToList();
                    }
                    else
                    {
                        members = new List<string>();
                        members.Add(output.ToString());
                    }
                }
            }
            return members != null;
        }
        #endregion
    }
}
