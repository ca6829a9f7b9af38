using System.Runtime.Caching;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// An ICubeAccessor that has an option to use a cache
    /// </summary>
    public interface ICachedDataAccessor
    {
        /// <summary>
        /// The object cache we want to store information in.
        /// </summary>
        ObjectCache Cache { set; }
    }
}
