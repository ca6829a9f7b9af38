/*
 * Exposes a worksheet range as a read-only two-dimensional array variable of T. GetValues reads
 * the range's ValueArray, limited to the worksheet's used range for large ranges, converts each
 * cell through the abstract GetValue, and returns a zero-based array whatever bounds the source
 * had. StringRangeVariable2DArray and ObjectRangeVariable2DArray supply the per-cell conversion.
 * XML writing produces a "rangevariable2darray" element with the type name, an optional name
 * attribute and the range. Reading restores the name and the range and skips other children.
 */
using System.Xml.Schema;
using System.Xml.Serialization;


namespace TalmeVio.Model
{
    public abstract class RangeVariable2DArray<T> : RangeVariable, IVariable<T[,]>
    {
        /// <summary>
        /// Written as the "type" attribute but never read back; the constructor of the subclass
        /// fixes it.
        /// </summary>
        private string _typeName;

        protected abstract T GetValue(object val);

        /// <summary>
        /// Recomputed from the worksheet on every access; nothing is cached.
        /// </summary>
        public T[,] Value
        {
            get
            {
                return GetValues(); ;
            }
        }


        public override object BoxedValue
        {
            get
            {
                return this.Value;
            }
        }

        public RangeVariable2DArray(string typeName)
        {
            _typeName = typeName;
        }

        public RangeVariable2DArray(string typeName, Range oTarget)
            : this(typeName)
        {
            this.Range = oTarget;
        }

        public T[,] GetValues()
        {
            // When RangeIsOK is false or the checked range is null, the result is an empty 0x0
            // array, never null.
            if (this.RangeIsOK)
            {
                Range range = GetRangeToCheck();
                if (range == null)
                    return new T[0, 0];
                object[,] values = range.ValueArray;

                // Bounds are read from the array rather than assumed. A source spanning rows 1..3
                // and columns 1..2 gives a 3x2 result, with source [1,1] stored at result[0,0].
                int iFirstRow = values.GetLowerBound(0);
                int iLastRow = values.GetUpperBound(0);
                int iFirstCol = values.GetLowerBound(1);
                int iLastCol = values.GetUpperBound(1);

                T[,] result = new T[iLastRow - iFirstRow + 1, iLastCol - iFirstCol + 1];

                for (int iRow = iFirstRow; iRow <= iLastRow; iRow++)
                {
                    for (int iCol = iFirstCol; iCol <= iLastCol; iCol++)
                    {
                        T val = GetValue(values[iRow, iCol]);
                        result[iRow - iFirstRow, iCol - iFirstCol] = val;
                    }
                }

                return result;
            }
            return new T[0, 0];
        }


        public override object UnderlyingValue
        {
            // Unlike GetValues, this does not check RangeIsOK.
            get
            {
                Range range = GetRangeToCheck();
                return range == null ? null : range.Value;
            }
        }


        /// <summary>
        /// When Range.Count is 100 or more, the range is intersected with the worksheet's UsedRange
        /// so empty trailing cells are not read; smaller ranges are used as they are. Callers treat
        /// a null result as having no values.
        /// </summary>
        private Range GetRangeToCheck()
        {
            if (Range.Count >= 100)
                return Range.Intersect(Range.Worksheet.UsedRange);

            return Range;
        }


        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            this.WriteXml(writer, this.Name);
        }

        public override void WriteXml(System.Xml.XmlWriter writer, string XmlName)
        {
            writer.WriteStartElement("rangevariable2darray");
            writer.WriteAttributeString("type", _typeName);
            if (XmlName != null)
                writer.WriteAttributeString("name", XmlName);

            // The range is written only when RangeIsOK; otherwise the element carries just its
            // attributes, and reading it back leaves Range as it was.
            if (this.RangeIsOK)
                WriteRangeXml(writer);

            writer.WriteEndElement();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "rangevariable2darray")
                throw new System.Exception("Unexpected Node");

            // Taken before the attribute walk, which moves the reader off the element node.
            bool empty = reader.IsEmptyElement;

            //Read the attributes
            while (reader.MoveToNextAttribute())
            {
                // Only the "name" attribute is restored; "type" is ignored.
                if (reader.Name == "name")
                    this.Name = reader.Value;
            }

            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    // The closing tag of this element; stepping past it returns control to the
                    // caller at the next sibling.
                    case "rangevariable2darray":
                        reader.Read();
                        return;
                    case "range":
                        ReadRangeXml(reader);
                        continue;

                    default:
                        // Skip consumes an unrecognised child together with its whole subtree, so
                        // the loop cannot stall on it.
                        reader.Skip();
                        continue;
                }
            }
        }
    }


    public class StringRangeVariable2DArray : RangeVariable2DArray<string>
    {
        public StringRangeVariable2DArray() : base("String") { }
        public StringRangeVariable2DArray(Range oTarget) : base("String", oTarget) { }

        /// <summary>
        /// Null cells stay null; any other cell becomes its ToString text.
        /// </summary>
        protected override string GetValue(object value)
        {
            if (value == null)
                return null;

            return value.ToString();
        }
    }

    public class ObjectRangeVariable2DArray : RangeVariable2DArray<object>
    {
        public ObjectRangeVariable2DArray() : base("Object") { }
        public ObjectRangeVariable2DArray(Range oTarget) : base("Object", oTarget) { }

        /// <summary>
        /// Cell values are passed through unconverted.
        /// </summary>
        protected override object GetValue(object value)
        {
            return value;
        }
    }

}
