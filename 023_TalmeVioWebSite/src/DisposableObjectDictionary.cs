/*
 * Keys disposable values by Guid, and disposes each value when it is removed or cleared through
 * these methods.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using System.Web;
using System.Diagnostics.CodeAnalysis;

namespace TalmeVio.Web.Site
{
    public class DisposableObjectDictionary<T> : Dictionary<Guid, T> where T : IDisposable
    {
        /// <summary>
        /// Hides the base Remove with new, so a call through a plain Dictionary reference skips
        /// disposal.
        /// </summary>
        public new bool Remove(Guid key)
        {
            if (TryGetValue(key, out T value))
            {
                value.Dispose();
            }
            return base.Remove(key);
        }
        public new void Clear()
        {
            foreach (var kvp in this)
            {
                kvp.Value.Dispose();
            }
            base.Clear();
        }
    }
}
