/*
 * Parses an XML multidimensional query result (a cellset) from an XmlReader and passes its parts
 * to a QueryReaderHandler as a series of events. ReadAll moves through the document in a fixed
 * order: optional AxesInfo, then CellInfo, then optional Axes, then format information, then
 * optional CellData. The handler's Read* flags decide which optional sections are read. AxesInfo
 * fills a per-axis, per-hierarchy table of property names, and the nested tuple readers later use
 * it to name and order member properties. The nested tuple readers share the outer reader's
 * XmlReader, handler, connection, aliases and that table, each reading one axis layout. Cell
 * values arrive either as per-cell XML elements or as base64 blocks of packed typed records, and
 * every numeric value reaches the handler as a double.
 */
namespace TalmeVio.Data.AnalysisServices
{
    using TalmeVio.Collections;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.Alias;
    using TalmeVio.Xml.Serialization;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Xml;

    ///<summary> Main Cellset Reader </summary>
    public class QueryReader : ReaderBase
    {
        /// <summary>
        /// Connection whose Type is put into thrown error messages; the tuple readers also pass it
        /// as the key when looking up member aliases.
        /// </summary>
        readonly Connection _conn;
        /// <summary>
        /// Alias lookup used by the tuple readers to replace member captions; it is only consulted
        /// when it reports aliases for the Members schema.
        /// </summary>
        readonly IConnectionAliasCollection _aliases;

        /// <summary>
        /// Maps each cell property element's local name, as listed in CellInfo, to its name
        /// attribute. ReadCells uses it to name cell properties, and OuptutFormats uses it to find
        /// the FORMAT_STRING property.
        /// </summary>
        Dictionary<string, string> _cellPropertyNames;
        /// <summary>
        /// Maps a cell property element's local name to the text of its Default child in CellInfo;
        /// properties without a Default have no entry.
        /// </summary>
        Dictionary<string, string> _cellPropertyDefaults;
        /// <summary>
        /// Indexed first by axis number and then by hierarchy position within a tuple. Each ordered
        /// dictionary maps a property element's local name to its name attribute, in the order
        /// HierarchyInfo lists them. It stays null when AxesInfo is not read.
        /// </summary>
        List<List<OrderedDictionary<string, string>>> _hierarchyPropertyNames;
        /// <summary>
        /// Maps measure unique names to format strings. Only NormAxisReader fills it, while the
        /// axes are read, and OuptutFormats hands it to the handler.
        /// </summary>
        Dictionary<string, string> _measureFormats;

        /// <summary>
        /// ReadAll reads this handler's flags without a null check, so it must be assigned before
        /// ReadAll is called.
        /// </summary>
        QueryReaderHandler _handler;

        /// <summary>
        /// NumberStyles.Float accepts surrounding white space, a leading sign, a decimal point and
        /// an exponent, but no thousands separators; it is used with the invariant culture for
        /// untyped cell text.
        /// </summary>
        const System.Globalization.NumberStyles parseNumberStyles = NumberStyles.Float;

        /// <summary>
        /// Picks the tuple reader for an axis from the local name of the element the shared
        /// XmlReader is on; that element names the layout of the axis. Subclasses can override the
        /// Create* methods to supply other readers.
        /// </summary>
        protected class TupleReaderFactory
        {
            protected internal virtual TupleReader Create(QueryReader reader)
            {
                // The choice depends only on the current node. For example, positioned on
                // <CrossProduct> it returns a CrossProductReader, and any name not listed throws
                // ArgumentException.
                switch (reader._xmlreader.LocalName)
                {
                    case "Tuples":
                        return CreateTuplesReader(reader);
                    case "CrossProduct":
                        return CreateCrossProductReader(reader);
                    case "NormTupleSet":
                        return CreateNormTupleSetReader(reader);
                    case "NormAxis":
                        return CreateNormAxisReader(reader);
                    default:
                        throw new ArgumentException("Invalid position: " + reader._xmlreader.LocalName);
                }
            }

            protected virtual TupleReader CreateTuplesReader(QueryReader reader)
            {
                return new TuplesReader(reader);
            }

            protected virtual TupleReader CreateCrossProductReader(QueryReader reader)
            {
                return new CrossProductReader(reader);
            }

            protected virtual TupleReader CreateNormTupleSetReader(QueryReader reader)
            {
                return new NormTupleSetReader(reader);
            }

            protected virtual TupleReader CreateNormAxisReader(QueryReader reader)
            {
                return new NormAxisReader(reader);
            }
        }

        /// <summary>
        /// Override hook; a new factory is built each time an axis needs a tuple reader.
        /// </summary>
        protected virtual TupleReaderFactory CreateTupleReaderFactory()
        {
            return new TupleReaderFactory();
        }

        /// <summary>
        /// Must be called with the XmlReader already on the first child of an Axis element, because
        /// the factory decides from that node's local name.
        /// </summary>
        TupleReader CreateTupleReader()
        {
            return CreateTupleReaderFactory().Create(this);
        }

        /// <summary>Create a Cellset reader</summary>
        /// <param name="reader">XmlReader positioned at root of document. ie. directly after &lt;root&gt;</param>
        public QueryReader(System.Globalization.CultureInfo currentCulture, XmlReader reader, Connection conn, IConnectionAliasCollection aliases)
            : base(currentCulture, reader)
        {
            // The culture and XmlReader go to ReaderBase; the connection and aliases are kept here
            // for error messages and caption aliasing.
            _conn = conn;
            _aliases = aliases;
        }


        /// <summary>The handler for data events</summary>
        public QueryReaderHandler Handler
        {
            get { return _handler; }
            set { _handler = value; }
        }

        /// <summary>
        /// Does all the reading calling the Handlers as appropriate.
        /// </summary>
        public void ReadAll()
        {
            // The scope returned by SerialisationCulture.BeginSerialisation is disposed when
            // ReadAll returns, including when it throws.
            using (SerialisationCulture.BeginSerialisation())
            {
                // MoveToContent skips the declaration and white space and lands on the root
                // element; an empty root means an empty cellset and no handler calls at all.
                _xmlreader.MoveToContent();
                // handle empty cellset
                if (_xmlreader.IsEmptyElement)
                {
                    return;
                }

                // move to content
                _xmlreader.Read();

                // Scans the root's children. Each case either skips a whole subtree or stops, so
                // the loop ends with the reader on the first OlapInfo, Axes or CellData element.
                bool needMoreData = true;
                while (needMoreData)
                {
                    // The match is on the qualified Name, so the schema element is recognised only
                    // with the xs prefix.
                    switch (_xmlreader.Name)
                    {
                        case "xs:schema":
                            _xmlreader.Skip();
                            break;
                        // Stop at root node elements
                        case "OlapInfo":
                        case "Axes":
                        case "CellData":
                            needMoreData = false;
                            break;
                        case "Exception":
                            // ReadAndThrowException always throws, so the loop never resumes after
                            // a root-level Exception.
                            ReadAndThrowException("root");
                            break;
                        // Nodes with no name, such as text or white space, and the end of the
                        // stream all have an empty Name; only the end of the stream is treated as
                        // a missing cellset.
                        case "":
                            if (_xmlreader.EOF)
                            {
                                throw new Exception("Didn't find Cellset");
                            }
                            _xmlreader.Skip();
                            break;
                        default:
                            _xmlreader.Skip();
                            break;
                    }
                }

                // ReadToFollowing only moves forward, so the sections must appear in the order
                // AxesInfo, CellInfo, Axes, CellData; a section that is needed but not found ahead
                // throws.
                if (_handler.ReadAxesInfo)
                {
                    // AxesInfo
                    if (!_xmlreader.ReadToFollowing("AxesInfo"))
                    {
                        throw new Exception("didnt find AxesInfo");
                    }
                    _handler.OnBeforeAxesInfo();
                    ReadAxesInfo();
                    _handler.OnAfterAxesInfo();
                }

                // CellInfo - needed to tell cells their format string
                if (!_xmlreader.ReadToFollowing("CellInfo"))
                {
                    throw new Exception("didnt find CellInfo");
                }
                ReadCellInfo();

                if (_handler.ReadAxes)
                {
                    // Axes
                    if (!_xmlreader.ReadToFollowing("Axes"))
                    {
                        throw new Exception("didnt find Axes");
                    }
                    _handler.OnBeforeAxes();
                    ReadAxes();
                    _handler.OnAfterAxes();
                }

                // Runs after Axes because NormAxisReader fills the measure formats while the axes
                // are read, and before CellData so the handler has the formats before any cell
                // arrives.
                OuptutFormats();

                if (_handler.ReadCellData)
                {
                    // Cells
                    if (!_xmlreader.ReadToFollowing("CellData"))
                    {
                        throw new Exception("didnt find CellData");
                    }
                    _handler.OnBeforeCells();
                    ReadCells();
                    _handler.OnAfterCells();
                }
            }
        }

