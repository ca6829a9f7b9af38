namespace TalmeVio.Data.ReportDefinition
{
    using System;
    using System.Globalization;
    using System.Xml;
    using TalmeVio.Xml.Serialization;

    /// <summary>
    /// Base class for a set function - operations on the set/dimension
    /// </summary>
    public abstract class SetFunction : ReportObject, ISetCombinator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public SetFunction()
        {
            // Every new set function starts as a union with no child set functions; ReadXml only
            // overwrites what the "setfunc" element supplies.
            this.QueryStyle = QueryStyles.TalmeVio;
            // The child collection is created once here and never replaced, so code holding a
            // reference to it stays valid after ReadXml.
            this.SetFunctions = new SetFunctionCollection();
            // Children reach this function through the collection's Parent, which is why the
            // collection points back here.
            this.SetFunctions.Parent = this;
            this.CombinationMode = SetFunctionCombinationModes.Union;
        }

        /// <summary>
        /// What type of SetFunction should be used to generate the query
        /// </summary>
        public QueryStyles QueryStyle { get; set; }

        public SetFunctionCombinationModes CombinationMode { get; set; }

        /// <summary>
        /// List of set functions to be applied on the results of this set function. Can be empty.
        /// </summary>
        public SetFunctionCollection SetFunctions { get; private set; }

        /// <summary>
        /// The cast assumes this function was attached through a SetFunctionCollection; a function
        /// not yet added returns null.
        /// </summary>
        public SetFunctionCollection ParentSetFunctions
        {
            get
            {
                return (SetFunctionCollection)this.Parent;
            }
        }

        /// <summary>
        /// Output an element description for the object to xml
        /// </summary>
        /// <param name="writer">Where to write data</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("setfunc");

            // The query style is written as its integer value in invariant culture, so a saved
            // layout reads back the same on any locale.
            writer.WriteAttributeString("querystyle", ((int)this.QueryStyle).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("combination", XmlVbConversion.ToXml(this.CombinationMode));

            // An empty child list writes nothing, so a "setfunc" element without "sets" means no
            // children.
            this.SetFunctions.WriteXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Load in from xml
        /// </summary>
        /// <param name="reader">Where to read data</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "setfunc")
                throw new Exception("Unexpected Node");

            // Read this before walking the attributes, because once the reader is on an attribute
            // it no longer reports whether the element was empty.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "querystyle":
                        this.QueryStyle = (QueryStyles)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "combination":
                        // This is the reverse of XmlVbConversion.ToXml in WriteXml and expects the
                        // mode as an integer string.
                        this.CombinationMode = (SetFunctionCombinationModes)Convert.ToInt32(reader.Value);
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read(); // Move to the Attribute up a level
                return;
            }

            // Read past the current element
            reader.Read();

            // Each branch must move the reader forward; the loop ends only on the closing
            // "setfunc" tag, so a truncated document never reaches it.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "setfunc":
                        {
                            reader.Read(); // Move to the Attribute up a level
                            return;
                        }
                    case "sets":
                        this.SetFunctions.ReadXml(reader);
                        break;

                    default:
                        // Unknown children are stepped over whole, so newer saved content still
                        // loads here.
                        reader.Skip(); // Ignore unknown Child elements
                        break;
                }
            }
        }

        /// <summary>
        /// Copies by writing the original to XML and reading it into a fresh instance of the same
        /// type, so child functions are copied too.
        /// </summary>
        public static SetFunction Clone(SetFunction original)
        {
            SetFunction newSetFunction;

            // A subclass missing from this chain throws, so each new set function type has to be
            // added here and in SetFunctionCollection.ReadXml.
            if (original is Filter)
                newSetFunction = new Filter();
            else if (original is Ranking)
                newSetFunction = new Ranking();
            else if (original is Sorting)
                newSetFunction = new Sorting();
            else if (original is Subset)
                newSetFunction = new Subset();
            else if (original is Search)
                newSetFunction = new Search();
            else if (original is SearchMultipleCriteria)
                newSetFunction = new SearchMultipleCriteria();
            else if (original is Distinct)
                newSetFunction = new Distinct();
            else if (original is SubsetGrouping)
                newSetFunction = new SubsetGrouping();
            else if (original is NonEmpty)
                newSetFunction = new NonEmpty();
            else if (original is Exists)
                newSetFunction = new Exists();
            else if (original is CustomSetFunction)
                newSetFunction = new CustomSetFunction();
            else if (original is AggregateSetMember)
                newSetFunction = new AggregateSetMember();
            else
                throw new NotImplementedException("'" + original.GetType().FullName + "' is not a recognised SetFunction.");

            newSetFunction.Xml = original.Xml;
            return newSetFunction;
        }
    }
}
