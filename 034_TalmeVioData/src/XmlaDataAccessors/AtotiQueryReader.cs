using TalmeVio.Collections;
using System.Collections.Generic;
using TalmeVio.Data.AnalysisServices;
using System.Data;
using PropertyCollection = TalmeVio.Data.Access.PropertyCollection;
using Newtonsoft.Json;
using System.Xml;
using System.Net.Http;
using TalmeVio.Identity;
using System.Globalization;
using TalmeVio.Data.Alias;

namespace TalmeVio.Data.XmlaDataAccessors
{
    /// <summary>
    /// Reads Atoti XMLA results, mapping axis names and handling member properties that appear
    /// twice.
    /// </summary>
    internal class AtotiQueryReader : QueryReader
    {
        public AtotiQueryReader(CultureInfo currentCulture, XmlReader reader, Connection conn, IConnectionAliasCollection aliases) : base(currentCulture, reader, conn, aliases)
        {
        }

        protected override string ValidateAxisName(string axisName)
        {
            switch (axisName)
            {
                // Named axes are mapped to the ordinal names the base reader expects.
                case "PAGES": return "Axis2";
                case "CHAPTERS": return "Axis3";
                case "SECTIONS": return "Axis4";
            }
            // Numeric names are normalized. For example, "0" becomes "Axis0" and "2" becomes
            // "Axis2". Any other name is passed through unchanged.
            if(int.TryParse(axisName, NumberStyles.Integer, CultureInfo.InvariantCulture, out var axisNumber))
            {
                return "Axis" + axisNumber.ToString(CultureInfo.InvariantCulture);
            }
            return axisName;
        }

        //present eg [Cube.Calendar.Calendar].[Member Alias] as well as [Cube.Calendar.Calendar] within axis column properties
        protected override void AddHierarchyProperty(OrderedDictionary<string, string> hierPropNames, List<string> props, string key, string val)
        {
            // Duplicate property names are skipped. For a hierarchy key, the first value seen
            // wins.
            if (!props.Contains(val))
            {
                props.Add(val);
            }
            if (!hierPropNames.ContainsKey(key))
            {
                hierPropNames.Add(key, val);
            }
        }

        protected override TupleReaderFactory CreateTupleReaderFactory()
        {
            return new AtotiTupleReaderFactory();
        }
        private class AtotiTupleReaderFactory : TupleReaderFactory
        {
            protected override TupleReader CreateTuplesReader(QueryReader reader)
            {
                return new AtotiTuplesReader(reader);
            }
        }
        private class AtotiTuplesReader : TuplesReader
        {
            internal AtotiTuplesReader(QueryReader reader) : base(reader)
            {
            }

            protected override void SetupProp(PropertyCollection props, string name, string val, object obj)
            {
                //A bug in Atoti 7.0 returns two instances of "Category" member property attributes with the second
                //instance returning an empty string (instead of "parent|leaf", for example).
                //Based on the observation that the duplication always occurs after the property has been filled in already
                //(such as in this case, in response to being given a cell value by the server), then we should just
                //overwrite this member's value, to the empty given. This is different from the base default behaviour
                //which never overwrites - and for a good reason, because a member in a hierarchy that is in two axes
                //generally returns just one "cell" member property with the 'real', full property and then that member
                //appears again in the tuple the right way, with its empty property, which is the discarded.
                if (props.ContainsKey(name))
                {
                    props.Set(name, val, obj);
                }
                else
                {
                    base.SetupProp(props, name, val, obj);
                }
            }
        }
    }
}
