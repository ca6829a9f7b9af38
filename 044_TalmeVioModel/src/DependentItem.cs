using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// The entity represents a TalmeVio item that has dependents.
    /// </summary>
    public class DependentItem : DependentItemBase
    {
        /// <summary>
        /// The arrow relations of ancestor.
        /// </summary>
        public DependentItemAncestors Ancestors { get; private set; }

        /// <summary>
        /// The arrow relations of Descendant.
        /// </summary>
        public DependentItemDescendants Descendants { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DependentItem()
        {
            Ancestors = new DependentItemAncestors();
            Descendants = new DependentItemDescendants();
        }

        /// <summary>
        /// Create a dependent
        /// </summary>
        /// <param name="book"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static DependentItem Create(Workbook book, IGuidObject obj)
        {
            // The sheet stays null when the object is on no worksheet, which is allowed only for a
            // workbook-level slicer; any other type found nowhere yields no item.
            Worksheet omsg = null;
            // Objects of any type not tested below keep Cell and a null sheet, so Create returns
            // null for them.
            ItemTypes type = ItemTypes.Cell;
            bool isNewSlicer = false;
            if (obj is Grid)
            {
                omsg = GetWorksheet<Grid>(book, (Grid)obj, Worksheet.GetGrids);
                type = ItemTypes.Grid;
            }
            else if (obj is Table)
            {
                omsg = GetWorksheet<Table>(book, (Table)obj, Worksheet.GetTables);
                type = ItemTypes.Table;
            }
            else if (obj is DimensionSlicer)
            {
                omsg = GetWorksheet<DimensionSlicer>(book, (DimensionSlicer)obj, Worksheet.GetSlicers);
                type = ItemTypes.DimensionSlicer;
                // A slicer found on no sheet may still belong to the workbook's own slicer list;
                // it is kept as an item with no sheet name.
                if (omsg == null)
                {
                    isNewSlicer = book.DimensionSlicers.Any(wbds => wbds.Slicer.Guid == obj.Guid);
                }
            }
            else if (obj is QueryGenerator)
            {
                omsg = GetWorksheet<QueryGenerator>(book, (QueryGenerator)obj, Worksheet.GetQueryGenerators);
                type = ItemTypes.QueryGenerator;
            }
            else if (obj is SmallMultipleChart)
            {
                omsg = GetWorksheet<SmallMultipleChart>(book, (SmallMultipleChart)obj, Worksheet.GetSmallMultipleCharts);
                type = ItemTypes.SmallMultipleChart;
            }

            // Null means the object could not be placed in the workbook, so callers must handle a
            // missing item rather than get one with an empty location.
            if (omsg == null && !isNewSlicer)
            {
                return null;
            }

            return new DependentItem()
                       {
                           ItemType = type,
                           SheetName = omsg != null ? omsg.Name : null,
                           ID = obj.Guid.ToString()
                       };
        }

        /// <summary>
        /// Obtain the worksheet of given dependent item.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="book"></param>
        /// <param name="obj"></param>
        /// <param name="getObjs"></param>
        /// <returns></returns>
        private static Worksheet GetWorksheet<T>(Workbook book, T obj, Func<Worksheet, System.Collections.Generic.IEnumerable<T>> getObjs)
        {
            // The first sheet whose list holds the object wins, so an object listed on two sheets
            // is reported on the earlier one in workbook order.
            foreach (Worksheet sht in book.Worksheets)
            {
                if (Contains(sht, obj, getObjs))
                {
                    return sht;
                }
            }
            
            return null;
        }

        /// <summary>
        /// To check whether the given worksheet contains the given item.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sheet"></param>
        /// <param name="obj"></param>
        /// <param name="getObjs"></param>
        /// <returns></returns>
        private static bool Contains<T>(Worksheet sheet, T obj, Func<Worksheet, System.Collections.Generic.IEnumerable<T>> getObjs)
        {
            // Contains uses the default equality of T, so a match depends on how T compares, not
            // on the Guid.
            return getObjs(sheet).Contains(obj);
        }
                
        #region Implementation of ISerialisableObject

        /// <summary>
        /// Reads the properties of the object from Xml.
        /// </summary>
        /// <param name="reader"> A System.Xml.XmlReader positioned on the item element. </param>
        /// <exception cref="!:System.Exception" >The reader is not positioned on an item element. </exception>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "item")
            {
                throw new Exception("Unexpected Node");
            }

            // Clearing first keeps a reused instance from mixing old relations with the ones read
            // now.
            Ancestors.Clear();
            Descendants.Clear();
            // IsEmptyElement must be captured before the attribute loop, since moving onto
            // attributes changes what the reader reports.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "type":
                        // A type attribute that is not an integer throws here; an integer outside
                        // the enum is accepted and cast as is.
                        ItemType = (ItemTypes)Convert.ToInt32(reader.Value);
                        break;
                    case "id":
                        ID = reader.Value;
                        break;
                    case "sheet":
                        SheetName = reader.Value;
                        break;
                }
            }
            // A self-closed item has no children and no end tag, so one Read moves past it.
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();
            // Loops until the closing item tag; each branch must advance the reader, or this never
            // ends, and input that ends before that tag leaves no exit.
            for (; ; )
            {
                switch (reader.LocalName)
                {
                    // Reaching the item name again here means the end tag, since a nested item
                    // would be skipped by the default branch only if named otherwise; Read steps
                    // past it.
                    case "item":
                        reader.Read();
                        return;
                    case "ancestors":
                        Ancestors.ReadXml(reader);
                        break;
                    case "descendants":
                        Descendants.ReadXml(reader);
                        break;
                    default:
                        // Unknown elements, including text and whitespace nodes, are skipped whole
                        // so newer content does not stop the read.
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the object to Xml.
        /// </summary>
        /// <param name="writer"> The System.Xml.XmlWriter to use to write the XML for this node. The writer must be open and positioned at the start of the element that this node represents.It is the callers responsibility to close the writer that is passed in.</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("item");
            writer.WriteAttributeString("type", Convert.ToInt32(ItemType)
                .ToString());
            writer.WriteAttributeString("id", ID);
            // SheetName is null for a workbook-level slicer; the attribute is then written without
            // a usable sheet and reads back as an empty string rather than null.
            writer.WriteAttributeString("sheet", SheetName);

            // Ancestors are written before descendants; ReadXml accepts either order.
            Ancestors.WriteXml(writer);
            Descendants.WriteXml(writer);

            writer.WriteEndElement();
        }

        #endregion

        #region local class

        /// <summary>
        /// Represents serialisable ancestors.
        /// </summary>
        public class DependentItemAncestors
            : SerialisableObjectCollection<DependentItemAncestor>
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            public DependentItemAncestors()
                : base("ancestors")
            { }
        }
        /// <summary>
        /// Represents serialisable descendants.
        /// </summary>
        public class DependentItemDescendants
            : SerialisableObjectCollection<DependentItemDescendant>
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            public DependentItemDescendants()
                : base("descendants")
            { }
        }

        /// <summary>
        /// This class represents an ancestor or a descendant. 
        /// </summary>
        public abstract class DependentItemRelation : DependentItemBase
        {
            /// <summary>
            /// The element name written and expected on read, "ancestor" or "descendant", so the
            /// two relation kinds share one reader and writer.
            /// </summary>
            private readonly string m_TagName;

            private bool m_IsDirectRelation;

            /// <summary>
            /// The default value is false.
            /// For which is True if the destination item is referenced directly based on
            /// the center item.
            /// </summary>
            public bool IsDirectRelation
            {
                get
                {
                    return m_IsDirectRelation;
                }
                set
                {
                    m_IsDirectRelation = value;
                }
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="ItemTag">Indicate the relation type is Ancestor or Descendant.</param>
            public DependentItemRelation(string ItemTag)
            {
                m_TagName = ItemTag;
            }

            #region Implementation of ISerialisableObject

            /// <summary>
            /// Reads the properties of the object from Xml.
            /// </summary>
            /// <param name="reader"> A System.Xml.XmlReader positioned on the relation element. </param>
            /// <exception cref="!:System.Exception" >The reader is not positioned on the expected relation element. </exception>
            public override void ReadXml(XmlReader reader)
            {
                // A relation read with the wrong subclass throws, which keeps ancestors and
                // descendants from being swapped on load.
                if (reader.LocalName != m_TagName)
                {
                    throw new Exception("Unexpected Node");
                }

                bool isEmpty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "type":
                            ItemType = (ItemTypes)Convert.ToInt32(reader.Value);
                            break;
                        case "id":
                            ID = reader.Value;
                            break;
                        case "sheet":
                            SheetName = reader.Value;
                            break;
                        case "isDirectRelation":
                            // A missing attribute leaves IsDirectRelation false, its default.
                            IsDirectRelation = SerialisableObject.IsTrue(reader.Value);
                            break;
                    }
                }
                if (isEmpty)
                {
                    reader.Read();
                    return;
                }
                reader.Read();
                // A relation element is expected to hold no children: if the next node is its own
                // end tag it is consumed, otherwise only that one node is skipped.
                if (reader.LocalName == m_TagName)
                {
                    reader.Read();
                }
                else
                {
                    reader.Skip();
                }
            }

            /// <summary>
            /// Writes the object to Xml.
            /// </summary>
            /// <param name="writer"> The System.Xml.XmlWriter to use to write the XML for this node. The writer must be open and positioned at the start of the element that this node represents.It is the callers responsibility to close the writer that is passed in.</param>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement(m_TagName);
                writer.WriteAttributeString("type", Convert.ToInt32(ItemType)
                        .ToString());
                writer.WriteAttributeString("id", ID);
                writer.WriteAttributeString("sheet", SheetName);
                writer.WriteAttributeString("isDirectRelation", SerialisableObject.BoolToString(IsDirectRelation));
                writer.WriteEndElement();
            }

            #endregion

        }

        /// <summary>
        /// Represents ancestor.
        /// </summary>
        public class DependentItemAncestor : DependentItemRelation
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            public DependentItemAncestor()
                : base("ancestor")
            { }
        }

        /// <summary>
        /// Represents descendant.
        /// </summary>
        public class DependentItemDescendant : DependentItemRelation
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            public DependentItemDescendant()
                : base("descendant")
            { }
        }

        /// <summary>
        /// Represent types of TalmeVio items which can have dependents.
        /// </summary>
        public enum ItemTypes
        {
            /// <summary>
            /// The Non-TalmeVio item.
            /// </summary>
            Cell = -1,
            /// <summary>
            /// TalmeVio grid.
            /// </summary>
            Grid,
            /// <summary>
            /// TalmeVio analystic component.
            /// </summary>
            AnalysisComponent,
            /// <summary>
            /// TalmeVio combox.
            /// </summary>
            Combobox,
            /// <summary>
            /// TalmeVio validation list.
            /// </summary>
            ValidationList,
            /// <summary>
            /// TalmeVio query table.
            /// </summary>
            QueryTable,
            /// <summary>
            /// TalmeVio dimension slicer.
            /// </summary>
            DimensionSlicer,
            /// <summary>
            /// TalmeVio map.
            /// </summary>
            Map,
            /// <summary>
            /// TalmeVio table.
            /// </summary>
            Table,
            /// <summary>
            /// TalmeVio qurey generator.
            /// </summary>
            QueryGenerator,
            /// <summary>
            /// TalmeVio small multiple chart.
            /// </summary>
            SmallMultipleChart,
            /// <summary>
            /// TalmeVio Label.
            /// </summary>
            Label,
            /// <summary>
            /// Represent FreestyleReport type component
            /// </summary>
            FreestyleReport,
            Error,
            NamedRange,
            ExtensionFormula,
            PagerControl,
            Repeater
        }

         #endregion

    }
}
