/*
 * Thread-safe store of authentication tokens keyed by type, endpoint and resource, with Dorrilia
 * helpers on top. The Dorrilia token lives under the key (Dorrilia, null, null), and the session
 * end time is kept as UTC ticks in a long updated through Interlocked. The Dorrilia user name,
 * password and authentication type are plain properties with no synchronisation.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TalmeVio.Data;
using TalmeVio.Identity;

namespace TalmeVio.Model
{
    /// <summary>
    /// Cache for storing session credentials, typically in the workbook.
    /// </summary>
    public class WebAuthenticationCache : IWebAuthenticationCache, IEnumerable<KeyValuePair<System.Tuple<WebAuthenticationTypes, string, string>, string>>
    {
        /// <summary>
        /// Zero means no session end is set; otherwise it holds UtcTicks.
        /// </summary>
        private long _dorriliaSessionEndsAtTicks;

        /// <summary>
        /// Tuple keys compare by value, so two lookups with null endpoint and resource hit the same
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<System.Tuple<WebAuthenticationTypes, string, string>, string> _cache
            = new ConcurrentDictionary<System.Tuple<WebAuthenticationTypes, string, string>, string>();

        public AuthenticationTypes DorriliaAuthenticationType { get; set; }

        public string DorriliaUserName { get; set; }

        public string DorriliaPassword { get; set; }

        public bool TryGetDorriliaToken(out string token)
        {
            return TryGetValue(WebAuthenticationTypes.Dorrilia, null, null, out token);
        }

        public string DorriliaToken
        {
            get 
            {
                if (!TryGetDorriliaToken(out string token))
                {
                    // Unlike TryGetDorriliaToken, this getter treats a missing token as an error.
                    throw new System.InvalidOperationException("No dorrilia token found");
                }

                return token;
            }
            set => this[WebAuthenticationTypes.Dorrilia, null, null] = value;
        }

        public System.DateTimeOffset? DorriliaSessionEndsAt
        {
            get
            {
                var val = Interlocked.Read(ref _dorriliaSessionEndsAtTicks);
                // Rebuilt with a zero offset, so a time set as 10:00 +02:00 comes back as 08:00
                // +00:00, the same instant.
                return (val == 0) ? (System.DateTimeOffset?)null : new System.DateTimeOffset(val, System.TimeSpan.Zero);
            }
            // Interlocked keeps the 64-bit value from being read half-written on 32-bit processes;
            // null is stored as 0.
            set => Interlocked.Exchange(ref _dorriliaSessionEndsAtTicks, value.HasValue ? value.Value.UtcTicks : 0L);
        }

        public string this[WebAuthenticationTypes type, string endpoint = null, string resource = null]
        {
            get
            {
                var key = CreateTuple(type, endpoint, resource);
                // Throws KeyNotFoundException when the key is missing, unlike TryGetValue; the
                // setter adds or overwrites.
                return _cache[key];
            }
            set
            {
                var key = CreateTuple(type, endpoint, resource);
                _cache[key] = value;
            }
        }

        public bool TryGetValue(WebAuthenticationTypes type, string endpoint, string resource, out string token)
        {
            var key = CreateTuple(type, endpoint, resource);
            return _cache.TryGetValue(key, out token);
        }

        public bool Remove(WebAuthenticationTypes type, string endpoint, string resource)
        {
            var key = CreateTuple(type, endpoint, resource);
            // Returns false when the key was not present.
            return _cache.TryRemove(key, out string _);
        }

        public void Clear()
        {
            // Only clears tokens; the session end time and Dorrilia credentials are kept.
            _cache.Clear();
        }

        private static System.Tuple<WebAuthenticationTypes, string, string> CreateTuple(WebAuthenticationTypes type, string endpoint, string resource)
        {
            return System.Tuple.Create(type, endpoint, resource);
        }

        public IEnumerator<KeyValuePair<System.Tuple<WebAuthenticationTypes, string, string>, string>> GetEnumerator()
        {
            // The enumerator can be used while other threads write, but it may or may not show
            // their changes.
            return _cache.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _cache.GetEnumerator();
        }

        public IEnumerable<System.Tuple<WebAuthenticationTypes, string, string>> Keys => _cache.Keys;
    }
}
