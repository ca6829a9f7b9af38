using System;
using System.Linq;
using Dapper;
using System.Diagnostics;

namespace TalmeVio.Web.Repository.Sql
{
    /// <summary>
    /// A folder belonging to one tenant, whose FolderTypeID says what kind of content it holds;
    /// being a byte, it allows at most 256 folder types. PathString joins the names of this folder
    /// and all its parents, so renaming or moving a parent changes the full path of every folder
    /// below it. Depth counts the parents, so a folder with no parent has Depth 0.
    /// </summary>
    [DebuggerDisplay("{Name} ({FolderID})")]
    public class FolderDto
    {
        /// <summary>
        /// A surrogate unique identifier for <see cref="FolderDto"/>s
        /// </summary>
        public int FolderID { get; set; }
        /// <summary>
        /// The ID of the parent <see cref="TenantDto"/>
        /// </summary>
        public int TenantID { get; set; }
        /// <summary>
        /// The type of this <see cref="FolderDto"/>
        /// </summary>
        public byte FolderTypeID { get; set; }
        /// <summary>
        /// A human readable name for the <see cref="FolderDto"/>.
        /// Each <see cref="FolderDto"/> should have a unique full path name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The full path name for the <see cref="FolderDto"/>.
        /// This is constructed from the names of this <see cref="FolderDto"/> and
        /// all of its parents.
        /// </summary>
        public string PathString { get; set; }
        /// <summary>
        /// The number of parent folders above this one.
        /// </summary>
        public int Depth { get; set; }
        /// <summary>
        /// The hex-web colour for the folder background in UI elements.
        /// </summary>
        public string BackColour { get; set; }
        /// <summary>
        /// The hex-web colour for the folder forground in UI elements.
        /// </summary>
        public string ForeColour { get; set; }
        /// <summary>
        /// The UTC time the folder was created in the database
        /// </summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// The name of the SQL user that created this <see cref="FolderDto"/>.
        /// </summary>
        public string CreatedBy { get; set; }
    }
}
