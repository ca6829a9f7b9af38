using System;
using Dapper;
using System.Diagnostics;

namespace TalmeVio.Web.Repository.Sql
{
    /// <summary>
    /// Each physical file stored in the system is associated with a <see cref="FileVersionDto"/>.
    /// The file data itself is stored in an Azure BLOB storage account, only the BLOB reference is
    /// stored in the database.
    /// </summary>
    /// <remarks>
    /// The initial version of every file will be indicated by a VersionNumber of 1.
    /// </remarks>
    [DebuggerDisplay("{FileID} - {FileVersionID}")]
    public class FileVersionDto
    {
        /// <summary>
        /// A surrogate unique identifier for <see cref="FileVersionDto"/>s
        /// </summary>
        public int FileVersionID { get; set; }
        /// <summary>
        /// The ID of the parent <see cref="FileDto"/>
        /// </summary>
        public int FileID { get; set; }
        /// <summary>
        /// The ID of the parent <see cref="TenantDto"/>
        /// </summary>
        public int TenantID { get; set; }
        /// <summary>
        /// The index of this version. The first version will have VersionNumber = 1.
        /// </summary>
        public int VersionNumber { get; set; }
        /// <summary>
        /// A unique identifier for the location of the binary data in blob storage.
        /// </summary>
        public string BlobReference { get; set; }
        /// <summary>
        /// The size of the file took last upload in bytes
        /// </summary>
        public long? SizeBytes { get; set; }
        /// <summary>
        /// An optional human-readable description of the changes introduced in this
        /// version of the <see cref="FileDto"/>
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// The UTC time the file version was created in the database
        /// </summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// The name of the SQL user that created this <see cref="FileVersionDto"/>
        /// </summary>
        public string CreatedBy { get; set; }
    }
}
