using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// A collection of attributes that make up a new member.
    /// </summary>
    public class CreateMemberParameters
    {
        /// <summary>
        /// Gets or sets the attributes that make up a member.
        /// </summary>
        /// <value>The attributes.</value>
        public List<CreateMemberAttribute> Attributes { get; set; } = new List<CreateMemberAttribute>();

        /// <summary>
        /// Gets or sets a value indicating whether this Create Member asks for a caption value. Default is Yes.
        /// </summary>
        /// <value><c>true</c> if this instance has caption; otherwise, <c>false</c>.</value>
        public bool HasCaption { get; set; } = true;
    }

	/// <summary>
	/// Defines an attribute that makes up a new member.
	/// </summary>
	[DebuggerDisplay("{Name} - {Caption}")]
    public class CreateMemberAttribute
    {
        /// <summary>
        /// Gets the name of the attribute.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the caption of this attribute where it is to used to display the attribute in a GUI.
        /// </summary>
        /// <value>The caption.</value>
        public string Caption { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this attribute optional. False means required.
        /// </summary>
        /// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
        public bool Optional { get; private set; }
        /// <summary>
        /// Gets the type of data this attribute accepts.
        /// </summary>
        /// <value>The type.</value>
        public DataTypes Type { get; private set; }
        /// <summary>
        /// Gets the unique name of the hierarchy this attribute is for.
        /// </summary>
        /// <value>The hierarchy unique name.</value>
        public string HierarchyUniqueName { get; private set; }
        /// <summary>
        /// Gets the name of the level this attribute is for.
        /// </summary>
        /// <value>The name of the level.</value>
        public string LevelUniqueName { get; private set; }
        /// <summary>
        /// Gets the connection this attribute is from. Used if multiple connections on a Pivot.
        /// </summary>
        /// <value>The connection.</value>
        public Connection Connection { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateMemberAttribute" /> class.
        /// </summary>
        /// <param name="name">The name (not null).</param>
        /// <param name="caption">The caption (not null).</param>
        /// <param name="optional">if set to <c>true</c> if optional.</param>
        /// <param name="type">The type.</param>
        /// <param name="hierarchyUniqueName">Name of the hierarchy unique .</param>
        /// <param name="levelUniqueName">Name of the level unique.</param>
        /// <param name="conn">The connection.</param>
        public CreateMemberAttribute(string name, string caption, bool optional, DataTypes type, string hierarchyUniqueName = null, string levelUniqueName = null, Connection conn = null)
        {
            // The values are stored without checks, so keeping name and caption non-null is up to
            // callers. All setters are private, so an attribute cannot change after construction.
            this.Name = name;
            this.Caption = caption;
            this.Optional = optional;
            this.Type = type;
            // Hierarchy, level and connection stay null when the caller gives none. The connection
            // is needed only when a pivot uses more than one.
            this.HierarchyUniqueName = hierarchyUniqueName;
            this.LevelUniqueName = levelUniqueName;
            this.Connection = conn;
        }
    }
}
