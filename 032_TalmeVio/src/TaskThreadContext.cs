using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace TalmeVio
{
    /// <summary>
    /// Current is [ThreadStatic], so each thread has its own value, and it is null until set on
    /// that thread.
    /// </summary>
    public class TaskThreadContext
    {
        /// <summary>
        /// The current context for this thread.
        /// </summary>
        [ThreadStatic]
        public static TaskThreadContext Current;

        public Dictionary<string, object> Context { get; set; } = new Dictionary<string, object>();

        private TaskThreadContext Clone()
        {
            // Keeps the comparer so keys match the same way. The values themselves are shared, not
            // copied.
            return new TaskThreadContext() { Context = new Dictionary<string, object>(Context, Context.Comparer) };
        }

        private void Merge(TaskThreadContext other)
        {
            foreach (var v in other.Context)
            {
                // On duplicate keys, the values from other win.
                Context[v.Key] = v.Value;
            }
        }

        struct TaskThreadContextUpdater : IDisposable
        {
            public TaskThreadContext OriginalContext;

            public TaskThreadContextUpdater(TaskThreadContext originalContext)
            {
                OriginalContext = originalContext;
            }

            /// <summary>
            /// Restores the captured context, so nested scopes must be disposed innermost first and
            /// on the same thread.
            /// </summary>
            public void Dispose()
            {
                // Put it back
                Current = OriginalContext;
            }
        }

        /// <summary>
        /// Overridden by derived classes to extract an application specific execution context
        /// </summary>
        public virtual void GatherContext()
        {
        }

        /// <summary>
        /// Combine the given context with the current one; disposing the result restores the previous context.
        /// </summary>
        public static IDisposable Update(TaskThreadContext newContext)
        {
            // Example: current {a:1, b:2} with {b:3} gives {a:1, b:3}, and the original is
            // untouched. With no current context, newContext itself is used; a null newContext
            // clears Current.
            TaskThreadContext originalContext = Current;
            TaskThreadContext nextContext;
            if (originalContext == null)
                nextContext = newContext;
            else if (newContext == null)
                nextContext = null;
            else
            {
                nextContext = originalContext.Clone();
                nextContext.Merge(newContext);
            }
            Current = nextContext;
            return new TaskThreadContextUpdater(originalContext);
        }
    }
}
