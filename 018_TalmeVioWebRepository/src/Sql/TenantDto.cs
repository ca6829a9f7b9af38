using System;
using Dapper;
using System.Diagnostics;

namespace TalmeVio.Web.Repository.Sql
{
    /// <summary>
    /// A tenant is a logical collection of data. Users can belong to multiple tenants.
    /// </summary>
    [DebuggerDisplay("{Name} ({TenantID})")]
    public class TenantDto
    {
        /// <summary>
        /// A surrogate unique identifier for <see cref="TenantDto"/>s
        /// </summary>
        public int TenantID { get; set; }
        /// <summary>
        /// A human readable name for the <see cref="TenantDto"/>.
        /// Each <see cref="TenantDto"/> must have a unique name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The UTC time the tenant was created in the database
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
