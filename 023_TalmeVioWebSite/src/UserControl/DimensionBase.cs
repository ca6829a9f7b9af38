/*
 * Gathers dimensions from a report's axes into m_DimList and then copies them into the sorted
 * Dimensions array. A subclass has to assign m_DimList before calling AddDimensions, which may be
 * called once for each axis. It then calls PopulateDimensionArray. Each entry also holds a display
 * folder fetched from the data engine, and sorting groups entries by that folder.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Web.Site.UserControl
{
    public class DimensionBase : WebControls.UserControl
    {
        public class Dimension : IComparable<Dimension>
        {
            public string DisplayFolder;
            public string UniqueName;
            public string Caption;
            public Axes Axis;
            public DimensionTypes Type;
            /// <summary>
            /// Copies the name, caption and type from the report dimension, and asks the data
            /// engine for the hierarchy's HIERARCHY_DISPLAY_FOLDER property on the report's
            /// connection.
            /// </summary>
            public Dimension(DataEngine de, Report rep, TalmeVio.Data.ReportDefinition.Dimension dim, Axes axis)
            {
                UniqueName = dim.UniqueName;
                Caption = dim.Caption;
                DisplayFolder = de.GetHierProp(rep.Connection, UniqueName, "HIERARCHY_DISPLAY_FOLDER");
                this.Axis = axis;
                this.Type = dim.DimensionType;
            }

            /// <summary>
            /// Entries that have a folder sort before entries without one. Within the same folder,
            /// or when neither has one, entries sort by caption. For example, folder "A" with
            /// caption "Z" comes before an entry with no folder and caption "B". Both comparisons
            /// use string.CompareTo, which is culture-sensitive.
            /// </summary>
            public int CompareTo(Dimension dim)
            {
                if (string.IsNullOrEmpty(DisplayFolder) && string.IsNullOrEmpty(dim.DisplayFolder))
                {
                    return Caption.CompareTo(dim.Caption);
                }
                else if (string.IsNullOrEmpty(DisplayFolder) && !string.IsNullOrEmpty(dim.DisplayFolder))
                {
                    return 1;   // no folder does nto match any folder, they are always the greaterthen when things are descending
                }
                else if (!string.IsNullOrEmpty(DisplayFolder) && string.IsNullOrEmpty(dim.DisplayFolder))
                {
                    return -1;
                }
                // Both entries have a folder at this point, so the folder order decides unless the
                // folders are equal.
                int ret = DisplayFolder.CompareTo(dim.DisplayFolder);
                if (ret != 0)
                {
                    return ret;
                }
                return Caption.CompareTo(dim.Caption);
            }
        }

        public Dimension[] Dimensions;
        protected List<Dimension> m_DimList;  // used only when sorting

        /// <summary>
        /// Filtering rules: with a SpecificDimensions list, IncludeSpecifics set to true keeps only
        /// the listed unique names, and set to false keeps everything except them. IncludeMeasures
        /// is ignored in that case. With no list, IncludeMeasures keeps every dimension, and
        /// otherwise every dimension except the measures one is kept.
        /// </summary>
        protected void AddDimensions(Report rep, Axes axis, string[] SpecificDimensions, bool IncludeSpecifics, bool IncludeMeasures)
        {
            bool Include;
            foreach (TalmeVio.Data.ReportDefinition.Dimension dim in rep.Axes[axis].Dimensions)
            {
                Include = false;
                if (SpecificDimensions != null)
                {
                    // Are we a specific one requested?
                    Include = !IncludeSpecifics;
                    for (int n = 0; n < SpecificDimensions.Length; n++)
                    {
                        if (SpecificDimensions[n] == dim.UniqueName)
                        {
                            Include = !Include;
                            break;
                        }
                    }
                }
                else if (IncludeMeasures)
                {
                    Include = true;
                }
                else
                {
                    // always the measure dimension
                    Include = !(dim.DimensionType == DimensionTypes.Measures);
                }
                if (Include)
                {
                    // Entries are appended in axis order, and sorting happens only later, in
                    // PopulateDimensionArray.
                    m_DimList.Add(new Dimension(DataEngine, rep, dim, axis));
                }
            }
        }

        /// <summary>
        /// Replaces Dimensions with a new array holding every entry gathered so far, sorted by
        /// Dimension.CompareTo. m_DimList itself is left unsorted and is not emptied.
        /// </summary>
        protected void PopulateDimensionArray()
        {
            int n = m_DimList.Count;
            // populate the array and sort
            Dimensions = new Dimension[n];
            for (int m = 0; m < Dimensions.Length; m++)
            {
                Dimensions[m] = m_DimList[m];
            }
            Array.Sort(Dimensions);
        }
    }
}
