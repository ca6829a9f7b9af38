using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TalmeVio.View
{
    /// <summary>
    /// Node of an olap tree what is passed during drag and drop operations.
    /// </summary>
    [Serializable]
    public class DragDropOlapNode : ISerializable, IOlapNode
    {
        /// <summary>
        /// The caption of the node.
        /// </summary>
        public string Caption { get; private set; }

        /// <summary>
        /// Type of the node.
        /// </summary>
        public OlapObjectType Type { get; private set; }

        /// <summary>
        /// Unique name of the node.
        /// </summary>
        public string UniqueName { get; private set; }

        /// <summary>
        /// Dimensions used for named sets.
        /// </summary>
        public IEnumerable<string> UsedDimensionsForNamedSet { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DragDropOlapNode" /> class.
        /// </summary>
        /// <param name="nodeBuilder">NodeBuilder for tree node.</param>
        public DragDropOlapNode(OlapNode nodeBuilder)
            : this(nodeBuilder.UniqueName, nodeBuilder.Caption, nodeBuilder.Type, (nodeBuilder as NamedSetNode)?.GetDimensions())
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DragDropOlapNode" /> class.
        /// </summary>
        /// <param name="uniqueName">The unique name.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="type">The type.</param>
        /// <param name="usedDimensionsForNamedSet">Dimensions that are being used to create a named set.</param>
        public DragDropOlapNode(string uniqueName, string caption, OlapObjectType type, IEnumerable<string> usedDimensionsForNamedSet)
        {
            UniqueName = uniqueName;
            Caption = caption;
            Type = type;
            UsedDimensionsForNamedSet = usedDimensionsForNamedSet;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DragDropOlapNode"/> class.
        /// Initializes new instance of <see cref="DragDropOlapNode" /> class.
        /// This is the serialization constructor to de-serialize instance.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">Describes the source and target of a given serialized stream.</param>
        protected DragDropOlapNode(SerializationInfo info, StreamingContext context)
        {
            // Entries are matched by name, so the order of the stream doesn't matter. Unknown
            // names are ignored. A missing entry leaves its property at the default, which is null
            // or the zero enum value.
            var infoEnum = info.GetEnumerator();
            while (infoEnum.MoveNext())
            {
                switch (infoEnum.Name)
                {
                    // These keys must match the names written in GetObjectData exactly, or the
                    // value is silently dropped on the way back in.
                    case "Caption":
                        Caption = (string)infoEnum.Value;
                        break;

                    case "Type":
                        Type = (OlapObjectType)infoEnum.Value;
                        break;

                    case "UniqueName":
                        UniqueName = (string)infoEnum.Value;
                        break;

                    case "UsedDimensionsForNamedSet":
                        // The cast expects the deserialized object to implement
                        // IEnumerable<string>. A null stored value stays null.
                        UsedDimensionsForNamedSet = (IEnumerable<string>)infoEnum.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Implementing <see cref="ISerializable"/>
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">Describes the source and target of a given serialized stream.</param>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The enumerable is stored as the object itself, so whatever is assigned must itself
            // be serializable for drag-and-drop to work.
            info.AddValue("Caption", Caption);
            info.AddValue("Type", Type);
            info.AddValue("UniqueName", UniqueName);
            info.AddValue("UsedDimensionsForNamedSet", UsedDimensionsForNamedSet);

            // GetObjectData callback is called when object is serializing
        }
    }
}
