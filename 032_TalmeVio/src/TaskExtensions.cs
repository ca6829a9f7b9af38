/*
 * Runs async delegates to completion on the calling thread by installing a private synchronization
 * context whose queue the caller drains. RunSync posts a wrapper around the delegate, and awaits
 * inside it capture this context, so each continuation is queued back here. The wrapper's finally
 * queues a stop item, and BeginMessageLoop runs items until that item has run. A fault is stored
 * in InnerException and rethrown from the loop wrapped in an AggregateException. FireAndForget
 * awaits a task and discards any exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TalmeVio
{
    public static class TaskExtensions
    {
        class ExclusiveSynchronizationContext : SynchronizationContext
        {
            private bool done;
            public Exception InnerException { get; set; }

            // Just to double check there are no send messages
            public override void Send(SendOrPostCallback d, object state)
            {
                throw new NotSupportedException("We cannot send to our same thread");
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // Post can be called from any thread that completes an awaited task, so the queue
                // is locked.
                lock (items)
                {
                    items.Enqueue(Tuple.Create(d, state));
                }
                // AutoResetEvent keeps a Set made before WaitOne, so a post arriving between the
                // empty check and the wait still wakes the loop.
                workItemsWaiting.Set();
            }

            public void EndMessageLoop()
            {
                // The stop flag is queued rather than set directly, so items posted earlier run
                // first.
                Post(_ => done = true, null);
            }

            public void BeginMessageLoop()
            {
                while (!done)
                {
                    Tuple<SendOrPostCallback, object> task = null;
                    lock (items)
                    {
                        if (items.Count > 0)
                        {
                            task = items.Dequeue();
                        }
                    }
                    if (task != null)
                    {
                        task.Item1(task.Item2);
                        // This is checked after every item, so once RunSync's catch has stored a
                        // fault, the next item run (at latest the stop item) ends the loop with
                        // the wrapped exception.
                        if (InnerException != null) // the method threw an exeption
                        {
                            throw new AggregateException("AsyncHelpers.Run method threw an exception.", InnerException);
                        }
                    }
                    else
                    {
                        // Blocks until Post signals new work.
                        workItemsWaiting.WaitOne();
                    }
                }
            }

            private readonly AutoResetEvent workItemsWaiting = new AutoResetEvent(false);
            private readonly Queue<Tuple<SendOrPostCallback, object>> items = new Queue<Tuple<SendOrPostCallback, object>>();

            public override SynchronizationContext CreateCopy()
            {
                // Returning the same instance keeps any copied context posting into this one
                // queue.
                return this;
            }
        }

        public static void RunSync(Func<Task> task)
        {
            // The previous context is restored in the finally even when the loop throws.
            var oldContext = SynchronizationContext.Current;
            var synch = new ExclusiveSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(synch);
            synch.Post(async _ =>
                {
                    try
                    {
                        await task();
                    }
                    catch (Exception e)
                    {
                        synch.InnerException = e;
                        throw;
                    }
                    finally
                    {
                        // Runs on success and on failure alike; without the stop item the loop
                        // would wait forever.
                        synch.EndMessageLoop();
                    }
                }, null);
            try
            {
                synch.BeginMessageLoop();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
        }

        public static T RunSync<T>(Func<Task<T>> task)
        {
            var oldContext = SynchronizationContext.Current;
            var synch = new ExclusiveSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(synch);
            // The loop only returns after the stop item has run, which is queued after the
            // assignment inside the lambda, so ret is set by the time it is read.
            T ret = default(T);
            synch.Post(async _ =>
                {
                    try
                    {
                        ret = await task();
                    }
                    catch (Exception e)
                    {
                        synch.InnerException = e;
                        throw;
                    }
                    finally
                    {
                        synch.EndMessageLoop();
                    }
                }, null);
            try
            {
                synch.BeginMessageLoop();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
            return ret;
        }

        /// <summary>
        /// Allows you to run a top-level task *without* awaiting it - this means unhandled exceptions will
        /// not be consumed within that task. This helper allows you to catch and handle those exceptions without
        /// locking up the stack.
        /// </summary>
        public static async void FireAndForget(this Task task)
        {
            try
            {
                // Any exception from the task is caught and dropped here.
                await task;
            }
            catch (Exception) { }
        }
    }
}
