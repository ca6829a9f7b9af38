/*
 * Represents one item placed on a dashboard: a contained object plus per-target layout configs,
 * assigned category Guids, a title and a footer. Loading takes two steps. ReadXml keeps only the
 * contained object's Guid, except for labels, which are read inline. AttachContainedObject must
 * run afterwards with the workbook to resolve that Guid into a live object. GetConfig hands out a
 * config for any target, creating and storing a default one on first request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class DashboardItem : SerialisableObject
    {
        #region Variables

        /// <summary>
        /// Holds the Guid read from the containedobject element until AttachContainedObject
        /// resolves it; it is Guid.Empty at all other times.
        /// </summary>
        Guid _containedObjectGuid = Guid.Empty;

        #endregion //Variables

        #region Constructor

        public DashboardItem()
        {
            Configs = new DashboardItemConfigCollection();
            AssignedCategories = new List<Guid>();
            // The element names given here are the ones ReadXml switches on to route the title and
            // footer elements.
            Title = new DashboardTitle("dashboardtitle");
            Footer = new DashboardTitle("dashboardfooter");
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        ///	Configurations applied to the contained object.
        ///	Generally will be one for each dashboard target
        ///	the item is visible on.
        /// </summary>
        public DashboardItemConfig GetConfig(int targetID)
        {
            DashboardItemConfig config;
            // A missing config is created, added to Configs and returned, so this getter changes
            // the collection. For example, GetConfig(3) on an empty collection adds a config with
            // TargetID 3, border 1.5 and a transparent border, and a second call returns that same
            // instance.
            if (!Configs.TryGetConfig(targetID, out config))
            {
                config = new DashboardItemConfig();
                config.TargetID = targetID;
                // Default border thickness and border colour (match defaults for vbp form).
                config.BorderThickness = 1.5; // DefaultBorderThickness
                config.BorderColour = System.Drawing.Color.Transparent; // DefaultBorderColour
                Configs.Add(config);
                // Flags the generated default as IsUndefined so it can be told apart from a layout
                // that was set or loaded.
                config.IsUndefined = true;
            }
            return config;
        }

        public DashboardItemConfigCollection Configs { get; private set; }

        /// <summary>
        /// Storing a list to offer flexibility
        /// to use more than one category
        /// Display will only use the first in the list at the moment.
        /// </summary>
        public List<Guid> AssignedCategories { get; private set; }

        public IGuidObject ContainedObject { get; set; }

        /// <summary>
        /// For a Viewport whose range is valid and named, returns the first grid on the range's
        /// worksheet that has stored grid areas and whose data area intersects any area of the
        /// range. Any other contained object is returned only if it is itself an ILinkedReport.
        /// </summary>
        public ILinkedReport LinkedReport
        {
            get
            {
                if (ContainedObject is Viewport)
                {
                    Viewport vp = ContainedObject as Viewport;
                    if (vp != null && vp.Range != null && vp.Range.IsValid && !string.IsNullOrEmpty(vp.Range.Name))
                    {
                        return vp.Range.Worksheet.Grids.FirstOrDefault(g => g.GridAreasStored && vp.Range.GetAreas().Any(r => r.IntersectsWith(g.GetDataArea())));
                    }
                }
                else
                {
                    return ContainedObject as ILinkedReport;
                }
                // Reached only for a viewport whose range is missing, invalid or unnamed, or for
                // which no grid matched.
                return null;
            }
        }

        virtual public Guid Guid
        {
            get
            {
                // Once an object is attached its own Guid is used. Before that, the Guid read from
                // XML is used. After a failed attach the result is Guid.Empty, because
                // AttachContainedObject clears the stored Guid.
                if (ContainedObject != null) return ContainedObject.Guid;
                return _containedObjectGuid;
            }
        }

        public bool InsertedByUser { get; set; }

        public DashboardTitle Title { get; set; }

        public DashboardTitle Footer { get; set; }
        #endregion //Properties


        #region Xml

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "dashboarditem") throw new Exception("Unexpected Node");
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }


            reader.Read();
            // Reads child elements in any order until the dashboarditem end tag; each case must
            // move the reader past its element.
            while (reader.LocalName != "dashboarditem")
            {
                switch (reader.LocalName)
                {
                    case "containedobject":
                        _containedObjectGuid = new Guid(reader.ReadElementContentAsString());
                        break;
                    case "dashboarditemconfigs":
                        Configs.ReadXml(reader);
                        break;
                    case "assignedcategories":
                        this.AssignedCategories.ReadXml(reader, "assignedcategories", "category", s => new Guid(s));
                        break;
                    case "dashboardlabel":
                        // Labels are stored inline rather than by Guid, so they are built here
                        // instead of being resolved later.
                        ContainedObject = new DashboardLabel();
                        ((DashboardLabel)ContainedObject).ReadXml(reader);
                        break;
                    case "dashboardtitle":
                        this.Title.ReadXml(reader);
                        break;
                    case "dashboardfooter":
                        this.Footer.ReadXml(reader);
                        break;
                    default:
                        // Elements not named above are passed to the base handler rather than
                        // dropped here.
                        base.ReadUnknownElement(reader);
                        break;
                }
            }

            // Consumes the dashboarditem end tag so the caller's reader sits on the next sibling.
            reader.Read();
        }

        internal void AttachContainedObject(Workbook wb)
        {
            if (_containedObjectGuid != Guid.Empty)
            {
                // Searches the workbook in a fixed order: linked reports, viewports, paged
                // viewports, slicers, maps, small multiples, treemaps, pagers, slicer lists,
                // widget containers, then Power BI. The first match wins.
                ContainedObject = wb.LinkedReports.FirstOrDefault(r => r.Guid == _containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindViewport(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindPagedViewport(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindDimensionSlicer(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindMap(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindSmallMultipleChart(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindTreemap(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindPager(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindDimensionSlicerList(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindWidgetContainer(_containedObjectGuid);
                if (ContainedObject == null) ContainedObject = wb.FindPowerBI(_containedObjectGuid);
                // The stored Guid is cleared even when nothing matched, so a second call does
                // nothing.
                _containedObjectGuid = Guid.Empty;
            }
        }

        /// <summary>
        /// Stores the details in the currently open workbook
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dashboarditem");

            if (ContainedObject != null)
            {
                // A label is written in full because it is read inline; any other object is
                // written only as its Guid, which AttachContainedObject resolves after reading.
                if (ContainedObject is DashboardLabel) //Needs to write the label details
                {
                    ((DashboardLabel)ContainedObject).WriteXml(writer);
                }
                else
                {
                    writer.WriteElementString("containedobject", ContainedObject.Guid.ToString());
                }
            }

            AssignedCategories.WriteXml(writer, "assignedcategories", "category", g => g.ToString(), false);
            Configs.WriteXml(writer);
            this.Title.WriteXml(writer);
            this.Footer.WriteXml(writer);

            writer.WriteEndElement();
        }
        #endregion //Xml

    }
}