        /// <summary>
        /// Reports the cell-level default format string and the measure formats together. Example:
        /// CellInfo holds &lt;Fmt
        /// name="FORMAT_STRING"&gt;&lt;Default&gt;#,0&lt;/Default&gt;&lt;/Fmt&gt;, so the key found
        /// is "Fmt" and cellFormat becomes "#,0". With no usable default and no measure formats,
        /// the handler is not called.
        /// </summary>
        void OuptutFormats()
        {
            string cellFormat = null;
            if (_cellPropertyNames != null)
            {
                // Work out which cell property is the formatstring and get it's default format IF it exists
                string key =
                    _cellPropertyNames.FirstOrDefault(kvp => kvp.Value == "FORMAT_STRING").Key;

                if (key != null)
                {
                    _cellPropertyDefaults.TryGetValue(key, out cellFormat);
                }
            }
            if (!string.IsNullOrEmpty(cellFormat) ||
                (_measureFormats != null && _measureFormats.Count > 0))
            {
                _handler.OnFormatInfo(cellFormat, _measureFormats);
            }
        }

        /// <summary>
        /// Builds and throws an exception from the Exception element at the current position.
        /// containingElementName records where it was found, such as "root", "CellData" or "Axis".
        /// The method never returns normally.
        /// </summary>
        private void ReadAndThrowException(string containingElementName)
        {
            long ErrorCode;
            string Description, Source, HelpFile;
            ReadException(out ErrorCode, out Description, out Source, out HelpFile);

            // A missing description is replaced so the message never ends with an empty line.
            if (string.IsNullOrEmpty(Description))
            {
                Description = "Found an Exception with no matching Error.";
            }

            // The message is a provider-specific prefix for the connection type, a newline, then
            // the server's description. The long error code is cast to int for DataException.
            DataException e = new DataException( DataProviderException.GetDataProviderMessage(_conn.Type.ToString(), 1) + Environment.NewLine + Description, (int) ErrorCode, containingElementName);
            // This one error code is rethrown as QueryCancelledException wrapping the
            // DataException; every other code throws the DataException itself.
            if (e.ErrorCode == -1055129590)
            {
                // Cancel watchers are listening for this exception type
                throw new QueryCancelledException(e);
            }

            throw e;
        }

        /// <summary>
        /// Gathers error details for ReadAndThrowException, and the reader must start on an
        /// Exception element. The do-while runs until Read returns false, which is the end of the
        /// document, so later matches overwrite earlier ones and the last Error seen wins. All
        /// outputs start as 0 or null.
        /// </summary>
        void ReadException(out long ErrorCode, out string Description, out string Source, out string HelpFile)
        {
            if (_xmlreader.LocalName != "Exception")
            {
                throw new Exception("Invalid position");
            }

            ErrorCode = 0;
            Description = null;
            Source = null;
            HelpFile = null;

            // Some Errors don't have any content so can't read to it if exranges only
            if (!_xmlreader.ReadToFollowing("Error"))
            {
                return;
            }

            do	// for each <Error>	... in first <Errors> in document
            {
                switch (_xmlreader.LocalName)
                {
                    case "Error":
                        // On the first pass the reader is on the Error element itself, whose name
                        // matches no case. MoveToNextAttribute from an element moves to its first
                        // attribute, so every attribute is visited once.
                        do	// for each attribute in <Error>
                        {
                            switch (_xmlreader.Name)
                            {
                                case "ErrorCode": ErrorCode = Convert.ToInt64(_xmlreader.Value); break;
                                case "Description": Description = _xmlreader.Value; break;
                                case "Source": Source = _xmlreader.Value; break;
                                case "HelpFile": HelpFile = _xmlreader.Value; break;
                            }
                        } while (_xmlreader.MoveToNextAttribute());
                        break;
                    case "ErrorCode":
                        ErrorCode = _xmlreader.ReadContentAsLong();
                        break;
                    case "Description":
                        Description = _xmlreader.ReadContentAsString();
                        break;
                    case "Source":
                        Source = _xmlreader.ReadContentAsString();
                        break;
                    case "HelpFile":
                        HelpFile = _xmlreader.ReadContentAsString();
                        break;
                }
            } while (_xmlreader.Read());
        }

        /// <summary>
        /// Rebuilds the hierarchy property table from AxesInfo. Each AxisInfo is either the slicer,
        /// which is skipped, or a numbered axis whose hierarchies are read. The method returns at
        /// the AxesInfo end tag.
        /// </summary>
        void ReadAxesInfo()
        {
            if (_xmlreader.LocalName != "AxesInfo")
            {
                throw new Exception("Invalid position");
            }
            _hierarchyPropertyNames = new List<List<OrderedDictionary<string, string>>>();
            while (_xmlreader.Read())
            {
                switch (_xmlreader.LocalName)
                {
                    case "AxisInfo":
                        // The first attribute is taken as the axis name, whatever its attribute
                        // name is.
                        string axisname = _xmlreader.GetAttribute(0);
                        axisname = ValidateAxisName(axisname);
                        if (axisname == "SlicerAxis")
                        {
                            _xmlreader.Skip();
                            // Skip can land directly on </AxesInfo>; the loop's next Read would
                            // move past that end tag and never see it, so the end is checked here.
                            if (_xmlreader.LocalName == "AxesInfo")
                            {
                                return;
                            }
                        }
                        else
                        {
                            // The axis number is the text after the first four characters. For
                            // example, "Axis1" gives 1 and "Axis10" gives 10; non-numeric text
                            // makes Convert.ToInt32 throw FormatException.
                            int axis = Convert.ToInt32(axisname.Substring(4));
                            ReadHierarchies(axis);
                        }
                        break;
                    case "AxesInfo":
                        return;
                }
            }
        }

        /// <summary>
        /// Hook applied to every axis name in both AxesInfo and Axes before the number is parsed;
        /// overrides can rewrite names that do not follow the four-character prefix form.
        /// </summary>
        protected virtual string ValidateAxisName(string axisName)
        {
            return axisName;
        }

        /// <summary>Called for each axis found in AxesInfo</summary>
        /// <param name="axis">Axis number Eg: 0 for COLUMNS, 1 for ROWS etc</param>
        void ReadHierarchies(int axis)
        {
            if (_xmlreader.LocalName != "AxisInfo")
            {
                throw new Exception("Invalid position");
            }

            if (_xmlreader.IsEmptyElement)
            {
                return;
            }

            _xmlreader.Read();

            if (_xmlreader.LocalName == "AxisInfo" &&
                _xmlreader.NodeType == XmlNodeType.EndElement)
            {
                return;
            }

            // Pads the table with empty lists so that index axis exists even if axes are numbered
            // with gaps or out of order. For example, a first AxisInfo named Axis2 adds three
            // lists.
            while (_hierarchyPropertyNames.Count <= axis)
            {
                _hierarchyPropertyNames.Add(new List<OrderedDictionary<string, string>>());
            }
            List<OrderedDictionary<string, string>> thisAxisInfos = _hierarchyPropertyNames[axis];

            // Moves past any leading nodes to the first HierarchyInfo of this axis.
            if (_xmlreader.LocalName != "HierarchyInfo") _xmlreader.ReadToFollowing("HierarchyInfo");

            // Each HierarchyInfo gets its own dictionary, added in document order, so a
            // dictionary's index is the hierarchy's position within a tuple. The loop relies on
            // ReadHierarchy leaving the reader on the node after that hierarchy's end tag.
            while (_xmlreader.LocalName == "HierarchyInfo")
            {
                OrderedDictionary<string, string> hierPropNames = new OrderedDictionary<string, string>();
                thisAxisInfos.Add(hierPropNames);
                ReadHierarchy(axis, hierPropNames);
            }
        }

