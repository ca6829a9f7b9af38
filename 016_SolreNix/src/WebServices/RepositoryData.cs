/*
 * Wraps a TalmeVio repository for a repository page and exposes its data as IQueryable sequences.
 * RepositoryTree turns each row of the repository's tree table into a ReportTree. GetActiveUsers
 * lists signed-in users by reading ASP.NET in-process session state through reflection on
 * non-public cache members. The other sequences are plain settable properties that this class does
 * not fill itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Data;
using System.Reflection;
using System.Data.SqlClient;
using System.Web.Configuration;
using TalmeVio;
using TalmeVio.Data;
using System.Web.UI.WebControls;

namespace SolreNix.WebServices
{
    /// <summary>
    /// Repository data seen by repository page
    /// </summary>
    public class RepositoryData
    {
        /// <summary>
        /// Gets the assembled repository repository
        /// </summary>
        private TalmeVio.Web.Repository.Repository _repo;

        /// <summary>
        /// Returns the instance created in the constructor; _repo is assigned nowhere else.
        /// </summary>
        public TalmeVio.Web.Repository.Repository Repository
        {
            get { return _repo; }
        }

        /// <summary>
        /// Constructs repository repository
        /// </summary>
        public RepositoryData()
        {
            // Create general TalmeVio repository repository
            _repo = new TalmeVio.Web.Repository.Repository();
        }

        /// <summary>
        /// Gets a Queryable of UserCount objects
        /// </summary>
        public IQueryable<UserCount> UserCounts { get; set; }

        /// <summary>
        /// Gets a queryable ogject of UserSessions
        /// </summary>
        public IQueryable<UserSession> GetActiveUsers
        {
            get
            {
                List<UserSession> uss = new List<UserSession>();

                // When GetActiveSessions returns false, the cache is not inspected and an empty
                // sequence is returned.
                if (_repo.GetActiveSessions())
                {

                    // ht collects the _entries Hashtable of each internal cache, so the scan below
                    // can treat both internal layouts alike.
                    List<Hashtable> ht = new List<Hashtable>();

                    // Get hidden property
                    object cache = typeof(System.Web.HttpRuntime).GetProperty("CacheInternal", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null);

                    // ASP.Net V4
                    FieldInfo fi = cache.GetType().GetField("_caches", BindingFlags.NonPublic | BindingFlags.Instance);
                    // If the _caches field exists, its array elements are the caches themselves.
                    // Otherwise _cachesRefs is read, and each of its elements yields the cache
                    // through its Target property.
                    if (fi != null)
                    {
                        // Get all cache items
                        Object[] oCaches = ((Object[])fi.GetValue(cache));
                        for (int i = 0; i <= oCaches.Length - 1; i++)
                        {
                            // Each cache keeps its items in a non-public _entries Hashtable, and
                            // these tables are what the loop below scans.
                            Hashtable _entries = (Hashtable)oCaches[i].GetType().GetField("_entries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oCaches[i]);
                            ht.Add(_entries);
                        }
                    }
                    else
                    {
                        // ASP.Net V2
                        fi = cache.GetType().GetField("_cachesRefs", BindingFlags.NonPublic | BindingFlags.Instance);

                        // Get all cache items
                        Object[] oCaches = ((Object[])fi.GetValue(cache));
                        for (int i = 0; i <= oCaches.Length - 1; i++)
                        {

                            // Get this item
                            Object oCache = oCaches[i].GetType().GetProperty("Target").GetValue(oCaches[i], null);
                            Hashtable _entries = (Hashtable)oCache.GetType().GetField("_entries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oCache);
                            ht.Add(_entries);
                        }
                    }


                    // Each table is enumerated through a Clone, because enumerating a Hashtable
                    // that changes meanwhile throws InvalidOperationException, and the live cache
                    // can change.
                    foreach (Hashtable _entries in ht)
                    {
                        // For each item
                        foreach (DictionaryEntry KVPair in (Hashtable)_entries.Clone())
                        {
                            // A cache entry wraps its object in a non-public Value property. Only
                            // objects whose full type name is InProcSessionState are treated as
                            // session stores.
                            object entry = KVPair.Value.GetType().GetProperty("Value", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(KVPair.Value, null);
                            if (entry.GetType().ToString() == "System.Web.SessionState.InProcSessionState")
                            {
                                // Session state items
                                SessionStateItemCollection sessionate = (SessionStateItemCollection)(entry.GetType().GetField("_sessionItems", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(entry);
                                // Only sessions that hold a SQLIdentity item are considered.
                                if (sessionate != null && sessionate["SQLIdentity"] != null)
                                {
                                    // Get repository identity
                                    TalmeVio.Repository.RepositoryIdentity oSQLIdentity = sessionate["SQLIdentity"] as TalmeVio.Repository.RepositoryIdentity;
                                    // Identities with an empty display name are left out.
                                    if (!string.IsNullOrEmpty(oSQLIdentity.DisplayName))
                                    {
                                        // Create a session object
                                        UserSession us = new UserSession();
                                        // SessionID is a 1-based running number in this list, not
                                        // the ASP.NET session identifier. Three matching sessions
                                        // get 1, 2 and 3 in scan order.
                                        us.SessionID = uss.Count + 1;
                                        us.User = oSQLIdentity.DisplayName;
                                        us.SessionStart = oSQLIdentity.SessionStart;

                                        // Add it to list
                                        uss.Add(us);
                                    }

                                }
                            }

                        }
                    }
                }


                // A new list is built on every get, so each read rescans all caches.
                return uss.AsQueryable();
            }
        }

        /// <summary>
        /// Gets repository tree object
        /// </summary>
        public IQueryable<ReportTree> RepositoryTree
        {
            get
            {
                DataTable dt = _repo.GetRepositoryTree();

                List<ReportTree> trees = new List<ReportTree>();

                // Each row's nReportID and nDepth are unboxed with (int), which needs those
                // columns to hold Int32 values; DBNull or another numeric type throws
                // InvalidCastException. cValue goes through ToString, so a DBNull becomes an empty
                // string.
                foreach (DataRow dr in dt.Rows)
                {
                    ReportTree r = new ReportTree();
                    r.ReportId = (int)dr["nReportID"];
                    r.Value = dr["cValue"].ToString();
                    r.Depth = (int)dr["nDepth"];
                    trees.Add(r);
                }

                // Rows keep the order of the DataTable.
                return trees.AsQueryable();
            }
        }

        /// <summary>
        /// Gets a Queryable of ReportView objects
        /// </summary>
        public IQueryable<ReportView> ReportViews { get; set; }

        /// <summary>
        /// Gets a Queryable of UserReportView objects
        /// </summary>
        public IQueryable<UserReportView> UserReportViews { get; set; }

        /// <summary>
        /// Gets a Queryable of ReportCount objects
        /// </summary>
        public IQueryable<ReportCount> ReportCounts { get; set; }
    }
}
