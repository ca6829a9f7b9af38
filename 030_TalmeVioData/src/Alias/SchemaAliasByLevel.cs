using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Alias
{
    /// <summary>
    /// The Members-schema alias. It adds per-level and per-hierarchy property lookups and
    /// generators on top of the user-defined captions.
    /// </summary>
    public class SchemaAliasByLevel : SchemaAlias
    {
        /// <summary>
        /// Create
        /// </summary>
        public SchemaAliasByLevel()
            : base()
        {
            AliasProperties = new Dictionary<string, string>();
            AliasPropertiesUniqueNames = new Dictionary<string, string>();
            AliasPropertiesGenerators = new Dictionary<string, IAliasGenerator>();

            HierarchyAliasProperties = new Dictionary<string, string>();
            HierarchyAliasGenerators = new Dictionary<string, IAliasGenerator>();
        }

        /// <summary>
        /// Dictionary of Level unique name to LevelProperty names. The level
        /// property must already exist in the hierarchy before this will work.
        /// </summary>
        public IDictionary<string, string> AliasProperties { get; protected set; }

        /// <summary>
        /// Dictionary of Level unique name to LevelProperty names and unique names
        /// property must already exist in the hierarchy before this will work.
        /// </summary>
        public IDictionary<string, string> AliasPropertiesUniqueNames { get; protected set; }

        /// <summary>
        /// Dictionary of Level unique name to LevelProperty generator. The level
        /// property must already exist in the hierarchy before this will work.
        /// </summary>
        public IDictionary<string, IAliasGenerator> AliasPropertiesGenerators { get; protected set; }
        
        /// <summary>
        /// Dictionary of Hierarchy unique name and LevelProperty names.
        /// </summary>
        public IDictionary<string, string> HierarchyAliasProperties { get; protected set; }

        /// <summary>
        /// Dictionary of Hierarchy unique name and LevelProperty generator.
        /// </summary>
        public IDictionary<string, IAliasGenerator> HierarchyAliasGenerators { get; protected set; }

        /// <summary>
        /// Return true if we have any aliases
        /// </summary>
        public override bool HasAliases
        {
            get
            {
                return base.HasAliases || AliasProperties.Count > 0 || AliasPropertiesGenerators.Count > 0 || HierarchyAliasProperties.Count > 0 || HierarchyAliasGenerators.Count > 0; 
            }
        }

        public override void Resolve(Guid schema, IList<Dictionary<string, string>> objs)
        {
            if (objs.Count == 0)
            {
                return;
            }

            var cp = GetCaptionProperty(schema);
            var up = GetUniqueNameProperty(schema);

            foreach (var obj in objs)
            {
                // Level rules run only when neither a user alias nor the base generator applied.
                if (!Resolve(cp, up, obj))
                {
                    // Every obj must carry LEVEL_UNIQUE_NAME, otherwise the indexer throws.
                    var levelUName = obj["LEVEL_UNIQUE_NAME"];
                    string prop;
                    string val;
                    IAliasGenerator alias;
                    // A configured property takes precedence: the level's generator is not tried
                    // even if the property lookup then fails.
                    if (AliasProperties.TryGetValue(levelUName, out prop) && !string.IsNullOrEmpty(prop))
                    {
                        // A value found under the first property is used even if empty. The
                        // unique-name fallback requires a non-empty value.
                        if (obj.TryGetValue(prop, out val) || (AliasPropertiesUniqueNames.TryGetValue(levelUName, out prop) && !string.IsNullOrEmpty(prop) && obj.TryGetValue(prop, out val) && !string.IsNullOrEmpty(val)))
                        {
                            UpdateCaption(obj, up, cp, val);
                        }
                    }
                    else if (AliasPropertiesGenerators.TryGetValue(levelUName, out alias) && alias.TryResolve(obj, out val))
                    {
                        UpdateCaption(obj, up, cp, val);
                    }
                }
            }
        }

        /// <summary>
        /// Resolve a cell using the provided details
        /// </summary>
        /// <param name="memberUniqueName">Unique name of the cell</param>
        /// <param name="caption">Caption of the cell</param>
        /// <param name="levelUniqueName">Details of the level of the cell being resolved</param>
        /// <param name="props">Dictionary of other properties of this cell</param>
        /// <returns>Returns the alias if the cell resolved, else the caption</returns>
        public string Resolve(string memberUniqueName, string caption, string levelUniqueName, IDictionary<string, string> props)
        {
            string uname;
            string lprop;
            string aliasVal;

            IAliasGenerator gen;

            // UserDefinedAliases
            if (UserDefinedAliases.TryGetValue(memberUniqueName, out uname))
            {
                return uname;
            }

            //AliasPropertiesUniqueNames
            if (props != null) // No reason not to provide the properties
            {
                if (AliasPropertiesUniqueNames.TryGetValue(levelUniqueName, out lprop) && !string.IsNullOrEmpty(lprop) && props.TryGetValue(lprop, out aliasVal) && aliasVal != null)
                {
                    return aliasVal;
                }

                if (AliasProperties.TryGetValue(levelUniqueName, out lprop) && !string.IsNullOrEmpty(lprop) && props.TryGetValue(lprop, out aliasVal) && aliasVal != null)
                {
                    return aliasVal;
                }

                if (AliasPropertiesGenerators.TryGetValue(levelUniqueName, out gen) && gen.TryResolve(props, out aliasVal) && aliasVal != null)
                {
                    return aliasVal;
                }
            }
            else
            {
                // Without props the generator gets only the unique name and caption, with props
                // passed as null.
                if (AliasPropertiesGenerators.TryGetValue(levelUniqueName, out gen) && gen.TryResolve(memberUniqueName, caption, props, out aliasVal) && aliasVal != null)
                {
                    return aliasVal;
                }
            }

            // Nothing found, so no property present or alias for field
            return caption;
        }

        /// <summary>
        /// Resolve a cell using the provided details
        /// </summary>
        /// <param name="memberUniqueName">Unique name of the cell</param>
        /// <param name="caption">Caption of the cell</param>
        /// <param name="hierarchyUniqueName">Hierarchy of the cell being resolved</param>
        /// <param name="levelUniqueName">Details of the level of the cell being resolved</param>
        /// <param name="props">Dictionary of other properties of this cell</param>
        /// <returns>Returns the alias if the cell resolved, else the caption</returns>
        public string Resolve(string memberUniqueName, string caption, string hierarchyUniqueName, string levelUniqueName, IDictionary<string, string> props)
        {
            var levelAlias = Resolve(memberUniqueName, caption, levelUniqueName, props);

            // A result equal to the caption is treated as unresolved, so the hierarchy rules are
            // tried next.
            if (levelAlias != null && levelAlias != caption)
            {
                return levelAlias;
            }

            string hierProp, haliasVal;

            // HierarchyAliasProperties
            if (props != null &&
                HierarchyAliasProperties.TryGetValue(hierarchyUniqueName, out hierProp) && !hierProp.IsNullOrEmpty() && 
                props.TryGetValue(MakeUniqueName(hierarchyUniqueName,hierProp), out haliasVal) && haliasVal != null)
            {
                return haliasVal;
            }

            // HierarchyAliasGenerators
            IAliasGenerator gen;
            string aliasVal;
            // The generator may receive null props here.
            if (HierarchyAliasGenerators.TryGetValue(hierarchyUniqueName, out gen) && gen.TryResolve(memberUniqueName, caption, props, out aliasVal) && aliasVal != null)
            {
                return aliasVal;
            }

            // Nothing found, so no property present or alias for field
            return caption;
        }

        private static string MakeUniqueName(string hier, string prop)
        {
            // Example: hier "[Date]" with prop "Year" gives "[Date].[Year]". A "]" in the property
            // is doubled, so "a]b" becomes "[a]]b]".
            return hier + ".[" + prop.Replace("]", "]]") + "]";
        }

        #region Serialization

        // FORMAT
        // SchemaAliasByLevel
        // [BEGIN]<schemaaliasbylevel>
        //              [BEGIN]<uas>
        //                          [ITEM]<ua name="">[%Caption%]</ua>
        //              [END]</uas>
        //              [BEGIN]<aps>
        //                          [ITEM]<ap name="">[%Property%]</ap>
        //              [END]</aps>
        //              [BEGIN]<haps foramtstring="">
        //                          [ITEM]<hap name="">[%Property%]</hap>
        //              [END]</haps>
        //              [BEGIN]<aliasgens>
        //                          [ITEM]<aliasgen lvl="">
        //                              [BEGIN]<gen> &lt;[IAliasGenerator]&gt;</gen>
        //              [END]</aliasgens>
        //              [BEGIN]<hieraliasgens>
        //                          [ITEM]<aliasgen lvl="">
        //                              [BEGIN]<gen> &lt;[IAliasGenerator]&gt;</gen>
        //              [END]</haliasgens>
        // [END]</schemaaliasbylevel>

        /// <summary>
        /// Write the current state of our object as xml
        /// </summary>
        /// <param name="writer">XML writer to write to</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("schemaaliasbylevel");

            // AliasPropertiesUniqueNames and the base AliasGenerator are not written, so they come
            // back empty after reading.
            UserDefinedAliases.WriteXml(writer, "uas", "ua");
            AliasProperties.WriteXml(writer, "aps", "ap");
            HierarchyAliasProperties.WriteXml(writer, "haps", "hap");
            WriteAliasGenerators(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Load object data from the input element.  At exit, the XmlReader is positioned at the end
        /// element
        /// </summary>
        /// <param name="reader">XmlReader to read from.</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "schemaaliasbylevel")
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
                    case "schemaaliasbylevel":
                        reader.Read(); //move past end element
                        return;
                    case "uas":
                        UserDefinedAliases.ReadXml(reader, "uas", "ua");
                        break;
                    case "aps":
                        AliasProperties.ReadXml(reader, "aps", "ap");
                        break;
                    case "haps":
                        HierarchyAliasProperties.ReadXml(reader, "haps", "hap");
                        break;
                    case "aliasgens":
                        ReadAliasGenerators(reader, AliasPropertiesGenerators);
                        break;
                    case "hieraliasgens":
                        ReadAliasGenerators(reader, HierarchyAliasGenerators);
                        break;
                    default:
                        reader.Skip(); //weird and wonderful, skip it
                        continue;
                }
            }
        }

        private void WriteAliasGenerators(XmlWriter writer)
        {
            void WriteAliasGenerators(IDictionary<string, IAliasGenerator> aliasGens, string elemName)
            {
                // An empty dictionary writes no element, so reading leaves that dictionary as it
                // was.
                if (aliasGens.Count == 0)
                {
                    return;
                }
                writer.WriteStartElement(elemName);
                foreach (var aliasGen in aliasGens)
                {
                    writer.WriteStartElement("aliasgen");
                    writer.WriteAttributeString("lvl", aliasGen.Key);
                    writer.WriteStartElement("gen");
                    ((System.Xml.Serialization.IXmlSerializable)aliasGen.Value).WriteXml(writer);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            WriteAliasGenerators(AliasPropertiesGenerators, "aliasgens");
            WriteAliasGenerators(HierarchyAliasGenerators, "hieraliasgens");
        }

        private void ReadAliasGenerators(XmlReader reader, IDictionary<string, IAliasGenerator> aliasGens)
        {
            var enclosingElem = reader.LocalName;
            // The dictionary is cleared so the XML contents replace it rather than add to it.
            aliasGens.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            string lvl = null;
            IAliasGenerator gen = null;

            while(true)
            {
                if (reader.LocalName == enclosingElem)
                {
                    reader.Read(); //move past end element
                    return;
                }

                switch (reader.LocalName)
                {
                    case "aliasgen":
                        // A start tag records the level; the end tag commits the pair. A
                        // self-closing aliasgen has no end tag and adds nothing.
                        if (reader.IsStartElement())
                        {
                            lvl = reader.GetAttribute("lvl");
                        }
                        else
                        {
                            if (lvl != null && gen != null)
                            {
                                // Add throws if the same lvl appears twice.
                                aliasGens.Add(lvl, gen);
                            }
                            lvl = null;
                            gen = null;
                        }
                        reader.Read();
                        break;
                    case "gen":
                        reader.Read();
                        gen = ReadUnknownElement(reader) as IAliasGenerator;
                        // Moves past the closing gen tag after the generator element has been
                        // read.
                        reader.Read();
                        break;
                    default:
                        reader.Skip(); //weird and wonderful, skip it
                        continue;
                }
            }
        }

        internal override void Merge(SchemaAlias mergeWith, bool overwriteexisting = false)
        {
            base.Merge(mergeWith, overwriteexisting);
            // Level and hierarchy data are merged only from another SchemaAliasByLevel; a plain
            // SchemaAlias contributes only the base data.
            var mySchema = mergeWith as SchemaAliasByLevel;
            if (mySchema != null)
            {
                Merge(mySchema.AliasProperties, AliasProperties, overwriteexisting);
                Merge(mySchema.AliasPropertiesUniqueNames, AliasPropertiesUniqueNames, overwriteexisting);
                Merge(mySchema.AliasPropertiesGenerators, AliasPropertiesGenerators, overwriteexisting);
                Merge(mySchema.HierarchyAliasProperties, HierarchyAliasProperties, overwriteexisting);
                Merge(mySchema.HierarchyAliasGenerators, HierarchyAliasGenerators, overwriteexisting);
            }
        }

        #endregion
    }
}
