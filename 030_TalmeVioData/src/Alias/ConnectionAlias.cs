using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Alias
{
    /// <summary>
    /// Holds one SchemaAlias per schema guid for a connection. When created here, the Members
    /// schema always gets a SchemaAliasByLevel.
    /// </summary>
    public class ConnectionAlias : SerialisableObject, IEnumerable<KeyValuePair<Guid, SchemaAlias>>
    {
        private Dictionary<Guid, SchemaAlias> _aliases;

        public ConnectionAlias()
        {
            _aliases = new Dictionary<Guid, SchemaAlias>();
        }

        /// <summary>
        /// Returns true if there are any aliases defined on any schema.
        /// </summary>
        /// <returns></returns>
        public bool HasAliases()
        {
            return _aliases.Values.Any(sa => sa.HasAliases);
        }

        /// <summary>
        /// Returns true if there are any aliases defined for a schema.
        /// </summary>
        /// <returns></returns>
        public bool HasAliases(Guid schema)
        {
            var schemaAlias = GetAliases(schema);
            return schemaAlias != null && schemaAlias.HasAliases;
        }

        /// <summary>
        /// Set caption for a column
        /// </summary>
        /// <param name="schema">Schema that is being substituted</param>
        /// <param name="uniqueName">Unique name of column</param>
        /// <param name="caption">New caption</param>
        public void SetCaption(Guid schema, string uniqueName,
                                string caption)
        {
            GetOrCreateAliases(schema).UserDefinedAliases[uniqueName] = caption;
        }

        /// <summary>
        /// This cast and the three below require the Members entry to be a SchemaAliasByLevel. A
        /// plain SchemaAlias stored under Members, read from XML or added by a merge, makes them
        /// throw InvalidCastException.
        /// </summary>
        public void SetPropertyForLevel(string levelUniqueName, string propertyName)
        {
            ((SchemaAliasByLevel)GetOrCreateAliases(Schemas.Members)).AliasProperties[levelUniqueName] = propertyName;
        }

        public void SetPropertyForLevel(string levelUniqueName, IAliasGenerator gen)
        {
            ((SchemaAliasByLevel)GetOrCreateAliases(Schemas.Members)).AliasPropertiesGenerators[levelUniqueName] = gen;
        }

        public void SetPropertyForHierarchy(string hierUniqueName, string propertyName)
        {
            ((SchemaAliasByLevel)GetOrCreateAliases(Schemas.Members)).HierarchyAliasProperties[hierUniqueName] = propertyName;
        }

        public void SetPropertyForHierarchy(string hierUniqueName, IAliasGenerator gen)
        {
            ((SchemaAliasByLevel)GetOrCreateAliases(Schemas.Members)).HierarchyAliasGenerators[hierUniqueName] = gen;
        }

        /// <summary>
        /// Get SchemaAlias for this ConnectionAlias and the given schema
        /// </summary>
        public SchemaAlias GetAliases(Guid schema)
        {
            SchemaAlias sa;
            _aliases.TryGetValue(schema, out sa);
            return sa;
        }

        private SchemaAlias GetOrCreateAliases(Guid schema)
        {
            SchemaAlias sa;
            if (!_aliases.TryGetValue(schema, out sa))
            {
                // Only Members gets the level-aware type, because level and hierarchy properties
                // apply only to members.
                sa = schema == Schemas.Members ? new SchemaAliasByLevel() : new SchemaAlias();
                _aliases.Add(schema, sa);
            }

            return sa;
        }

        #region Serialization

        // XML SERIALIZATION FORMAT

        // ConnectionAlias
        // [BEGIN]<connectionalias>
        //              [BEGIN]<schemas>
        //                          [BEGIN]<schema [BEGIN]guid>
        //                                  [%SCHEMA_GUID%]
        //                                  [END]guid>
        //                                  [SchemaAlias|SchemaAliasByLevel]
        //                          [END]</schema>
        //              [END]</schemas>
        // [END]</connectionalias>

        /// <summary>
        /// Write the current state of our object as xml
        /// </summary>
        /// <param name="writer">XML writer to write to</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("connectionalias");
            // Schemas without aliases are left out, so a connection with nothing set writes only
            // the outer element.
            if (HasAliases())
            {
                writer.WriteStartElement("schemas");
                foreach (var schema in _aliases)
                {
                    if (schema.Value.HasAliases)
                    {
                        writer.WriteStartElement("schema");
                        writer.WriteAttributeString("guid", schema.Key.ToString());
                        schema.Value.WriteXml(writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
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
            if (reader.LocalName != "connectionalias")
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
                    case "connectionalias":
                        reader.Read(); //move past end element
                        return;
                    case "schemas":
                        reader.Read();
                        break;
                    case "schema":
                        // The guid attribute must be present and well formed, otherwise the Guid
                        // constructor throws.
                        var schema = new Guid(reader.GetAttribute("guid"));
                        reader.Read();
                        SchemaAlias sa;
                        // The element name picks the type, matching the element each class writes
                        // in WriteXml.
                        if (reader.Name == "schemaaliasbylevel")
                        {
                            sa = new SchemaAliasByLevel();
                        }
                        else
                        {
                            sa = new SchemaAlias();
                        }
                        sa.ReadXml(reader);
                        reader.Read();
                        // Add throws if the guid appears twice or is already present before
                        // reading.
                        _aliases.Add(schema, sa);
                        break;
                    default:
                        // Skip consumes the unknown element and its children, so the loop moves
                        // forward.
                        reader.Skip(); //weird and wonderful, skip it
                        continue;
                }
            }
        }

        /// <summary>
        /// Enumerate SchemaAliases
        /// </summary>
        /// <returns></returns>
        public IEnumerator<KeyValuePair<Guid, SchemaAlias>> GetEnumerator()
        {
            return _aliases.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _aliases.GetEnumerator();
        }
        #endregion
        /// <summary>
        /// Merge with another ConnectionAlias
        /// </summary>
        /// <param name="mergeWith">ConnectionAlias to merge with</param>
        /// <param name="overwriteexisting">Whether to overwrite exsting items</param>
        public void Merge(ConnectionAlias mergeWith, bool overwriteexisting = false)
        {
            //Iterate SchemaAliases
            foreach (var mine in mergeWith._aliases)
            {
                //get common schemaalias
                SchemaAlias sa;
                if (!_aliases.TryGetValue(mine.Key, out sa))
                {
                    // A new entry takes the source's type so level data is kept when merged in.
                    sa = mine.Value is SchemaAliasByLevel ? new SchemaAliasByLevel() : new SchemaAlias();
                    _aliases.Add(mine.Key, sa);
                }
                // Keys that already exist are kept unless overwriteexisting is true.
                sa.Merge(mine.Value, overwriteexisting);
            }
        }
    }
}
