/*
 * Defines the filter items a query can carry and their XML form. Leaf items hold a typed value
 * variable with optional table and column names, comparison items add an operator, and combination
 * items hold a list of child items of any kind. FilterItemHelper.ReadNew picks the concrete class
 * from the element name, so each class's element name must match a case there.
 * CombinationFilterItem calls ReadNew for every child, which lets or and and items nest to any
 * depth. Attributes are read through a chain of ReadAttribute overrides, each handling its own
 * names and passing the rest to its base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
    /// <summary>
    /// Helper function to deserialise the correct filter item
    /// </summary>
    public static class FilterItemHelper
    {
        /// <summary>
        /// Expects the reader on a filter element's start tag. A recognised name yields a new item
        /// that reads itself, leaving the reader past its end tag. An unrecognised element is
        /// skipped whole and null is returned, so callers must allow null.
        /// </summary>
        public static IFilterItem ReadNew(ISerialisableObject sender, XmlReader reader)
        {
            IFilterItem fi;
            switch (reader.LocalName)
            {
                case "orfilter":
                    fi = new OrFilterItem();
                    break;
                case "andfilter":
                    fi = new AndFilterItem();
                    break;
                case "stringfilteritem":
                    fi = new StringFilterItem();
                    break;
                case "intfilteritem":
                    fi = new IntFilterItem();
                    break;
                case "doublefilteritem":
                    fi = new DoubleFilterItem();
                    break;
                case "datetimefilteritem":
                    fi = new DateTimeFilterItem();
                    break;
                case "boolfilteritem":
                    fi = new BoolFilterItem();
                    break;
                case "intnullfilteritem":
                    fi = new IntNullFilterItem();
                    break;
                case "doublenullfilteritem":
                    fi = new DoubleNullFilterItem();
                    break;
                case "datetimenullfilteritem":
                    fi = new DateTimeNullFilterItem();
                    break;
                case "boolnullfilteritem":
                    fi = new BoolNullFilterItem();
                    break;
                case "stringarrayfilteritem":
                    fi = new StringArrayFilterItem();
                    break;
                case "intarrayfilteritem":
                    fi = new IntArrayFilterItem();
                    break;
                case "doublearrayfilteritem":
                    fi = new DoubleArrayFilterItem();
                    break;
                case "datetimearrayfilteritem":
                    fi = new DateTimeArrayFilterItem();
                    break;
                case "boolarrayfilteritem":
                    fi = new BoolArrayFilterItem();
                    break;
                case "intnullarrayfilteritem":
                    fi = new IntNullArrayFilterItem();
                    break;
                case "doublenullarrayfilteritem":
                    fi = new DoubleNullArrayFilterItem();
                    break;
                case "datetimenullarrayfilteritem":
                    fi = new DateTimeNullArrayFilterItem();
                    break;
                case "boolnullarrayfilteritem":
                    fi = new BoolNullArrayFilterItem();
                    break;

                // Skip moves past the whole unknown subtree, so the caller's loop still advances
                // on names it does not know.
                default:
                    reader.Skip();
                    return null;
            }
            ((IXmlSerializable)fi).ReadXml(reader);
            return fi;
        }

    }

    /// <summary>
    /// (Abstract) Base class for filter items that contain collections of child filter items
    /// </summary>
    public abstract class CombinationFilterItem : SerialisableObject, IFilterItem
    {
        /// <summary>
        /// Set once by the subclass constructor. It names the element on write and is both the
        /// start and end tag ReadXml checks for.
        /// </summary>
        public string _elementName;
        protected CombinationFilterItem(string elementName)
        {
            _elementName = elementName;
            // Items is never null, but ReadXml appends to it without clearing, so reading into a
            // used instance adds to its existing children.
            Items = new List<IFilterItem>();
        }

        public string TableName { get; set; }

        public string ColumnName { get; set; }
        
        public List<IFilterItem> Items { get; private set; }
        
        /// <summary>
        /// Produces, for example, &lt;andfilter
        /// table="T"&gt;&lt;items&gt;...&lt;/items&gt;&lt;/andfilter&gt;, with each child writing
        /// its own element inside items.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(_elementName);
            WriteAttributes(writer);
            writer.WriteStartElement("items");
            foreach (IFilterItem fi in Items)
                ((IXmlSerializable)fi).WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != _elementName)
                throw new System.Exception("Unexpected Node");

            // Taken before the attribute loop, because on an attribute node IsEmptyElement reports
            // false.
            var isEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                ReadAttribute(reader);
            }

            if (isEmptyElement)
            {
                reader.Read();
                return;
            }

            // Moves from the start tag into the content. The items children and this element's end
            // tag are handled below, and any other child is skipped whole.
            reader.Read();
            while (true)
            {
                // Only this element's own end tag stops the loop. A nested child of the same name,
                // such as an orfilter inside an orfilter, is consumed whole by ReadNew inside
                // items and never seen here.
                if (reader.LocalName == _elementName)
                {
                    reader.Read();
                    break;
                }
                else if (reader.LocalName == "items")
                {
                    // An empty <items/> has no end tag, so one Read steps over it.
                    if (reader.IsEmptyElement)
                    {
                        reader.Read();
                        continue;
                    }
                    reader.Read();
                    // Each ReadNew call consumes one child element, skipped or read, until the
                    // reader reaches the items end tag, which the Read below steps past.
                    while (reader.LocalName != "items")
                    {
                        IFilterItem item = FilterItemHelper.ReadNew(this, reader);
                        if (item != null)
                            Items.Add(item);
                    }
                    reader.Read();
                }
                else
                    reader.Skip();
            }
        }

        /// <summary>
        /// Null or empty names are left out, so ReadXml finds no attribute for them and leaves
        /// those properties untouched.
        /// </summary>
        protected virtual void WriteAttributes(XmlWriter writer)
        {
            if (!String.IsNullOrEmpty(TableName))
                writer.WriteAttributeString("table", TableName);
            if (!String.IsNullOrEmpty(ColumnName))
                writer.WriteAttributeString("column", ColumnName);
        }

        /// <summary>
        /// Attributes other than table and column are ignored.
        /// </summary>
        protected virtual void ReadAttribute(XmlReader reader)
        {
            switch(reader.Name)
            {
                case "table":
                    TableName = reader.Value;
                    break;
                case "column":
                    ColumnName = reader.Value;
                    break;
            }
        }
    }

    /// <summary>
    /// Differs from AndFilterItem only in its element name; both share the child list and XML
    /// handling of the base.
    /// </summary>
    public class OrFilterItem : CombinationFilterItem
    {
        public OrFilterItem()
            : base("orfilter")
        {
        }
    }

    public class AndFilterItem : CombinationFilterItem
    {
        public AndFilterItem()
            : base("andfilter")
        {
        }
    }

    /// <summary>
    /// (Abstract) Base class for all filter items
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class FilterItem<T> : SerialisableObject, IFilterValueItem
    {
        private string _elementName;
        /// <summary>
        /// Leaves Value null until ReadXml finds a value child or a caller sets it.
        /// </summary>
        public FilterItem(string elementName)
        {
            _elementName = elementName;
        }

        public FilterItem(string elementName, IVariable<T> value)
        {
            _elementName = elementName;
            Value = value;
        }



        public string TableName { get; set; }


        public string ColumnName { get; set; }


        public IVariable<T> Value
        {
            get;
            set;
        }


        /// <summary>
        /// Exposes the typed Value through the untyped IVariable interface, for code that works
        /// with IFilterValueItem without knowing T.
        /// </summary>
        public IVariable Variable
        {
            get { return Value; }
        }

        /// <summary>
        /// Reads through Value, so Value must be set before this is used.
        /// </summary>
        public object ValueBoxed
        {
            get { return Value.BoxedValue; }
        }

        #region IXmlSerialize
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(_elementName);
            WriteAttributes(writer);
            // Value must be set here. The variable writes itself under the name value, which is
            // the name ReadXml looks for.
            Value.WriteXml(writer, "value");
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != _elementName)
                throw new System.Exception("Unexpected Node");

            var isEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                ReadAttribute(reader);
            }

            if (isEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                if (reader.LocalName == _elementName)
                {
                    // Steps past the end tag so the caller's loop, such as CombinationFilterItem's
                    // items loop, sees the next sibling.
                    reader.Read();
                    break; //finished reading child
                }

                // Every child goes through ReadUnknownElement, and only a variable named value is
                // kept. The as cast makes Value null when the variable's type argument is not T,
                // for example an IVariable<int> read into a StringFilterItem.
                object obj = base.ReadUnknownElement(reader);
                if (obj is IVariable)
                {
                    if (((IVariable)obj).Name == "value") Value = obj as IVariable<T>;
                }
            }
        }
        #endregion

        protected virtual void WriteAttributes(XmlWriter writer)
        {
            if (!String.IsNullOrEmpty(TableName))
                writer.WriteAttributeString("table", TableName);
            if (!String.IsNullOrEmpty(ColumnName))
                writer.WriteAttributeString("column", ColumnName);
        }

        protected virtual void ReadAttribute(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "table":
                    TableName = reader.Value;
                    break;
                case "column":
                    ColumnName = reader.Value;
                    break;
            }
        }
    }

    /// <summary>
    /// (Abstract) Base class for all simple filter items that can support the concept of operators
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ComparisonFilterItem<T> : FilterItem<T>, IComparisonFilterItem
    {
        public TalmeVio.ComparisonOperators Operator { get; set; }

        public ComparisonFilterItem(string elementName)
            : base(elementName)
        {
            // EqualTo is the operator in effect when the op attribute is absent.
            Operator = TalmeVio.ComparisonOperators.EqualTo;
        }

        public ComparisonFilterItem(string elementName, IVariable<T> value)
            : base(elementName, value)
        {
            Operator = TalmeVio.ComparisonOperators.EqualTo;
        }


        #region Xml

        protected override void WriteAttributes(System.Xml.XmlWriter writer)
        {
            // Derived attributes are written before base ones, so a StringFilterItem writes
            // searchtype, then op, then table and column.
            writer.WriteAttributeString("op", ((int)Operator).ToString());
            base.WriteAttributes(writer);
        }

        /// <summary>
        /// The op case is handled here, and every other name passes to FilterItem, which knows
        /// table and column.
        /// </summary>
        protected override void ReadAttribute(System.Xml.XmlReader reader)
        {
            switch (reader.Name)
            {
                case "op":
                    // The operator is stored as its integer enum value; non-numeric text makes
                    // Convert.ToInt32 throw.
                    Operator = (TalmeVio.ComparisonOperators)Convert.ToInt32(reader.Value);
                    break;
                default:
                    base.ReadAttribute(reader);
                    break;
            }
        }
        #endregion
    }

    /// <summary>
    /// String filter item
    /// </summary>
    public class StringFilterItem : ComparisonFilterItem<string>, IStringFilterItem
    {
        /// <summary>
        /// Read and written as an integer through the searchtype attribute, just as Operator uses
        /// op.
        /// </summary>
        public SearchStringTypes SearchType { get; set; }

        public StringFilterItem()
            : base("stringfilteritem")
        {
            // Contains is the search type used when searchtype is absent from the XML.
            SearchType = SearchStringTypes.Contains;
        }

        public StringFilterItem(IVariable<string> value)
            : base("stringfilteritem", value)
        {
            SearchType = SearchStringTypes.Contains;
        }

        protected override void WriteAttributes(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("searchtype", ((int)SearchType).ToString());
            base.WriteAttributes(writer);
        }

        protected override void ReadAttribute(System.Xml.XmlReader reader)
        {
            switch (reader.Name)
            {
                case "searchtype":
                    SearchType = (SearchStringTypes)Convert.ToInt32(reader.Value);
                    break;
                default:
                    base.ReadAttribute(reader);
                    break;
            }
        }

    }

    /// <summary>
    /// Integer filter item
    /// </summary>
    public class IntFilterItem : ComparisonFilterItem<Int32>
    {

        public IntFilterItem()
            : base("intfilteritem")
        {
        }

        public IntFilterItem(IVariable<Int32> value)
            : base("intfilteritem", value)
        {
        }


    }

    /// <summary>
    /// Like IntFilterItem and the types below, this only fixes T and an element name. That name
    /// must equal the matching case in ReadNew, here doublefilteritem.
    /// </summary>
    public class DoubleFilterItem : ComparisonFilterItem<double>
    {

        public DoubleFilterItem()
            : base("doublefilteritem")
        {
        }

        public DoubleFilterItem(IVariable<double> value)
            : base("doublefilteritem", value)
        {
        }


    }

    public class DateTimeFilterItem : ComparisonFilterItem<DateTime>
    {

        public DateTimeFilterItem()
            : base("datetimefilteritem")
        {
        }

        public DateTimeFilterItem(IVariable<DateTime> value)
            : base("datetimefilteritem", value)
        {
        }


    }


    public class BoolFilterItem : ComparisonFilterItem<bool>
    {

        public BoolFilterItem()
            : base("boolfilteritem")
        {
        }

        public BoolFilterItem(IVariable<bool> value)
            : base("boolfilteritem", value)
        {
        }


    }

    /// <summary>
    /// The nullable variants let the held value itself be null.
    /// </summary>
    public class IntNullFilterItem : ComparisonFilterItem<Int32?>
    {

        public IntNullFilterItem()
            : base("intnullfilteritem")
        {
        }

        public IntNullFilterItem(IVariable<Int32?> value)
            : base("intnullfilteritem", value)
        {
        }


    }

    public class DoubleNullFilterItem : ComparisonFilterItem<double?>
    {

        public DoubleNullFilterItem()
            : base("doublenullfilteritem")
        {
        }

        public DoubleNullFilterItem(IVariable<double?> value)
            : base("doublenullfilteritem", value)
        {
        }


    }

    public class DateTimeNullFilterItem : ComparisonFilterItem<DateTime?>
    {

        public DateTimeNullFilterItem()
            : base("datetimenullfilteritem")
        {
        }

        public DateTimeNullFilterItem(IVariable<DateTime?> value)
            : base("datetimenullfilteritem", value)
        {
        }


    }


    public class BoolNullFilterItem : ComparisonFilterItem<bool?>
    {

        public BoolNullFilterItem()
            : base("boolnullfilteritem")
        {
        }

        public BoolNullFilterItem(IVariable<bool?> value)
            : base("boolnullfilteritem", value)
        {
        }


    }
}
