/*
 * Holds caption overrides for one schema and applies them in place to metadata rows. Resolve picks
 * the caption and unique-name keys for the schema, then for each row uses a user-defined alias for
 * its unique name, else the optional generator, and rewrites the caption while remembering the
 * first original caption per unique name. WriteXml and ReadXml handle a schemaalias element
 * holding the alias dictionary and the generator's own element. Merge folds another instance's
 * dictionaries and generator into this one.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Alias
{
    /// <summary>
    ///     Simple dictionary of column unique names to captions.
    /// </summary>
    public class SchemaAlias : SerialisableObject
    {
        public SchemaAlias()
        {
            UserDefinedAliases = new Dictionary<string, string>();
            OriginalCaptions = new Dictionary<string, string>();
        }

        /// <summary>
        ///     Gets the collection of UserDefinedAliases for this Connection.
        ///     UserDefinedAliases is a dictionary of the column unique name versus the
        ///     caption you want to display the column as.
        /// </summary>
        public Dictionary<string, string> UserDefinedAliases { get; private set; }

        /// <summary>
        ///     If you modify a caption for a unique name, the original caption is added to this property.
        /// </summary>
        public Dictionary<string, string> OriginalCaptions { get; private set; }

        /// <summary>
        /// Fallback used by Resolve when no user-defined alias matches; WriteXml casts it to
        /// IXmlSerializable, so it must implement that too.
        /// </summary>
        public IAliasGenerator AliasGenerator { get; set; }

        /// <summary>
        /// Return true if we have any aliases
        /// </summary>
        public virtual bool HasAliases
        {
            // A generator alone counts as having aliases, even with an empty dictionary.
            get { return UserDefinedAliases.Count > 0 || AliasGenerator != null; }
        }

        public void Resolve(Guid schema, Dictionary<string, string> obj)
        {
            Resolve(schema, new[] { obj });
        }

        public virtual void Resolve(Guid schema, IList<Dictionary<string, string>> objs)
        {
            // An empty list returns before the property names are looked up, so an unsupported
            // schema only throws when there is a row to resolve.
            if (objs.Count == 0)
            {
                return;
            }

            var cp = GetCaptionProperty(schema);
            var up = GetUniqueNameProperty(schema);

            foreach (var obj in objs)
            {
                Resolve(cp, up, obj);
            }
        }


        /// <summary>
        /// Applies the first match per row, and a user-defined alias beats the generator: with
        /// UserDefinedAliases mapping [A] to Total, a row whose up value is [A] gets its cp value
        /// set to Total without consulting the generator. Returns false when neither applies, so
        /// subclasses can try further rules.
        /// </summary>
        protected bool Resolve(string cp, string up, Dictionary<string, string> obj)
        {
            string sUniqueName;
            string caption;

            if (obj.TryGetValue(up, out sUniqueName) &&
                UserDefinedAliases.TryGetValue(sUniqueName, out caption))
            {
                UpdateCaption(obj, up, cp, caption);
                return true;
            }
            
            // UpdateCaption reads the row by indexer, so the row must hold both the unique-name
            // and caption keys.
            if (AliasGenerator != null && AliasGenerator.TryResolve(obj, out caption))
            {
                UpdateCaption(obj, up, cp, caption);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records the caption before the first change only: if [A] goes from Sales to Total and
        /// later to Net, OriginalCaptions keeps Sales for [A].
        /// </summary>
        protected void UpdateCaption(Dictionary<string, string> obj, string up, string cp, string val)
        {
            if (!OriginalCaptions.ContainsKey(obj[up]))
            {
                OriginalCaptions.Add(obj[up], obj[cp]);
            }
            obj[cp] = val;
        }

        /// <summary>
        /// Reverse lookup comparing captions case-insensitively under the current culture; several
        /// unique names can share one caption.
        /// </summary>
        public IEnumerable<string> GetUniqueNamesForCaption(string caption)
        {
            foreach (var myPair in UserDefinedAliases)
            {
                if (string.Equals(myPair.Value, caption, StringComparison.CurrentCultureIgnoreCase))
                {
                    yield return myPair.Key;
                }
            }
            yield break;
        }

        /// <summary>
        /// Maps the Members, Measures, Hierarchies and Dimensions schemas to the row key for their
        /// unique name; any other schema throws.
        /// </summary>
        public static string GetUniqueNameProperty(Guid schema)
        {
            if (schema == Schemas.Members)
                return "MEMBER_UNIQUE_NAME";
            if (schema == Schemas.Measures)
                return "MEASURE_UNIQUE_NAME";
            if (schema == Schemas.Hierarchies)
                return "HIERARCHY_UNIQUE_NAME";
            if (schema == Schemas.Dimensions)
                return "DIMENSION_UNIQUE_NAME";
            throw new NotImplementedException("Unknown schema for GetUniqueNameProperty()");
        }

        public static string GetCaptionProperty(Guid schema)
        {
            if (schema == Schemas.Members)
                return "MEMBER_CAPTION";
            if (schema == Schemas.Measures)
                return "MEASURE_CAPTION";
            if (schema == Schemas.Hierarchies)
                return "HIERARCHY_CAPTION";
            if (schema == Schemas.Dimensions)
                return "DIMENSION_CAPTION";
            throw new NotImplementedException("Unknown schema for GetCaptionProperty()");
        }

        #region Serialization
        // XML SERIALIZATION FORMAT

        // ConnectionAlias
        // [BEGIN]<schemaalias>
        //              [BEGIN]<uas>
        //                              [ITEM]<ua name="">[%Caption%]</ua>
        //              [END]</uss>
        //              [IAliasGenerator]
        // [END]</schemaalias>

        /// <summary>
        /// Write the current state of our object as xml
        /// </summary>
        /// <param name="writer">XML writer to write to</param>
        public override void WriteXml(XmlWriter writer)
        {
            // Only UserDefinedAliases and the generator are written; OriginalCaptions is not
            // persisted.
            writer.WriteStartElement("schemaalias");
            UserDefinedAliases.WriteXml(writer, "uas", "ua");
            if (AliasGenerator != null)
            {
                ((System.Xml.Serialization.IXmlSerializable)AliasGenerator).WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Load object data from the input element.  At exit, the XmlReader is positioned at the end
        /// element
        /// </summary>
        /// <param name="reader">XmlReader to read from.</param>
        public override void ReadXml(XmlReader reader)
        {
            // Expects the reader on the schemaalias start element; on return it is past the
            // matching end element.
            if (reader.LocalName != "schemaalias")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "schemaalias":
                        reader.Read(); //move past end element
                        return;
                    case "uas":
                        UserDefinedAliases.ReadXml(reader, "uas", "ua");
                        break;
                    default:
                        // Any other element goes to ReadUnknownElement; results that are not
                        // generators are dropped, and if several generators appear the last one
                        // read is kept.
                        var alias = ReadUnknownElement(reader) as IAliasGenerator;
                        if (alias != null)
                        {
                            AliasGenerator = alias;
                        }
                        break;
                }
            }

        }
        /// <summary>
        /// Dictionary entries are added or, with overwriteexisting, replaced, but the generator is
        /// only taken from mergeWith when this instance has none, whatever the flag.
        /// </summary>
        internal virtual void Merge(SchemaAlias mergeWith, bool overwriteexisting = false)
        {
            Merge(mergeWith.UserDefinedAliases, UserDefinedAliases, overwriteexisting);
            Merge(mergeWith.OriginalCaptions, OriginalCaptions, overwriteexisting);
            AliasGenerator = AliasGenerator ?? mergeWith.AliasGenerator;
        }

        /// <summary>
        /// Copies missing keys and replaces present ones only when overwriteexisting is set:
        /// merging {a:1, b:2} into {a:9} gives {a:9, b:2}, or {a:1, b:2} with the flag.
        /// </summary>
        protected static void Merge<TKey, TValue>(IDictionary<TKey, TValue> from, IDictionary<TKey, TValue> to, bool overwriteexisting = false)
        {
            foreach (var item in from)
            {
                if (!to.ContainsKey(item.Key))
                {
                    to.Add(item.Key, item.Value);
                }
                else if(overwriteexisting)
                {
                    to[item.Key] = item.Value;
                }
            }
        }
        #endregion
    }
}
