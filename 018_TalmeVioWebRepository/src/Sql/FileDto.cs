/*
 * Holds one row of the [File] table as Dapper maps it by column name. FolderPath is filled only
 * when a query aliases the folder's PathString to it, and LiveVersion is the VersionNumber that
 * GetLiveFileVersion joins on.
 */
using System;
using System.Diagnostics;

namespace TalmeVio.Web.Repository.Sql
{
    [DebuggerDisplay("{FileName} ({FileID})")]
    public class FileDto
    {
        public int FileID { get; set; }
        public int TenantID { get; set; }
        public int FolderID { get; set; }
        /// <summary>The folder's PathString, filled by searches that join the folder row.</summary>
        public string FolderPath { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public string ContentType { get; set; }
        public int LiveVersion { get; set; }
        public bool IsLocked { get; set; }
        public DateTime ModifiedAt { get; set; }
        public string ModifiedBy { get; set; }
    }
}
