namespace TalmeVio.Data.ReportDefinition
{
    using System;
    using System.Globalization;
    using System.Xml;
    using TalmeVio.Xml.Serialization;
    using TalmeVio.Extensions;

    /// <summary>
    /// Takes a subset of members of a dimension based on a Ranking, a Filter or a custom selection
    /// </summary>
    public class SubsetGrouping : SetFunction 
    {
        public enum SubsetGroupingTypes
        {
            Ranking,
            Filter,
            Custom,
            Total
        }

        /// <summary>
        /// Constructor, ranking and filter are always created however only one of Ranking or Filter
        /// will be used as defined by Type
        /// </summary>
        public SubsetGrouping()
        {
            // Both are built up front so ReadXml can load into them whatever Type turns out to be.
            this.Ranking = new Ranking();
            this.Filter = new Filter();
            this.CustomSelections = null;
        }

        /// <summary>
        /// What type the subset is
        /// </summary>
        public SubsetGroupingTypes Type
        {
            get;
            set;
        }

        /// <summary>
        /// Caption used to name the item which contains the aggregating values of this subset
        /// </summary>
        public string AggregateMemberCaption
        {
            get;
            set;
        }

        /// <summary>
        /// The order the aggreate item is calculated relative to other fomula on the same axis
        /// </summary>
        public int AggregateMemberSolveOrder
        {
            get;
            set;
        }

        /// <summary>
        /// The function to apply to the remainder of the set once the sub-set has been calculated
        /// </summary>
        public AggregateTypes? AggregateFunction
        {
            get;
            set;
        }

        /// <summary>
        /// Does the members we subset also get grouped
        /// </summary>
        public bool GroupSubset
        {
            get;
            set;
        }

        /// <summary>
        /// If there are any other members in the subset group, should they be added as 
        /// the first members in the group
        /// </summary>
        public bool GroupAtStart
        {
            get;
            set;
        }

        /// <summary>
        /// Always show this member, regardless of GroupSubset.
        /// 
        /// If it is the only member in the subset while GroupSubset is false, then don't 
        /// bother creating a grouping around it.
        /// </summary>
        public SelectionItem AlwaysShowMember
        {
            get;
            set;
        }

        /// <summary>
        /// Should the 'group' be removed or kept when the remaining part of the
        /// set has a 'AggregateFunction' applied to it.
        /// </summary>
        public bool RemoveOuterSet
        {
            get;
            set;
        }

        /// <summary>
        /// Used for Subset Sets, 
        /// Ranking describing the subset of the dimension
        /// </summary>
        public Ranking Ranking
        {
            get;
            private set;
        }

        /// <summary>
        /// Used for Subset Sets, 
        /// Filter describing the subset of the dimension
        /// </summary>
        public Filter Filter
        {
            get;
            private set;
        }

        /// <summary>
        /// Used for Custom Sets, 
        /// Dimension containing the Selections, levels, groups etc. that we want in our set.
        /// </summary>
        public Dimension CustomSelections
        {
            get;
            set;
        }

        /// <summary>
        /// Human readable string
        /// </summary>
        public override string ToString()
        {
            // Count placeholders are shown as "N"; for example "Top %count%" displays as "Top N".
            string caption = this.AggregateMemberCaption;
            if (!string.IsNullOrEmpty(caption))
            {
                caption = caption.Replace("%count%", "N");
                caption = caption.Replace("%countnonempty%", "N");
            }
            return caption;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("subsetgrouping");

            writer.WriteAttributeString("type", ((int)this.Type).ToString());

            writer.WriteAttributeString("grpsubset", SerialisableObject.BoolToString(this.GroupSubset));
            writer.WriteAttributeString("grpatstart", SerialisableObject.BoolToString(this.GroupAtStart));
            writer.WriteAttributeString("removeouterset", SerialisableObject.BoolToString(this.RemoveOuterSet));
            writer.WriteElementString("aggcap", this.AggregateMemberCaption);
            writer.WriteElementString("aggsolveorder", this.AggregateMemberSolveOrder.ToString(CultureInfo.InvariantCulture));
            // A missing aggregate function is written as an empty element, which ReadXml turns
            // back into null.
            string strAggFunc = !this.AggregateFunction.HasValue ? "" : ((int)this.AggregateFunction.Value).ToString(CultureInfo.InvariantCulture);
            writer.WriteElementString("aggfunc", strAggFunc);

            // Only the part matching Type is saved, so the unused Ranking or Filter returns to
            // defaults after a save and load.
            switch (this.Type)
            {
                case SubsetGroupingTypes.Ranking:
                    this.Ranking.WriteXml(writer);
                    break;

                case SubsetGroupingTypes.Filter:
                    this.Filter.WriteXml(writer);
                    break;

                case SubsetGroupingTypes.Custom:
                    // With Custom but no selections nothing is written, and CustomSelections stays
                    // null on reload.
                    if (this.CustomSelections != null)
                        this.CustomSelections.WriteXml(writer);
                    break;
            }

            if (this.AlwaysShowMember != null)
            {
                // The member is wrapped so ReadXml can step into it and then out past the end tag.
                writer.WriteStartElement("alwaysshowmember");
                this.AlwaysShowMember.WriteXml(writer);
                writer.WriteEndElement();
            }

            base.WriteXml(writer);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "subsetgrouping")
                throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "type":
                        // Type arrives as an attribute and is read before the children, so it is
                        // known before the body is parsed.
                        this.Type = (SubsetGroupingTypes)Convert.ToInt32(reader.Value);
                        break;

                    case "grpsubset":
                        this.GroupSubset = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "grpatstart":
                        this.GroupAtStart = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "removeouterset":
                        this.RemoveOuterSet = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read(); // Move to the Attribute up a level
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "subsetgrouping":
                        reader.Read(); // End Element, read past it
                        return;

                    case "aggcap":
                        this.AggregateMemberCaption = reader.ReadElementContentAsString();
                        break;

                    case "aggsolveorder":
                        this.AggregateMemberSolveOrder = reader.ReadElementContentAsInt();
                        break;

                    case "aggfunc":
                        string strAggFunc = reader.ReadElementContentAsString();
                        if (string.IsNullOrEmpty(strAggFunc))
                        {
                            // The empty string written for "no function" becomes null again.
                            this.AggregateFunction = null;
                        }
                        else
                        {
                            this.AggregateFunction = (AggregateTypes)int.Parse(strAggFunc, CultureInfo.InvariantCulture);
                        }
                        break;

                    case "ranking":
                        this.Ranking.ReadXml(reader);
                        break;

                    case "filter":
                        this.Filter.ReadXml(reader);
                        break;

                    case "dimension":
                        // A new Dimension is made for each "dimension" element; if there are
                        // several, the last one is kept.
                        this.CustomSelections = new Dimension();
                        this.CustomSelections.ReadXml(reader);
                        break;

                    case "setfunc":
                        base.ReadXml(reader);
                        break;

                    case "alwaysshowmember":
                        // Steps into the wrapper element, then reads the member or skips it, then
                        // steps out past the wrapper's end tag.
                        reader.Read();
                        SelectionItem selectionItem;
                        if (SelectionItem.TryReadSelectionItem(this, reader, out selectionItem))
                            this.AlwaysShowMember = selectionItem;
                        else
                            reader.Skip();
                        reader.Read();
                        break;

                    default:
                        reader.Skip(); // Ignore unknown child elements
                        break;
                }
            }
        }
    }
}
