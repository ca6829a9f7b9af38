using Dapper;
using System.Diagnostics;

namespace TalmeVio.Web.Repository.Sql
{
    /// <summary>
    /// A <see cref="FolderTypeDto"/> indicates what type of content a <see cref="FolderDto"/> holds.
    /// </summary>
    [DebuggerDisplay("{Name} ({FolderTypeID})")]
    public class FolderTypeDto
    {
        /// <summary>
        /// Maximum of 256 unique <see cref="FolderTypes"/>. 
        /// </summary>
        public byte FolderTypeID { get; set; }
        /// <summary>
        /// Human readable name for the <see cref="FolderTypeDto"/>
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Human readable description for the <see cref="FolderTypeDto"/>
        /// </summary>
        public string Description { get; set; }
    }
}
