/*
 * Models links between two reports, each report identified by a Guid, and stores them as XML.
 * ReportObjectLink holds the source and destination IDs; ReportLink carries per-dimension link
 * items, TabularLink carries per-column items, and SqlQueryLink carries none. ReportLinkCollection
 * owns the links and adds or removes them through public overloads that take either ILinkedReport
 * objects or raw Guids. These reduce to six private helpers, each of which looks for the existing
 * link of its subclass for a source and destination pair before creating one. When loading, the
 * collection's New picks the subclass from the element name, and each subclass reads its own
 * element up to its end tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Base for every link kind. Subclasses supply Links for generic access to their items and New
    /// for Clone.
    /// </summary>
    public abstract class ReportObjectLink : SerialisableObject
    {
        public Guid SourceID { get; set; }
        public Guid DestinationID { get; set; }
        public abstract IEnumerable<ReportObjectLinkItem> Links { get; }

        /// <summary>
        /// Copies by creating a blank instance of the same subclass through New and assigning this
        /// object's Xml to it. That assignment runs inside an UnknownElementReader built from the
        /// workbook's ReadCustomXml.
        /// </summary>
        public ReportObjectLink Clone(Workbook book)
        {
            ReportObjectLink retVal = this.New();
            using (new UnknownElementReader(book.ReadCustomXml))
            {
                retVal.Xml = this.Xml;
            }
            return retVal;
        }

        /// <summary>
        /// Each subclass returns a fresh, empty instance of its own type, so Clone keeps the
        /// runtime type.
        /// </summary>
        protected abstract ReportObjectLink New();
    }

    [DebuggerDisplay("{SourceID} -> {DestinationID} ({DimensionLinks.Count} hierarchies)")]
    public class ReportLink : ReportObjectLink
    {
        /// <summary>
        /// The setter is private: the collection object is created once in the constructor and is
        /// then filled by AddMemberLink and ReadXml.
        /// </summary>
        public ReportDimensionLinkCollection DimensionLinks { get; private set; }

        public ReportLink()
        {
            this.DimensionLinks = new ReportDimensionLinkCollection();
        }

        /// <summary>
        /// Exposes the dimension links as the base item type, so callers can treat every link kind
        /// alike.
        /// </summary>
        public override IEnumerable<ReportObjectLinkItem> Links
        {
            get { return this.DimensionLinks; }
        }

        protected override ReportObjectLink New()
        {
            return new ReportLink();
        }

        #region Load/Save

        /// <summary>
        /// Writes a reportlink element holding sourceid, destid and then the dimension links' own
        /// XML. ReadXml below accepts these children in any order.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("reportlink");
            writer.WriteElementString("sourceid", this.SourceID.ToString());
            writer.WriteElementString("destid", this.DestinationID.ToString());
            this.DimensionLinks.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the reportlink start tag and leaves it just past the matching end
        /// tag. Each child case consumes its own element, so the loop lands on the next sibling.
        /// Reaching the end tag, whose LocalName is again reportlink, ends the read. For example, a
        /// reportlink element with sourceid and destid children sets both IDs, then returns after
        /// the end tag.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "reportlink")
                throw new Exception("Unexpected Node");

            // A self-closing reportlink has no end tag to wait for. The reader is moved past it,
            // and the IDs and links keep their defaults.
            if (reader.IsEmptyElement)
            {
                reader.Read(); return;
            }

            // Steps from the start tag onto the first child.
            reader.Read();

            while (true)
            {

                switch (reader.LocalName)
                {
                    case "reportlink":
                        reader.Read();
                        return;
                    case "reportdimensionlinks":
                        // The continue relies on the collection's ReadXml advancing past its
                        // element; otherwise the loop would see the same node forever.
                        this.DimensionLinks.ReadXml(reader);
                        continue;
                    case "sourceid":
                        // ReadElementContentAsString moves past the element's end tag. Text that
                        // is not a valid Guid makes the Guid constructor throw FormatException.
                        this.SourceID = new Guid(reader.ReadElementContentAsString());
                        continue;
                    case "destid":
                        this.DestinationID = new Guid(reader.ReadElementContentAsString());
                        continue;
                    // An unknown name is skipped, so any unexpected element or text node is
                    // passed over.
                    default:
                        reader.Skip();
                        continue;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Same shape as ReportLink, but keyed by member column rather than by dimension.
    /// </summary>
    [DebuggerDisplay("{SourceID} -> {DestinationID} ({ColumnLinks.Count} columns)")]
    public class TabularLink : ReportObjectLink
    {
        public TabularColumnLinkCollection ColumnLinks { get; private set; }

        public TabularLink()
        {
            this.ColumnLinks = new TabularColumnLinkCollection();
        }

        public override IEnumerable<ReportObjectLinkItem> Links
        {
            get { return this.ColumnLinks; }
        }

        protected override ReportObjectLink New()
        {
            return new TabularLink();
        }

        #region Load/Save

        /// <summary>
        /// Same layout as ReportLink's XML under a tabularlink element, with the column links
        /// written last.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tabularlink");
            writer.WriteElementString("sourceid", this.SourceID.ToString());
            writer.WriteElementString("destid", this.DestinationID.ToString());
            this.ColumnLinks.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads like ReportLink.ReadXml. It starts on tabularlink, handles children in any order,
        /// skips unknown ones, and returns after the matching end tag or a self-closing tag.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tabularlink")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read(); return;
            }

            reader.Read();

            while (true)
            {

                switch (reader.LocalName)
                {
                    case "tabularlink":
                        reader.Read();
                        return;
                    case "tabularcolumnlinks":
                        this.ColumnLinks.ReadXml(reader);
                        continue;
                    case "sourceid":
                        this.SourceID = new Guid(reader.ReadElementContentAsString());
                        continue;
                    case "destid":
                        this.DestinationID = new Guid(reader.ReadElementContentAsString());
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Links two reports without any per-item detail; only the pair of IDs is stored.
    /// </summary>
    [DebuggerDisplay("{SourceID} -> {DestinationID}")]
    public class SqlQueryLink : ReportObjectLink
    {
        public SqlQueryLink()
        {
        }

        public override IEnumerable<ReportObjectLinkItem> Links
        {
            // Returns a new empty array on each call, so there is never an item to enumerate.
            get { return new ReportObjectLinkItem[0]; }
        }

        protected override ReportObjectLink New()
        {
            return new SqlQueryLink();
        }

        #region Load/Save

        /// <summary>
        /// Writes just the two IDs inside sqlquerylink.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sqlquerylink");
            writer.WriteElementString("sourceid", this.SourceID.ToString());
            writer.WriteElementString("destid", this.DestinationID.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Same reading rules as the other link kinds, for the sqlquerylink element and its two ID
        /// children.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sqlquerylink")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read(); return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "sqlquerylink":
                        reader.Read();
                        return;
                    case "sourceid":
                        this.SourceID = new Guid(reader.ReadElementContentAsString());
                        continue;
                    case "destid":
                        this.DestinationID = new Guid(reader.ReadElementContentAsString());
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds links of all three subclasses mixed together. Lookups filter by subclass, so one
    /// source and destination pair may have a ReportLink, a TabularLink and a SqlQueryLink at the
    /// same time.
    /// </summary>
    public class ReportLinkCollection : SerialisableAbstractObjectCollection<ReportObjectLink>
    {
        /// <summary>
        /// Gives the base collection the name "reportlinks".
        /// </summary>
        public ReportLinkCollection() : base("reportlinks")
        {
        }

        /// <summary>
        /// The ILinkedReport overloads only read Guid from each report, so a null report throws
        /// NullReferenceException before anything changes.
        /// </summary>
        public void AddMemberResultsLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, string DimUniqueName)
        {
            this.AddMemberLink(oSourceReport.Guid, oDestReport.Guid, DimUniqueName, ReportObjectLinkItemType.MemberResults);
        }

        public void AddMemberSelectionsLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, string DimUniqueName)
        {
            this.AddMemberLink(oSourceReport.Guid, oDestReport.Guid, DimUniqueName, ReportObjectLinkItemType.MemberSelections);
        }

        public void AddCustomMemberSelectionLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, string DimUniqueName)
        {
            this.AddMemberLink(oSourceReport.Guid, oDestReport.Guid, DimUniqueName, ReportObjectLinkItemType.CustomMemberSelection);

        }

        public void AddMemberResultsLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName)
        {
            this.AddMemberLink(oSourceReport, oDestReport, DimUniqueName, ReportObjectLinkItemType.MemberResults);
        }

        public void AddMemberSelectionsLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName)
        {
            this.AddMemberLink(oSourceReport, oDestReport, DimUniqueName, ReportObjectLinkItemType.MemberSelections);
        }

        public void AddCustomMemberSelectionLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName)
        {
            this.AddMemberLink(oSourceReport, oDestReport, DimUniqueName, ReportObjectLinkItemType.CustomMemberSelection);

        }

        public void RemoveMemberResultsLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, string DimUniqueName)
        {
            this.RemoveMemberLink(oSourceReport.Guid, oDestReport.Guid, DimUniqueName, ReportObjectLinkItemType.MemberResults);
        }

        public void RemoveMemberSelectionsLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, string DimUniqueName)
        {
            this.RemoveMemberLink(oSourceReport.Guid, oDestReport.Guid, DimUniqueName, ReportObjectLinkItemType.MemberSelections);
        }

        public void RemoveCustomMemberSelectionLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, string DimUniqueName)
        {
            this.RemoveMemberLink(oSourceReport.Guid, oDestReport.Guid, DimUniqueName, ReportObjectLinkItemType.CustomMemberSelection);
        }

        public void RemoveMemberResultsLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName)
        {
            this.RemoveMemberLink(oSourceReport, oDestReport, DimUniqueName, ReportObjectLinkItemType.MemberResults);
        }

        public void RemoveMemberSelectionsLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName)
        {
            this.RemoveMemberLink(oSourceReport, oDestReport, DimUniqueName, ReportObjectLinkItemType.MemberSelections);
        }

        public void RemoveCustomMemberSelectionLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName)
        {
            this.RemoveMemberLink(oSourceReport, oDestReport, DimUniqueName, ReportObjectLinkItemType.CustomMemberSelection);
        }

        /// <summary>
        /// With a member column, the custom selection goes into a TabularLink. The dimension-name
        /// overloads above use a ReportLink, and the two-report overloads below use a SqlQueryLink.
        /// </summary>
        public void AddCustomMemberSelectionLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, Data.TabularDefinition.MemberColumn column)
        {
            this.AddColumnLink(oSourceReport.Guid, oDestReport.Guid, column, ReportObjectLinkItemType.CustomMemberSelection);
        }

        public void AddCustomMemberSelectionLink(Guid oSourceReport, Guid oDestReport, Data.TabularDefinition.MemberColumn column)
        {
            this.AddColumnLink(oSourceReport, oDestReport, column, ReportObjectLinkItemType.CustomMemberSelection);
        }

        public void RemoveCustomMemberSelectionLink(ILinkedReport oSourceReport, ILinkedReport oDestReport, Data.TabularDefinition.MemberColumn column)
        {
            this.RemoveColumnLink(oSourceReport.Guid, oDestReport.Guid, column, ReportObjectLinkItemType.CustomMemberSelection);
        }

        public void RemoveCustomMemberSelectionLink(Guid oSourceReport, Guid oDestReport, Data.TabularDefinition.MemberColumn column)
        {
            this.RemoveColumnLink(oSourceReport, oDestReport, column, ReportObjectLinkItemType.CustomMemberSelection);
        }

        /// <summary>
        /// Only ensures that a SqlQueryLink exists for the pair; no item or link type is recorded.
        /// </summary>
        public void AddCustomMemberSelectionLink(ILinkedReport sourceReport, ILinkedReport destReport)
        {
            this.AddSqlQueryLink(sourceReport.Guid, destReport.Guid);
        }

        public void AddCustomMemberSelectionLink(Guid sourceReport, Guid destReport)
        {
            this.AddSqlQueryLink(sourceReport, destReport);
        }

        public void RemoveCustomMemberSelectionLink(ILinkedReport sourceReport, ILinkedReport destReport)
        {
            this.RemoveSqlQueryLink(sourceReport.Guid, destReport.Guid);
        }

        public void RemoveCustomMemberSelectionLink(Guid sourceReport, Guid destReport)
        {
            this.RemoveSqlQueryLink(sourceReport, destReport);
        }

        /// <summary>
        /// Finds the ReportLink for the exact source and destination pair, creating and adding one
        /// when absent. It then finds or creates the dimension link by unique name and sets its
        /// LinkType. Adding again for the same dimension replaces the type: MemberResults followed
        /// by MemberSelections on one dimension leaves a single link of type MemberSelections.
        /// Direction matters, so A to B and B to A are separate links.
        /// </summary>
        private void AddMemberLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName, ReportObjectLinkItemType linkType)
        {
            var lrl = this.OfType<ReportLink>().FirstOrDefault(link => link.SourceID == oSourceReport && link.DestinationID == oDestReport);
            if (lrl == null)
            {
                lrl = new ReportLink();
                lrl.DestinationID = oDestReport;
                lrl.SourceID = oSourceReport;
                this.Add(lrl);
            }

            ReportDimensionLink rdl;
            if (lrl.DimensionLinks.HasDimension(DimUniqueName))
            {
                rdl = lrl.DimensionLinks.GetDimensionLink(DimUniqueName);
            }
            else
            {
                rdl = new ReportDimensionLink();
                rdl.UniqueName = DimUniqueName;
                lrl.DimensionLinks.Add(rdl);
            }

            // Set on both paths, so an existing dimension link always ends up with the newest
            // type.
            rdl.LinkType = linkType;
        }

        /// <summary>
        /// Removes the dimension link matched by unique name alone, whatever its LinkType, then
        /// drops the whole ReportLink once it has no dimension links left. An unknown pair does
        /// nothing, and an unknown dimension does nothing beyond that emptiness check.
        /// </summary>
        private void RemoveMemberLink(Guid oSourceReport, Guid oDestReport, string DimUniqueName, ReportObjectLinkItemType linkType)
        {
            var lrl = this.OfType<ReportLink>().FirstOrDefault(link => link.SourceID == oSourceReport && link.DestinationID == oDestReport);
            if (lrl != null)
            {
                if (lrl.DimensionLinks.HasDimension(DimUniqueName))
                {
                    var rdl = lrl.DimensionLinks.GetDimensionLink(DimUniqueName);
                    lrl.DimensionLinks.Remove(rdl);
                }

                // Also removes a ReportLink that was already empty, even when no dimension
                // matched.
                if (lrl.DimensionLinks.Count == 0)
                    this.Remove(lrl);
            }
        }

        /// <summary>
        /// Same find-or-create flow as AddMemberLink, keyed by member column within a TabularLink.
        /// </summary>
        private void AddColumnLink(Guid oSourceReport, Guid oDestReport, Data.TabularDefinition.MemberColumn column, ReportObjectLinkItemType linkType)
        {
            var tabLink = this.OfType<TabularLink>().FirstOrDefault(link => link.SourceID == oSourceReport && link.DestinationID == oDestReport);
            if (tabLink == null)
            {
                tabLink = new TabularLink();
                tabLink.DestinationID = oDestReport;
                tabLink.SourceID = oSourceReport;
                this.Add(tabLink);
            }

            TabularColumnLink colLink;
            if (tabLink.ColumnLinks.HasColumn(column))
            {
                colLink = tabLink.ColumnLinks.GetColumnLink(column);
            }
            else
            {
                // The MemberSelections given here is replaced by linkType on the next line.
                colLink = new TabularColumnLink(column, ReportObjectLinkItemType.MemberSelections);
                tabLink.ColumnLinks.Add(colLink);
            }
            colLink.LinkType = linkType;
        }

        /// <summary>
        /// Mirrors RemoveMemberLink for columns: the column link is removed, and a TabularLink left
        /// empty is removed from the collection.
        /// </summary>
        private void RemoveColumnLink(Guid oSourceReport, Guid oDestReport, Data.TabularDefinition.MemberColumn column, ReportObjectLinkItemType linkType)
        {
            var tabLink = this.OfType<TabularLink>().FirstOrDefault(link => link.SourceID == oSourceReport && link.DestinationID == oDestReport);
            if (tabLink != null)
            {
                if (tabLink.ColumnLinks.HasColumn(column))
                {
                    var colLink = tabLink.ColumnLinks.GetColumnLink(column);
                    tabLink.ColumnLinks.Remove(colLink);
                }

                if (tabLink.ColumnLinks.Count == 0)
                    this.Remove(tabLink);
            }
        }

        /// <summary>
        /// Calling this twice for the same pair still leaves one SqlQueryLink.
        /// </summary>
        private void AddSqlQueryLink(Guid oSourceReport, Guid oDestReport)
        {
            var tabLink = this.OfType<SqlQueryLink>().FirstOrDefault(link => link.SourceID == oSourceReport && link.DestinationID == oDestReport);
            if (tabLink == null)
            {
                tabLink = new SqlQueryLink();
                tabLink.DestinationID = oDestReport;
                tabLink.SourceID = oSourceReport;
                this.Add(tabLink);
            }
        }

        /// <summary>
        /// Removes the first SqlQueryLink for the pair; a pair with none is ignored.
        /// </summary>
        private void RemoveSqlQueryLink(Guid oSourceReport, Guid oDestReport)
        {
            var tabLink = this.OfType<SqlQueryLink>().FirstOrDefault(link => link.SourceID == oSourceReport && link.DestinationID == oDestReport);
            if (tabLink != null)
            {
                this.Remove(tabLink);
            }
        }

        /// <summary>
        /// Chooses the subclass by the element name under the reader. Any other name throws
        /// NotImplementedException.
        /// </summary>
        protected override ReportObjectLink New(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "reportlink":
                    return new ReportLink();
                case "tabularlink":
                    return new TabularLink();
                case "sqlquerylink":
                    return new SqlQueryLink();
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