        /// <summary>
        /// Reads one HierarchyInfo, records its extra property elements in hierPropNames, and
        /// reports the hierarchy through OnAxesInfo. It leaves the reader on the node after the
        /// hierarchy.
        /// </summary>
        void ReadHierarchy(int axis, OrderedDictionary<string, string> hierPropNames)
        {
            // Captured before moving to an attribute, because IsEmptyElement reports false while
            // the reader is on an attribute.
            bool isEmpty = _xmlreader.IsEmptyElement;

            _xmlreader.MoveToFirstAttribute();
            // The first attribute is taken as the hierarchy's unique name.
            string un = _xmlreader.Value;
            List<string> props = null;

            if (isEmpty)
            {
                // An empty HierarchyInfo has no properties, so props is passed as null; Read then
                // steps from the attribute to the next node.
                OnAxesInfo(axis, un, props);
                _xmlreader.Read();
                return;
            }

            while (_xmlreader.Read())	// For each child element of HierarchyInfo
            {
                switch (_xmlreader.LocalName)
                {
                    case "UName":
                    case "Caption":
                    case "LName":
                    case "LNum":
                    case "DisplayInfo":
                        //ignore
                        break;
                    // Reaching the HierarchyInfo end tag completes the hierarchy: it is reported,
                    // and the reader steps past the end tag.
                    case "HierarchyInfo":
                        OnAxesInfo(axis, un, props);
                        _xmlreader.Read();
                        return;
                    default:
                        // props is created on first need, so the handler gets null rather than an
                        // empty list when only the standard children are present.
                        if (props == null)
                        {
                            props = new List<string>();
                        }
                        string elementName = _xmlreader.LocalName;
                        string keyValue = _xmlreader.GetAttribute("name");
                        // The element's local name becomes the key that member elements later use,
                        // and its name attribute is the property name reported to the handler.
                        AddHierarchyProperty(hierPropNames, props, elementName, keyValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Override hook. The default appends the property name to the list for the handler and
        /// records local name → name for translating member properties; a duplicate local name goes
        /// to hierPropNames.Add.
        /// </summary>
        protected virtual void AddHierarchyProperty(OrderedDictionary<string, string> hierPropNames, List<string> props, string key, string val)
        {
            props.Add(val);
            hierPropNames.Add(key, val);
        }

        /// <summary>
        /// Override hook for the hierarchy report; the default passes it straight to the handler.
        /// </summary>
        protected virtual void OnAxesInfo(int axis, string un, List<string> props)
        {
            _handler.OnAxesInfo(axis, un, props);
        }

        /// <summary>
        /// Reads each Axis element under Axes, and the reader must start on Axes. The slicer is
        /// either read as filter tuples or skipped, as the handler requests. A numbered axis is
        /// given to a tuple reader chosen by its first child element.
        /// </summary>
        void ReadAxes()
        {
            if (_xmlreader.LocalName != "Axes")
            {
                throw new Exception("Invalid position");
            }

            // some queries have no axes at all
            if (_xmlreader.IsEmptyElement)
            {
                return;
            }

            // MOVE TO CONTENT
            while (_xmlreader.Read())
            {
                switch (_xmlreader.LocalName)
                {
                    case "Axis":
                        // If this has the "name" attribute, it has something we might need, and we should handle it.
                        _xmlreader.MoveToFirstAttribute();
                        if (_xmlreader.Value == "SlicerAxis")
                        {

                            if (_handler.ReadAxesFilters)
                            {
                                // Move to <Tuples>
                                _xmlreader.Read();
                                var reader = CreateTupleReader();
                                reader.ReadFilterTuples();
                            }
                            else
                            {
                                _xmlreader.Skip();
                                // As in ReadAxesInfo, Skip can land on </Axes>, which the loop's
                                // next Read would step past unseen.
                                if (_xmlreader.LocalName == "Axes")
                                {
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Normal Axis
                            string axisname = _xmlreader.Value;
                            axisname = ValidateAxisName(axisname);
                            // Same four-character prefix rule as in ReadAxesInfo, so a name like
                            // "Axis0" gives axis 0.
                            int axis = Convert.ToInt32(axisname.Substring(4));
                            // move to <Tuples>
                            _xmlreader.Read();
                            var reader = CreateTupleReader();
                            reader.ReadTuples(axis);
                        }
                        break;
                    case "Axes":
                        return;
                }
            }
        }

        /// <summary>
        /// Reads a typed element's content and returns it as display text. o receives the parsed
        /// value: a double, DateTime or bool when xsi:type yields one, in that order of preference,
        /// and otherwise the raw text. Typed values are turned into text by
        /// DataTypeConversion.ToString for the reader's current culture.
        /// </summary>
        protected string ReadElementContentToLocalString(out object o)
        {
            // The type attribute is read while the reader is still on the element, before
            // ReadElementContent moves past it.
            string type = _xmlreader.GetAttribute("xsi:type");
            string text;
            double? number;
            DateTime? date;
            bool? boolean;
            ReadElementContent(type, out text, out number, out date, out boolean);

            if (number.HasValue)
            {
                o = number.Value;
                return DataTypeConversion.ToString(_currentCulture, number.Value, null);
            }
            if (date.HasValue)
            {
                o = date.Value;
                return DataTypeConversion.ToString(_currentCulture, date.Value, null);
            }
            if (boolean.HasValue)
            {
                o = boolean.Value;
                return DataTypeConversion.ToString(_currentCulture, boolean.Value, null);
            }

            o = text;
            return text;
        }

        /// <summary>
        /// Fills both cell property tables from CellInfo. Each non-Default child maps its local
        /// name to its name attribute and becomes the current key. A following Default element
        /// gives that key its default value. The method ends by stepping past the CellInfo end tag.
        /// </summary>
        void ReadCellInfo()
        {
            if (_xmlreader.LocalName != "CellInfo")
            {
                throw new Exception("Invalid position");
            }

            _cellPropertyNames = new Dictionary<string, string>();
            _cellPropertyDefaults = new Dictionary<string, string>();
            string propertyKey = null;

            while (_xmlreader.Read())
            {
                switch (_xmlreader.LocalName)
                {
                    case "CellInfo":
                        _xmlreader.Read();
                        return;
                    case "Default":
                        // Default is tied to the most recently seen property element, so it must
                        // come inside or right after that property; propertyKey is null if a
                        // Default comes first.
                        _cellPropertyDefaults.Add(propertyKey, _xmlreader.ReadElementContentAsString());
                        break;
                    default:
                        propertyKey = _xmlreader.LocalName;
                        _cellPropertyNames.Add(propertyKey, _xmlreader.GetAttribute("name"));
                        break;
                }
            }
        }

        /// <summary>
        /// Walks CellData and reports each cell to the handler. Values may come as Cell elements
        /// with Value, FormatString and property children, or as packed CellSet data. The loop
        /// never advances the reader by itself: every case moves it, through Read, TryReadValue,
        /// ReadCellSet or by throwing, and a new case must do the same.
        /// </summary>
        void ReadCells()
        {
            if (_xmlreader.LocalName != "CellData")
            {
                throw new Exception("Invalid position");
            }

            // no cells at all
            if (_xmlreader.IsEmptyElement)
            {
                return;
            }

            _xmlreader.Read();

            // cell flips on each Cell node, to true at a start tag and back to false at its end
            // tag. The per-cell variables below are filled between the two and reset at every
            // start.
            bool cell = false;
            // Shared with ReadCellSet by ref, so packed cells continue numbering from the last
            // ordinal seen here.
            int cellIdx = 0;
            double? value = null;
            string formatString = null;
            string text = null;
            bool? boolValue = null;
            bool valueOk = true;
            long errorNumber = 0;
            string errorDescription = null;
            OrderedDictionary<string, string> props = null;

            while (true)
            {
                switch (_xmlreader.LocalName)
                {
                    case "CellSet":
                        ReadCellSet(ref cellIdx);
                        break;
                    case "Cell":
                        cell = !cell;
                        if (cell)
                        {
                            // Read before MoveToFirstAttribute, because on an attribute
                            // IsEmptyElement is false.
                            bool isEmpty = _xmlreader.IsEmptyElement;
                            _xmlreader.MoveToFirstAttribute();
                            // The first attribute is parsed as the cell ordinal with the invariant
                            // culture; non-numeric text throws FormatException.
                            cellIdx = int.Parse(_xmlreader.Value, CultureInfo.InvariantCulture);
                            value = null;
                            formatString = null;
                            text = null;
                            boolValue = null;
                            valueOk = true;
                            errorNumber = 0;
                            errorDescription = null;
                            props = null;
                            if (isEmpty)
                            {
                                // An empty <Cell/> never reaches the end-tag branch, so it
                                // produces no OnCell call at all.
                                cell = false;
                            }
                        }
                        else
                        {
                            // At the end tag exactly one OnCell overload is called, in this
                            // priority: an error, then non-empty text, then a boolean, then the
                            // numeric value with its format string. The numeric value may be null.
                            if (!valueOk)
                            {
                                _handler.OnCell(cellIdx, errorNumber, errorDescription, props);
                            }
                            else if (!string.IsNullOrEmpty(text))
                            {
                                _handler.OnCell(cellIdx, text, props);
                            }
                            else if (boolValue.HasValue)
                            {
                                _handler.OnCell(cellIdx, boolValue, props);
                            }
                            else
                            {
                                _handler.OnCell(cellIdx, value, formatString, props);
                            }
                        }
                        _xmlreader.Read();
                        break;
                    case "Value":
                        // An empty Value element leaves the cell's value null and steps past it.
                        if (_xmlreader.IsEmptyElement)
                        {
                            value = null;
                            _xmlreader.Read();
                        }
                        else
                        {
                            // TryReadValue returns false when the Value holds an Error child; the
                            // cell is then reported with the error number and description instead
                            // of a value.
                            valueOk = TryReadValue(out value, out text, out boolValue, out errorNumber, out errorDescription);
                        }
                        break;
                    case "FormatString":
                        long formatErrorNumber;
                        string formatErrorDescription;
                        // Only the format text is kept; any error details inside FormatString are
                        // discarded.
                        TryReadValue(out formatString, out formatErrorNumber, out formatErrorDescription);
                        break;
                    case "CellData":
                        return;
                    case "Exception":
                        ReadAndThrowException("CellData");
                        break;
                    default:
                        // Every other element is a cell property; props stays null for cells
                        // without properties.
                        if (props == null)
                        {
                            props = new OrderedDictionary<string, string>();
                        }
                        string propertyKey = _xmlreader.LocalName;
                        string propertyName;
                        if (!_cellPropertyNames.TryGetValue(propertyKey, out propertyName))
                        {
                            // A property not listed in CellInfo is named by its upper-cased local
                            // name; for example, <Lang> becomes "LANG".
                            propertyName = propertyKey.ToUpper();
                        }
                        string propertyValue;
                        long propertyErrorNumber;
                        string propertyErrorDescription;
                        // A property's error details are kept apart from the cell's error fields.
                        // valueOk is unaffected, so the cell is not marked as failed.
                        TryReadValue(out propertyValue, out propertyErrorNumber, out propertyErrorDescription);
                        props.Add(propertyName, propertyValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Decodes each Data element as packed cells of 9 bytes each: a type byte followed by 8
        /// value bytes. cellIdx goes up once per record, including empty ones, so indexes stay
        /// aligned with record positions. The method ends by stepping past the CellSet end tag.
        /// </summary>
        void ReadCellSet(ref int cellIdx)
        {
            _xmlreader.Read();
            while (true)
            {
                switch (_xmlreader.LocalName)
                {
                    case "CellSet":
                        _xmlreader.Read();
                        return;
                    case "Data":
                        // After ReadElementContentAsString the reader is already on the next node,
                        // which ReadAcrossDataSegments expects to be the following Data element.
                        byte[] bytes = Convert.FromBase64String(_xmlreader.ReadElementContentAsString());
                        int bp = 0;
                        while (bp < bytes.Length)
                        {
                            // A record can straddle two Data elements. For example, with 20 bytes
                            // and bp at 18 only 2 bytes remain, so 7 more are taken from the next
                            // Data element, and decoding goes on there from offset 7.
                            if (bp + 9 > bytes.Length)
                            {
                                byte[] cellBytes = ReadAcrossDataSegments(ref bytes, ref bp, 9);
                                ReadCellBytes(cellIdx, cellBytes, 0);
                            }
                            else
                            {
                                ReadCellBytes(cellIdx, bytes, bp);
                                bp += 9;
                            }
                            cellIdx++;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Joins a record split across Data elements. It copies the available tail of bytes, then
        /// the rest from the next Data element, and replaces bytes and pos so the caller continues
        /// after the joined record. Example: length 20, pos 18, required 9 gives available 2 and
        /// remaining 7, so pos becomes 7. Array.Copy throws if the next segment is shorter than
        /// remaining.
        /// </summary>
        byte[] ReadAcrossDataSegments(ref byte[] bytes, ref int pos, int requiredLength)
        {
            if (_xmlreader.LocalName != "Data")
            {
                throw new ArgumentException("Ran out of Data elements");
            }

            byte[] nextBytes = Convert.FromBase64String(_xmlreader.ReadElementContentAsString());
            byte[] result = new byte[requiredLength];
            int available = bytes.Length - pos;
            int remaining = requiredLength - available;
            Array.Copy(bytes, pos, result, 0, available);
            Array.Copy(nextBytes, 0, result, available, remaining);
            bytes = nextBytes;
            pos = remaining;
            return result;
        }

        /// <summary>
        /// Records with type 0 or 1 produce no OnCell call, so such cells are simply absent for the
        /// handler while the index still advances.
        /// </summary>
        void ReadCellBytes(int cellIdx, byte[] bytes, int pos)
        {
            if (bytes[pos] == 0 || bytes[pos] == 1)
            {
                return;
            }
            ReadCellBytesImpl(cellIdx, bytes, pos);
        }

        /// <summary>
        /// The type byte picks how the 8 bytes after it are read, and every result is widened to
        /// double and reported with no format or properties. BitConverter reads in the machine's
        /// byte order. UI8 and Int64 values above 2^53 lose precision in the double.
        /// </summary>
        void ReadCellBytesImpl(int cellIdx, byte[] bytes, int pos)
        {
            double value;
            switch (bytes[pos])
            {
                case 0://DBTYPE_EMPTY:
                case 1://DBTYPE_NULL:
                    return;
                case 2://DBTYPE_I2:
                    value = GetInt16(bytes, pos + 1);
                    break;
                case 3://DBTYPE_I4:
                    value = GetInt32(bytes, pos + 1);
                    break;
                case 4://DBTYPE_R4:
                    value = GetSingle(bytes, pos + 1);
                    break;
                case 5://DBTYPE_R8:
                // The date value is passed on as its raw double, unconverted, just like R8.
                case 7://DBTYPE_DATE:
                    value = GetDouble(bytes, pos + 1);
                    break;
                case 6://DBTYPE_CY:
                    // Currency is a 64-bit integer scaled by 10000; for example, raw 123450000
                    // becomes 12345.
                    value = (double)GetCurrency(bytes, pos + 1);
                    break;
                case 11://DBTYPE_BOOL:
                    value = GetBoolean(bytes, pos + 1) ? 1 : 0;
                    break;
                case 16://DBTYPE_I1:
                    // The byte is reinterpreted as signed, so 0xFF becomes -1.
                    value = unchecked((sbyte)GetByte(bytes, pos + 1));
                    break;
                case 17://DBTYPE_UI1:
                    value = GetByte(bytes, pos + 1);
                    break;
                case 18://DBTYPE_UI2:
                    value = GetUInt16(bytes, pos + 1);
                    break;
                case 19://DBTYPE_UI4:
                    value = GetUInt32(bytes, pos + 1);
                    break;
                case 21://DBTYPE_UI8:
                case 23:
                    value = GetUInt64(bytes, pos + 1);
                    break;
                default:
                    // Any type code not listed, including 20, is read as a signed 64-bit integer.
                    value = GetInt64(bytes, pos + 1);
                    break;
            }
            _handler.OnCell(cellIdx, value, null, null);
        }

        /// <summary>
        /// For example, raw 25000 gives 2.5m; the decimal division keeps all four fractional digits
        /// exactly.
        /// </summary>
        static decimal GetCurrency(byte[] bytes, int pos)
        {
            return BitConverter.ToInt64(bytes, pos) / 10000m;
        }

        static byte GetByte(byte[] bytes, int pos)
        {
            return bytes[pos];
        }

        static short GetInt16(byte[] bytes, int pos)
        {
            return BitConverter.ToInt16(bytes, pos);
        }

        static int GetInt32(byte[] bytes, int pos)
        {
            return BitConverter.ToInt32(bytes, pos);
        }

        static long GetInt64(byte[] bytes, int pos)
        {
            return BitConverter.ToInt64(bytes, pos);
        }

        static ushort GetUInt16(byte[] bytes, int pos)
        {
            return BitConverter.ToUInt16(bytes, pos);
        }

        static uint GetUInt32(byte[] bytes, int pos)
        {
            return BitConverter.ToUInt32(bytes, pos);
        }

        static ulong GetUInt64(byte[] bytes, int pos)
        {
            return BitConverter.ToUInt64(bytes, pos);
        }

        static float GetSingle(byte[] bytes, int pos)
        {
            return BitConverter.ToSingle(bytes, pos);
        }

        static double GetDouble(byte[] bytes, int pos)
        {
            return BitConverter.ToDouble(bytes, pos);
        }

        /// <summary>
        /// BitConverter.ToBoolean is true for any nonzero byte.
        /// </summary>
        static bool GetBoolean(byte[] bytes, int pos)
        {
            return BitConverter.ToBoolean(bytes, pos);
        }

        /// <summary>
        /// Interprets the 8 bytes as an OLE Automation date number; only the key readers use this,
        /// so member captions can show dates.
        /// </summary>
        static DateTime GetDateTime(byte[] bytes, int pos)
        {
            return DateTime.FromOADate(BitConverter.ToDouble(bytes, pos));
        }

        /// <summary>
        /// Reads a Value element and sorts its content into a number, text or boolean, and returns
        /// false if it held an Error. Untyped text that parses as an invariant number becomes Value
        /// and Text is cleared; for example, "1E3" gives 1000. Typed content is split by
        /// ParseElementContent, and a date becomes its OLE Automation double.
        /// </summary>
        bool TryReadValue(out double? Value, out string Text, out bool? Bool, out long ErrorNumber, out string ErrorDescription)
        {
            // The type attribute has to be read now, while the reader is on the element; the call
            // below moves past it.
            string type = _xmlreader.GetAttribute("xsi:type");
            bool ok = TryReadValue(out Text, out ErrorNumber, out ErrorDescription);
            Value = null;
            Bool = null;

            if (ok && !string.IsNullOrEmpty(Text))
            {
                if (string.IsNullOrEmpty(type))
                {
                    double number;
                    if (double.TryParse(Text, parseNumberStyles, CultureInfo.InvariantCulture, out number))
                    {
                        Value = number;
                        Text = null;
                    }
                }
                else
                {
                    DateTime? date;
                    bool? boolean;
                    ParseElementContent(type, Text, out Text, out Value, out date, out boolean);
                    // Only when the typed content produced neither a number nor text is a date or
                    // boolean used, with the date taking priority.
                    if (!Value.HasValue && Text == null)
                    {
                        if (date.HasValue)
                        {
                            Value = date.Value.ToOADate();
                        }
                        else if (boolean.HasValue)
                        {
                            Bool = boolean.Value;
                        }
                    }
                }
            }

            // NaN is reported as the text "NaN" rather than a number, so ReadCells passes it
            // through the text overload.
            if (Value.HasValue && double.IsNaN(Value.Value))
            {
                Value = null;
                Text = "NaN";
            }
            return ok;
        }

        /// <summary>
        /// Reads the text of a simple element and leaves the reader after its end tag. For example,
        /// &lt;Value&gt;12&lt;/Value&gt; gives "12" and true. A non-text first child, or an
        /// immediate end tag, is passed to TryReadErrorValue.
        /// </summary>
        bool TryReadValue(out string Text, out long ErrorNumber, out string ErrorDescription)
        {
            if (_xmlreader.IsEmptyElement)
            {
                Text = null;
                ErrorNumber = 0;
                ErrorDescription = null;
                _xmlreader.Read();
                return true;
            }

            string elementName = _xmlreader.LocalName;
            _xmlreader.Read();
            if (_xmlreader.NodeType == XmlNodeType.Text)
            {
                Text = _xmlreader.Value;
                ErrorNumber = 0;
                ErrorDescription = null;
                // move past the text and the end element
                _xmlreader.Read();
                _xmlreader.Read();
                return true;
            }

            return TryReadErrorValue(elementName, out Text, out ErrorNumber, out ErrorDescription);
        }

        /// <summary>
        /// Scans forward until a node whose local name equals ElementName, which is normally the
        /// element's end tag, then steps past it. An Error element sets the result to false, and
        /// ErrorCode and Description children are captured. Example:
        /// &lt;Value&gt;&lt;Error&gt;&lt;ErrorCode&gt;5&lt;/ErrorCode&gt;&lt;Description&gt;x&lt;/Description&gt;&lt;/Error&gt;&lt;/Value&gt;
        /// gives false, 5 and "x". &lt;Value&gt;&lt;/Value&gt; returns true with null text.
        /// </summary>
        bool TryReadErrorValue(string ElementName, out string Text, out long ErrorNumber, out string ErrorDescription)
        {
            Text = null;
            ErrorNumber = 0;
            ErrorDescription = null;
            bool ok = true;

            while (true)
            {
                if (_xmlreader.LocalName == ElementName)
                {
                    _xmlreader.Read();
                    return ok;
                }

                switch (_xmlreader.LocalName)
                {
                    case "Error":
                        ok = false;
                        _xmlreader.Read();
                        break;
                    case "ErrorCode":
                        ErrorNumber = _xmlreader.ReadElementContentAsLong();
                        break;
                    case "Description":
                        ErrorDescription = _xmlreader.ReadElementContentAsString();
                        break;
                    default:
                        if (!_xmlreader.Read())
                        {
                            // The end of the stream also ends the scan, returning whatever has
                            // been gathered.
                            return ok;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Base for the readers of one axis layout. Being nested, it uses the outer reader's
        /// private XmlReader, handler and tables through _reader, so all readers move one shared
        /// position.
        /// </summary>
        protected internal abstract class TupleReader
        {
            protected QueryReader _reader;

            protected TupleReader(QueryReader reader)
            {
                _reader = reader;
            }

            /// <summary>returns false if no more data</summary>
            /// <param name="expectedElName">Read through to this element</param>
            /// <param name="findElName">find this element</param>
            /// <returns>returns true if there is an element, false if there is no more data</returns>
            protected bool TryInitReadTo(string expectedElName, string findElName)
            {
                // The caller must be on the expected element. An empty element, or an end tag
                // reached before findElName, means the axis has no content, and the reader is left
                // past it. Reaching the end of the stream without finding findElName throws.
                if (_reader._xmlreader.LocalName != expectedElName)
                {
                    throw new Exception("Invalid position");
                }

                if (_reader._xmlreader.IsEmptyElement)
                {
                    _reader._xmlreader.Read();
                    return false;
                }

                while (_reader._xmlreader.Read() && _reader._xmlreader.LocalName != findElName)
                {
                    if (_reader._xmlreader.LocalName == expectedElName)
                    {
                        _reader._xmlreader.Read();
                        return false;
                    }
                }

                if (_reader._xmlreader.LocalName != findElName)
                {
                    throw new Exception("Didn't find " + findElName);
                }
                return true;
            }

            /// <summary>
            /// Reads the slicer axis. Readers that do not support it throw.
            /// </summary>
            internal abstract void ReadFilterTuples();
            /// <summary>
            /// Reads one numbered axis and reports its members through the handler.
            /// </summary>
            internal abstract void ReadTuples(int Axis);
        }

        /// <summary>
        /// Reads the Tuples layout, where each Tuple lists one Member per hierarchy and each member
        /// is reported when its end tag is reached. Tuple and Member are tracked by toggling, which
        /// depends on every one having a start and an end tag.
        /// </summary>
        protected class TuplesReader : TupleReader
        {
            protected internal TuplesReader(QueryReader reader) : base(reader)
            {
            }

            internal override void ReadFilterTuples()
            {
                // The slicer uses axis -1, which skips the hierarchy property lookup because that
                // requires axis > -1.
                ReadTuples(-1);
            }

            internal override void ReadTuples(int axis)
            {
                if (!TryInitReadTo("Tuples", "Tuple"))
                {
                    return;
                }

                int pos = 0;
                bool tuple = false;

                bool member = false;
                string un = null;
                string caption = null;
                string lvlname = null;
                int lvlnumber = 0;
                MemberDisplayInfo dispinfo = 0;
                PropertyCollection props = null;

                SchemaAlias _schemaAlias;
                // Captions are resolved through aliases only when the connection has aliases for
                // the Members schema.
                bool _hasAliases = _reader._aliases.TryGetAliases(_reader._conn, Schemas.Members, out _schemaAlias) && _schemaAlias.HasAliases;
                var _schemaLevelAlias = (SchemaAliasByLevel) _schemaAlias;

                while (true)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "Tuples":
                            _reader._xmlreader.Read();
                            return;
                        case "Tuple":
                            tuple = !tuple;
                            // pos restarts at -1 so that the first Member of each tuple, after its
                            // increment, reports position 0, which is its hierarchy index.
                            if (tuple)
                                pos = -1;
                            _reader._xmlreader.Read();
                            break;
                        case "Member":
                            member = !member;
                            if (member)
                            {
                                un = null;
                                caption = null;
                                lvlname = null;
                                lvlnumber = 0;
                                dispinfo = 0;
                                props = null;
                                pos++;
                            }
                            else
                            {
                                if (_hasAliases)
                                {
                                    caption = _schemaLevelAlias.Resolve(un, caption, lvlname, props);
                                }
                                // The member is reported at its end tag, after all its child
                                // elements have been collected.
                                _reader._handler.OnAxes(axis, pos, un, caption, lvlname, lvlnumber, dispinfo, props);
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "UName":
                            un = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "Caption":
                            caption = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "LName":
                            lvlname = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "LNum":
                            lvlnumber = _reader._xmlreader.ReadElementContentAsInt();
                            break;
                        case "DisplayInfo":
                            int di;
                            if (_reader._xmlreader.IsEmptyElement)
                            {
                                di = 0;
                                _reader._xmlreader.Read();
                            }
                            else
                            {
                                string strValue = _reader._xmlreader.ReadElementContentAsString();
                                // An empty or blank DisplayInfo counts as 0; other text is parsed
                                // with the invariant culture and then mapped through
                                // AccessorBase.GetMemberDisplayInfo.
                                if (strValue.IsNullOrEmpty())
                                {
                                    di = 0;
                                }
                                else
                                {
                                    di = int.Parse(strValue, CultureInfo.InvariantCulture);
                                }
                            }
                            dispinfo = AccessorBase.GetMemberDisplayInfo(di);
                            break;
                        default:
                            var key = _reader._xmlreader.LocalName;
                            // An empty Exception element among a member's children is turned into
                            // a thrown exception through ReadAndThrowException.
                            if (key == "Exception" && _reader._xmlreader.IsEmptyElement)
                            {
                                _reader.ReadAndThrowException("Axis");
                            }
                            if (props == null)
                            {
                                props = new PropertyCollection();
                            }
                            string prop = key;
                            // For a numbered axis with property names from AxesInfo, the element's
                            // local name is turned into its property name. Properties missing from
                            // HierarchyInfo throw InvalidOperationException.
                            if (_reader._hierarchyPropertyNames != null && axis > -1 && axis < _reader._hierarchyPropertyNames.Count)
                            {
                                var hierProps = _reader._hierarchyPropertyNames[axis][pos];
                                if (!hierProps.TryGetValue(key, out prop))
                                {
                                    throw new InvalidOperationException("The server returned the property " + key + " for member " + un + " but not in HierarchyInfo.");
                                }
                                // Pads props with null entries so each property sits at its
                                // HierarchyInfo position. Example: listed names are K, P and C,
                                // and the member sends only C. K and P are added as null, then C.
                                // Properties after the last one sent are not added.
                                while (props.Count < hierProps.Count && hierProps[props.Count] != prop)
                                {
                                    props.Add(hierProps[props.Count], null, null);
                                }
                            }

                            object o;
                            string val = _reader.ReadElementContentToLocalString(out o);
                            // Override hook for how a property is stored; the default adds the
                            // name, display text and parsed value.
                            SetupProp(props, prop, val, o);

                            break;
                    }
                }
            }

            protected virtual void SetupProp(PropertyCollection props, string name, string val, object obj)
            {
                props.Add(name, val, obj);
            }
        }

        /// <summary>
        /// Reads the CrossProduct layout. Here each Members element lists the members of one
        /// hierarchy, and the axis tuples are every combination of those lists. The members are
        /// gathered first and reported only when the CrossProduct end tag is reached.
        /// </summary>
        protected class CrossProductReader : TupleReader
        {
            protected internal CrossProductReader(QueryReader reader) : base(reader)
            {
            }

            internal override void ReadFilterTuples()
            {
                ReadTuples(-1);
            }

            internal override void ReadTuples(int axis)
            {
                if (!TryInitReadTo("CrossProduct", "Members"))
                {
                    return;
                }

                int pos = -1;
                bool member = false;
                string un = null;
                string caption = null;
                string lvlname = null;
                int lvlnumber = 0;
                MemberDisplayInfo dispinfo = 0;
                PropertyCollection props = null;

                SchemaAlias _schemaAlias;
                bool _hasAliases = _reader._aliases.TryGetAliases(_reader._conn, Schemas.Members, out _schemaAlias) && _schemaAlias.HasAliases;
                var _schemaLevelAlias = (SchemaAliasByLevel)_schemaAlias;

                List<List<MemberInfo>> crossinfos = new List<List<MemberInfo>>();
                List<MemberInfo> infos = null;
                while (true)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "Axis":
                            // Returns on the Axis end tag without reading past it; ReadAxes' own
                            // Read then moves on.
                            return;
                        case "CrossProduct":
                            if (_reader._xmlreader.NodeType == XmlNodeType.EndElement)
                            {
                                OutputCrossProduct(crossinfos, axis);
                                crossinfos = null;
                            }
                            else
                            {
                                crossinfos = new List<List<MemberInfo>>();
                                pos = -1;
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "Members":
                            if (_reader._xmlreader.NodeType == XmlNodeType.Element)
                            {
                                infos = new List<MemberInfo>();
                                crossinfos.Add(infos);
                                // pos starts at -1, so the first Members list is hierarchy 0; it
                                // also selects the hierarchy property names used for that list's
                                // members.
                                pos++;
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "Member":
                            member = !member;
                            if (member)
                            {
                                un = null;
                                caption = null;
                                lvlname = null;
                                lvlnumber = 0;
                                dispinfo = 0;
                                props = null;
                            }
                            else
                            {
                                if (_hasAliases)
                                {
                                    caption = _schemaLevelAlias.Resolve(un, caption, lvlname, props);
                                }
                                // Members are stored rather than reported, because a tuple can
                                // only be formed once every hierarchy's list is known.
                                infos.Add(new MemberInfo(un, caption, lvlnumber, lvlname, dispinfo, props, MemberInfo.MemberTypes.Member));
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "UName":
                            un = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "Caption":
                            caption = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "LName":
                            lvlname = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "LNum":
                            lvlnumber = _reader._xmlreader.ReadElementContentAsInt();
                            break;
                        case "DisplayInfo":
                            // Unlike TuplesReader, the display info must be an integer here; empty
                            // content is not turned into 0.
                            dispinfo = AccessorBase.GetMemberDisplayInfo(_reader._xmlreader.ReadElementContentAsInt());
                            break;
                        default:
                            var key = _reader._xmlreader.LocalName;
                            if (key == "Exception" && _reader._xmlreader.IsEmptyElement)
                            {
                                _reader.ReadAndThrowException("Axis");
                            }
                            if (props == null)
                            {
                                props = new PropertyCollection();
                            }
                            if (_reader._hierarchyPropertyNames != null && axis > -1 && axis < _reader._hierarchyPropertyNames.Count)
                            {
                                var hierProps = _reader._hierarchyPropertyNames[axis][pos];
                                // The local name is translated through the string indexer. The
                                // padding loop then adds nulls for earlier listed properties until
                                // it reaches this one, with no upper bound on props.Count.
                                key = hierProps[key];
                                while (hierProps[props.Count] != key)
                                {
                                    props.Add(hierProps[props.Count], null, null);
                                }
                            }
                            object o;
                            string val = _reader.ReadElementContentToLocalString(out o);
                            props.Add(key, val, o);
                            break;
                    }
                }
            }

            /// <summary>
            /// Starts the recursion with one slot per hierarchy.
            /// </summary>
            void OutputCrossProduct(List<List<MemberInfo>> crossinfos, int axis)
            {
                MemberInfo[] info = new MemberInfo[crossinfos.Count];
                OutputCrossProduct(crossinfos, axis, 0, info);
            }

            /// <summary>
            /// Fills slot dimIdx with each member of list dimIdx in turn, and reports each complete
            /// tuple at the last list. Example: lists [a,b] and [x,y,z] give
            /// (a,x),(a,y),(a,z),(b,x),(b,y),(b,z), which is 6 tuples and 12 OnAxes calls, with the
            /// first list changing slowest. An empty list yields no tuples. The same array is
            /// reused for each tuple.
            /// </summary>
            void OutputCrossProduct(List<List<MemberInfo>> crossinfos, int axis, int dimIdx, MemberInfo[] tuple)
            {
                List<MemberInfo> infos = crossinfos[dimIdx];
                bool lastdim = (dimIdx == crossinfos.Count - 1);
                for (int i = 0; i < infos.Count; i++)
                {
                    tuple[dimIdx] = infos[i];
                    if (lastdim)
                    {
                        for (int j = 0; j < tuple.Length; j++)
                        {
                            var info = tuple[j];
                            _reader._handler.OnAxes(axis, j, info.UniqueName, info.Caption, info.LevelName, info.LevelNumber, info.DisplayInfo, info.Props);
                        }
                    }
                    else
                    {
                        OutputCrossProduct(crossinfos, axis, dimIdx + 1, tuple);
                    }
                }
            }
        }

        /// <summary>
        /// Shared state and output for the normalized layouts. A tuple is stored as one {member
        /// index, display info} pair per hierarchy, and each index points into that hierarchy's
        /// list of distinct members.
        /// </summary>
        protected abstract class NormalTupleReader : TupleReader
        {
            /// <summary>
            /// One int[][] per tuple. The outer index is the hierarchy, and each inner array holds
            /// the member index followed by the display info value.
            /// </summary>
            protected List<int[][]> _normtuples;
            /// <summary>
            /// Distinct members for each hierarchy, indexed the same way as the tuple slots.
            /// </summary>
            protected List<Mem>[] _mems;

            protected internal NormalTupleReader(QueryReader reader)
                : base(reader)
            {
            }

            protected struct Mem
            {
                internal string un, cap, lvlun;
                internal int lvlno;
                internal PropertyCollection props;

                internal Mem(string u, string c, string l, int n, PropertyCollection ps)
                {
                    un = u; cap = c; lvlun = l; lvlno = n; props = ps;
                }
            }

            /// <summary>
            /// Requires the hierarchy property table from AxesInfo for this axis.
            /// </summary>
            protected int GetHierCount(int Axis)
            {
                return _reader._hierarchyPropertyNames[Axis].Count;
            }

            /// <summary>
            /// Turns the stored index pairs back into members and reports them tuple by tuple and
            /// slot by slot, with the slot as the position.
            /// </summary>
            protected void OutputTuples(int Axis)
            {
                for (int i = 0; i < _normtuples.Count; i++)
                {
                    var tuple = _normtuples[i];
                    for (int j = 0; j < tuple.Length; j++)
                    {
                        var mr = tuple[j];
                        int idx = mr[0];
                        // Index -1 stands for the hierarchy's default member, supplied by
                        // GetDefaultMember.
                        Mem m = (idx == -1) ? GetDefaultMember(j) : _mems[j][idx];
                        _reader._handler.OnAxes(Axis, j, m.un, m.cap, m.lvlun, m.lvlno, AccessorBase.GetMemberDisplayInfo(mr[1]), m.props);
                    }
                }
            }

            /// <summary>
            /// The base has no default member; NormAxisReader builds one from its metadata.
            /// </summary>
            protected virtual Mem GetDefaultMember(int m)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Neither normalized layout supports a slicer axis.
            /// </summary>
            internal override void ReadFilterTuples()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads the NormTupleSet layout. NormTuples holds MemberRef pairs per tuple, and a
        /// following MembersLookup holds one Members list per hierarchy. The references come before
        /// the lookup table, so output waits for the NormTupleSet end tag. mempos is reused: inside
        /// a tuple it counts hierarchy slots, and inside MembersLookup it counts Members lists.
        /// </summary>
        protected class NormTupleSetReader : NormalTupleReader 
        {
            protected internal NormTupleSetReader(QueryReader reader)
                : base(reader)
            {
            }

            internal override void ReadTuples(int Axis)
            {
                if (!TryInitReadTo("NormTupleSet", "NormTuples"))
                {
                    return;
                }

                _normtuples = new List<int[][]>();

                bool tuple = false, mems = false, mem = false;

                int[][] ints = null;
                int mempos = 0;

                while (true)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "NormTupleSet":
                            OutputTuples(Axis);
                            _reader._xmlreader.Read();
                            return;
                        case "NormTuples":
                            _reader._xmlreader.Read();
                            break;
                        case "NormTuple":
                            tuple = !tuple;
                            if (tuple)
                            {
                                // Each tuple gets one slot per hierarchy, counted from AxesInfo.
                                ints = new int[GetHierCount(Axis)][];
                                mempos = 0;
                            }
                            else
                            {
                                _normtuples.Add(ints);
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "MemberRef":
                            // Reads the first two child elements of MemberRef as integers,
                            // whatever their names: the member index, then the display info. The
                            // last Read steps past the MemberRef end tag.
                            _reader._xmlreader.Read();
                            int idx = _reader._xmlreader.ReadElementContentAsInt();
                            int displayInfo = _reader._xmlreader.ReadElementContentAsInt();
                            _reader._xmlreader.Read();
                            ints[mempos] = new int[] { idx, displayInfo };
                            mempos++;
                            break;
                        case "MembersLookup":
                            mems = !mems;
                            if (mems)
                            {
                                // One member list per hierarchy, filled in document order by the
                                // Members elements.
                                _mems = new List<Mem>[GetHierCount(Axis)];
                                mempos = 0;
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "Members":
                            mem = !mem;
                            if (mem)
                            {
                                _mems[mempos] = new List<Mem>();
                            }
                            else
                            {
                                // At the end tag of Members the next list belongs to the next
                                // hierarchy.
                                mempos++;
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "Member":
                            ReadMember(mempos);
                            _reader._xmlreader.Read();
                            break;
                        default:
                            // Unknown elements are skipped together with their whole subtree.
                            _reader._xmlreader.Skip();
                            break;
                    }
                }
            }

            /// <summary>
            /// Reads one Member's children into a Mem and appends it to hierarchy memIdx's list. It
            /// stops on the Member end tag, which the caller steps past. Extra children are kept
            /// under their own local names, without HierarchyInfo translation.
            /// </summary>
            void ReadMember(int memIdx)
            {
                string un = null, cap = null, lvlun = null;
                int lvlnum = 0;
                PropertyCollection ps = null;
                bool cont = _reader._xmlreader.Read();
                while (cont)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "UName":
                            un = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "Caption":
                            cap = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "LName":
                            lvlun = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "LNum":
                            lvlnum = _reader._xmlreader.ReadElementContentAsInt();
                            break;
                        case "Member":
                            cont = false;
                            break;
                        default:
                            if (ps == null)
                            {
                                ps = new PropertyCollection();
                            }
                            string key = _reader._xmlreader.LocalName;
                            object o;
                            string val = _reader.ReadElementContentToLocalString(out o);
                            ps.Add(key, val, o);
                            break;

                    }
                }
                _mems[memIdx].Add(new Mem(un, cap, lvlun, lvlnum, ps));
            }
        }

        /// <summary>
        /// Reads the NormAxis layout. MetadataSet holds one NormMetadata per hierarchy, TupleSet
        /// holds binary index pairs, KeySet holds one Key per hierarchy with the member captions
        /// packed, and MeasureFormatStringSet is optional. Tuples and measure formats are produced
        /// at the NormAxis end tag, and members get unique names built from their captions.
        /// </summary>
        protected class NormAxisReader : NormalTupleReader
        {
            /// <summary>
            /// Per-hierarchy metadata from NormMetadata. fmtstring formats key values into
            /// captions, dlvaltype 1 marks keys packed as strings, and lvlnames is indexed by level
            /// number.
            /// </summary>
            struct NormMetaData
            {
                internal string un;
                internal int flags;
                internal string allmemname;
                internal string fmtstring;
                internal int dlvaltype;
                internal string[] lvlnames;

                internal NormMetaData(string u, int f, string a, string fmt, int dl, string[] ls)
                {
                    un = u;
                    flags = f;
                    allmemname = a;
                    fmtstring = fmt;
                    dlvaltype = dl;
                    lvlnames = ls;
                }
            }

            List<NormMetaData> _metadata;
            List<string> _measureFormats;

            /// <summary>
            /// Captions are formatted with the invariant culture, so they do not depend on the
            /// user's culture.
            /// </summary>
            private readonly CultureInfo _memberStringingCulture = CultureInfo.InvariantCulture;

            protected internal NormAxisReader(QueryReader reader)
                : base(reader)
            {
            }

            /// <summary>
            /// Stands in for index -1. Its unique name comes from the all-member name and the
            /// hierarchy name, and it sits at level 0.
            /// </summary>
            protected override Mem GetDefaultMember(int m)
            {
                NormMetaData md = _metadata[m];
                return new Mem(DataAccessorBase.FixMemberNameInternal(md.allmemname, md.un), md.allmemname, md.lvlnames[0], 0, null);
            }

            internal override void ReadTuples(int Axis)
            {
                if (!TryInitReadTo("NormAxis", "MetadataSet"))
                {
                    return;
                }

                bool metaDataStarted = false;
                bool keySetStarted = false;
                // Key elements are matched to hierarchies by order: the nth Key fills the nth
                // metadata entry's member list.
                int memIdx = 0;
                while (true)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "NormAxis":
                            OutputTuples(Axis);
                            OutputMeasureFormats();
                            _reader._xmlreader.Read();
                            return;
                        case "MetadataSet":
                            metaDataStarted = !metaDataStarted;
                            if (metaDataStarted)
                            {
                                _metadata = new List<NormMetaData>();
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "NormMetadata":
                            ReadNormMetaData();
                            _reader._xmlreader.Read();
                            break;
                        case "TupleSet":
                            ReadTupleSet();
                            break;
                        case "KeySet":
                            keySetStarted = !keySetStarted;
                            if (keySetStarted)
                            {
                                // Sized by the number of metadata entries, so MetadataSet must
                                // come before KeySet.
                                _mems = new List<Mem>[_metadata.Count];
                            }
                            _reader._xmlreader.Read();
                            break;
                        case "Key":
                            ReadKeys(memIdx);
                            memIdx++;
                            break;
                        case "MeasureFormatStringSet":
                            ReadMeasureFormatStringSet();
                            break;
                        default:
                            _reader._xmlreader.Skip();
                            break;
                    }
                }
            }

            /// <summary>
            /// Reads one NormMetadata element and appends its values to _metadata. Elements of the
            /// form L&lt;n&gt;UName give level names at index n; other unknown elements are
            /// skipped.
            /// </summary>
            void ReadNormMetaData()
            {
                string un = null, allmem = null, fmtstr = null;
                int flags = 0, dlValType = 0;
                List<string> lvlnames = new List<string>();
                bool cont = _reader._xmlreader.Read();
                while (cont)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "HierUName":
                            un = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "HierFlags":
                            flags = _reader._xmlreader.ReadElementContentAsInt();
                            break;
                        case "AllMemberName":
                            allmem = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "MemberFormatString":
                            fmtstr = _reader._xmlreader.ReadElementContentAsString();
                            break;
                        case "DLValType":
                            dlValType = _reader._xmlreader.ReadElementContentAsInt();
                            break;
                        case "NormMetadata":
                            cont = false;
                            break;
                        default:
                            if (_reader._xmlreader.LocalName.StartsWith("L") && _reader._xmlreader.LocalName.EndsWith("UName"))
                            {
                                // The level number is the text between the leading L and the first
                                // U. For example, "L12UName" gives 12. With L0UName then L2UName
                                // the list becomes [L0, null, L2].
                                int lpos = int.Parse(_reader._xmlreader.LocalName.Substring(1, _reader._xmlreader.LocalName.IndexOf("U") - 1));
                                string ln = _reader._xmlreader.ReadElementContentAsString();
                                while (lvlnames.Count < lpos)
                                {
                                    lvlnames.Add(null);
                                }
                                lvlnames.Add(ln);
                            }
                            else
                            {
                                _reader._xmlreader.Skip();
                            }

                            break;
                    }
                }
                _metadata.Add(new NormMetaData(un, flags, allmem, fmtstr, dlValType, lvlnames.ToArray()));
            }

            /// <summary>
            /// Decodes the tuple index pairs. Each 8-byte pair is an int32 member index and an
            /// int32 display info value, and pairs fill hierarchy slots in rotation. mempos
            /// persists across Data elements, so a tuple may span them. Example with 2 hierarchies:
            /// 24 bytes give tuple 0 slots 0 and 1, then tuple 1 slot 0, and the next Data fills
            /// tuple 1 slot 1.
            /// </summary>
            void ReadTupleSet()
            {
                _reader._xmlreader.Read();
                int[][] normtuple = null;
                int mempos = 0;
                while (true)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "TupleSet":
                            _reader._xmlreader.Read();
                            return;
                        case "TupleCount":
                            int n = _reader._xmlreader.ReadElementContentAsInt();
                            // TupleCount only presizes the list.
                            _normtuples = new List<int[][]>(n);
                            break;
                        case "Data":
                            if (_normtuples == null)
                            {
                                _normtuples = new List<int[][]>();
                            }
                            byte[] bytes = Convert.FromBase64String(_reader._xmlreader.ReadElementContentAsString());
                            int bp = 0;
                            while (bp < bytes.Length)
                            {
                                int idx = BitConverter.ToInt32(bytes, bp);
                                bp += 4;
                                int p = BitConverter.ToInt32(bytes, bp);
                                bp += 4;
                                if (mempos == 0)
                                {
                                    normtuple = new int[_metadata.Count][];
                                    _normtuples.Add(normtuple);
                                }
                                normtuple[mempos] = new int[] { idx, p };
                                // Wraps back to 0 after the last hierarchy, which starts a new
                                // tuple on the next pair.
                                mempos = (mempos == (normtuple.Length - 1)) ? 0 : mempos+1;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }



            /// <summary>
            /// Reads one hierarchy's Key element into its member list. DistinctMemberCount presizes
            /// the list. Each Data element is decoded as string keys when dlvaltype is 1, and
            /// otherwise as packed typed values.
            /// </summary>
            void ReadKeys(int memIdx)
            {
                _reader._xmlreader.Read();
                NormMetaData md = _metadata[memIdx];
                while (true)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "Key":
                            _reader._xmlreader.Read();
                            return;
                        case "DistinctMemberCount":
                            int n = _reader._xmlreader.ReadElementContentAsInt();
                            _mems[memIdx] = new List<Mem>(n);
                            break;
                        case "Data":
                            if (_mems[memIdx] == null) _mems[memIdx] = new List<Mem>();
                            var mems = _mems[memIdx];
                            byte[] bytes = Convert.FromBase64String(_reader._xmlreader.ReadElementContentAsString());
                            if (md.dlvaltype == 1)
                            {
                                ReadKeysString(md, bytes, mems);
                            } 
                            else
                            {
                                // The first byte's type code picks one converter for every record
                                // in this Data element, using the same type codes as cell data.
                                switch (bytes[0])
                                {
                                    case 11://DBTYPE_BOOL:
                                        // Booleans are turned into text through their own
                                        // function, because the fmtstring overload requires
                                        // IFormattable.
                                        ReadKeys<bool>(md, bytes, GetBoolean, mems, b => b.ToString(_memberStringingCulture));
                                        break;
                                    case 16://DBTYPE_I1:
                                        ReadKeys<sbyte>(md, bytes, (b, p) => unchecked((sbyte)GetByte(b, p)), mems);
                                        break;
                                    case 17://DBTYPE_UI1:
                                        ReadKeys(md, bytes, GetByte, mems);
                                        break;
                                    case 2://DBTYPE_I2:
                                        ReadKeys(md, bytes, GetInt16, mems);
                                        break;
                                    case 18://DBTYPE_UI2:
                                        ReadKeys(md, bytes, GetUInt16, mems);
                                        break;
                                    case 3://DBTYPE_I4:
                                        ReadKeys(md, bytes, GetInt32, mems);
                                        break;
                                    case 19://DBTYPE_UI4:
                                        ReadKeys(md, bytes, GetUInt32, mems);
                                        break;
                                    case 21://DBTYPE_UI8:
                                    case 23:
                                        ReadKeys(md, bytes, GetUInt64, mems);
                                        break;
                                    case 4://DBTYPE_R4:
                                        ReadKeys(md, bytes, GetSingle, mems);
                                        break;
                                    case 5://DBTYPE_R8:
                                        ReadKeys(md, bytes, GetDouble, mems);
                                        break;
                                    case 6://DBTYPE_CY:
                                        ReadKeys(md, bytes, GetCurrency, mems);
                                        break;
                                    case 7://DBTYPE_DATE:
                                        ReadKeys(md, bytes, GetDateTime, mems);
                                        break;
                                    case 20://DBTYPE_I8:
                                    default:
                                        ReadKeys(md, bytes, GetInt64, mems);
                                        break;
                                }
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// String keys are packed as an int32 character count, that many UTF-16 characters,
            /// then two more bytes that are skipped. Example: count 3 gives l 6 and ll 8, so the
            /// record is 4 + 8 = 12 bytes. A record running past the end of this Data element is
            /// completed from the next one.
            /// </summary>
            void ReadKeysString(NormMetaData md, byte[] bytes, List<Mem> mems)
            {
                int bp = 0;
                while (bp < bytes.Length)
                {
                    int l = BitConverter.ToInt32(bytes, bp) * 2;

                    int ll = l + 2;
                    bp += 4;

                    string cap;
                    if ((bp + ll) > bytes.Length)
                    {
                        // Only the characters and trailing bytes are joined across segments; the
                        // 4-byte count has already been read from this segment.
                        byte[] chars = _reader.ReadAcrossDataSegments(ref bytes, ref bp, ll);
                        cap = (l == 0 ? string.Empty : Encoding.Unicode.GetString(chars, 0, l));
                    }
                    else
                    {
                        cap = (l == 0 ? string.Empty : Encoding.Unicode.GetString(bytes, bp, l));
                        bp += ll;
                    }
                    AddMem(md, mems, cap);
                }

            }

            /// <summary>
            /// Typed keys are 9-byte records, and the converter reads at offsets 1, 10, 19 and so
            /// on, past each type byte. For example, 18 bytes give two values. Each value is
            /// formatted with the hierarchy's format string and the invariant culture; a null
            /// format gives the general format.
            /// </summary>
            void ReadKeys<T>(NormMetaData md, byte[] bytes, Func<byte[], int, T> convertor, List<Mem> mems) where T : IFormattable
            {
                for (int i = 1; i < bytes.Length; i += 9)
                {
                    T r = convertor(bytes, i);
                    string cap = r.ToString(md.fmtstring, _memberStringingCulture);
                    AddMem(md, mems, cap);
                }
            }

            /// <summary>
            /// Same record walk as the IFormattable overload, but a supplied function turns each
            /// value into text.
            /// </summary>
            void ReadKeys<T>(NormMetaData md, byte[] bytes, Func<byte[], int, T> convertor, List<Mem> mems, Func<T, string> stringify)
            {
                for (int i = 1; i < bytes.Length; i += 9)
                {
                    T r = convertor(bytes, i);
                    string cap = stringify(r);
                    AddMem(md, mems, cap);
                }
            }

            /// <summary>
            /// Builds a member from its caption. The unique name comes from the caption and the
            /// hierarchy's unique name. The level is 0 when flags equals 1 and 1 otherwise, and
            /// lvlnames must have an entry at that level.
            /// </summary>
            void AddMem(NormMetaData md, List<Mem> mems, string cap)
            {
                string un = DataAccessorBase.FixMemberNameInternal(cap, md.un);

                int l = (md.flags == 1) ? 0 : 1;

                mems.Add(new Mem(un, cap, md.lvlnames[l], l, null));
            }

            /// <summary>
            /// Decodes measure format strings in member order. Each record is an int32 character
            /// count, the UTF-16 characters, then two more bytes. Example: count 2 takes 4 + 4 + 2
            /// = 10 bytes. Count -1 gives l -2 and a null format, and bp then moves only past the 4
            /// count bytes.
            /// </summary>
            void ReadMeasureFormatStringSet()
            {
                _reader._xmlreader.Read();
                while (true)
                {
                    switch (_reader._xmlreader.LocalName)
                    {
                        case "MeasureFormatStringSet":
                            _reader._xmlreader.Read();
                            return;
                        case "DistinctMemberCount":
                            int n = _reader._xmlreader.ReadElementContentAsInt();
                            _measureFormats = new List<string>(n);
                            break;
                        case "Data":
                            if (_measureFormats == null)
                            {
                                _measureFormats = new List<string>();
                            }
                            byte[] bytes = Convert.FromBase64String(_reader._xmlreader.ReadElementContentAsString());
                            int bp = 0;
                            while (bp < bytes.Length)
                            {
                                int l = BitConverter.ToInt32(bytes, bp) * 2;
                                bp += 4;
                                string format = (l == -2 ? null : Encoding.Unicode.GetString(bytes, bp, l));
                                _measureFormats.Add(format);
                                bp += 2 + l;
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Pairs the measure formats with the members of the first hierarchy whose flags have
            /// bit 1 set, matching by position up to the shorter of the two lists. The result
            /// replaces the outer reader's measure formats, which OuptutFormats later hands to the
            /// handler. Duplicate unique names make Dictionary.Add throw ArgumentException.
            /// </summary>
            void OutputMeasureFormats()
            {
                if (_measureFormats != null)
                {
                    int pos = _metadata.FindIndex(m => (m.flags & 1) == 1);
                    if (pos != -1 && pos < _mems.Length)
                    {
                        var mem = _mems[pos];

                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        for (int i = 0; i < mem.Count && i < _measureFormats.Count; i++)
                        {
                            dict.Add(mem[i].un, _measureFormats[i]);
                        }

                        _reader._measureFormats = dict;
                    }
                }
            }

        }
    }
}
