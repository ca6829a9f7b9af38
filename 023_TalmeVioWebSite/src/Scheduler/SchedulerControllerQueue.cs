/*
 * Tracks job IDs so that each one is either waiting in a first-in-first-out queue or marked as
 * running, and refuses to queue an ID already present in either collection. EnqueueJob adds an ID,
 * GetNextJob moves the oldest queued ID into the running set and returns it, and MarkJobComplete
 * removes it from the running set so the same ID can be queued again. All three share one
 * reader-writer lock over both collections. Each ID returned by GetNextJob should later be passed
 * to MarkJobComplete, or it stays blocked from being queued again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalmeVio.Web.Core;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

namespace TalmeVio.Web.Site.Scheduler
{
    internal class SchedulerControllerQueue
    {
        private TalmeVio.TalmeVioLogger _logger = ServiceProvider.Current.GetInstance<TalmeVio.TalmeVioLogger>();

        /// <summary>
        /// IDs handed out by GetNextJob and not yet passed to MarkJobComplete; as a HashSet, adding
        /// an ID twice leaves a single entry.
        /// </summary>
        private readonly HashSet<string> _runningJobs = new HashSet<string>();
        /// <summary>
        /// IDs waiting to run, in arrival order; Contains on a Queue scans every element, so each
        /// duplicate check costs time proportional to the queue length.
        /// </summary>
        private readonly Queue<string> _queuedJobs = new Queue<string>();
        /// <summary>
        /// Guards both collections together; moving an ID from the queue to the running set happens
        /// under its write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _jobsLock = new ReaderWriterLockSlim();

        public void EnqueueJob(string jobId)
        {
            // Only one thread can hold the upgradeable read lock at a time, so two callers
            // enqueuing the same ID cannot both pass the check below before either one upgrades.
            _jobsLock.EnterUpgradeableReadLock();
            try
            {
                if (_queuedJobs.Contains(jobId) || _runningJobs.Contains(jobId))
                {
                    _logger.Debug("{caller} job {jobId} already queued or running (outside lock)", _logger.CallerName(), jobId);
                    return;
                }

                _jobsLock.EnterWriteLock();
                try
                {
                    // Same duplicate test once the write lock is held; a duplicate ID returns
                    // here, and the finally blocks release both locks.
                    if (_queuedJobs.Contains(jobId) || _runningJobs.Contains(jobId))
                    {
                        _logger.Debug("{caller} job {jobId} already queued or running (inside lock)", _logger.CallerName(), jobId);
                        return;
                    }

                    _logger.Debug("{caller} enqueuing job {jobId}", _logger.CallerName(), jobId);
                    _queuedJobs.Enqueue(jobId);
                }
                finally
                {
                    // The write lock has to be exited before the upgradeable read lock it was
                    // entered from.
                    _jobsLock.ExitWriteLock();
                }
            }
            finally
            {
                _jobsLock.ExitUpgradeableReadLock();
            }
        }

        public string GetNextJob()
        {
            // Empty-queue check before taking the write lock so an empty queue returns null
            // without blocking; it is repeated under the lock because another caller may dequeue
            // in between.
            if (!_queuedJobs.Any())
                return null;

            _jobsLock.EnterWriteLock();
            try
            {
                if (!_queuedJobs.Any())
                    return null;

                // Example: queue [a, b] returns a, leaving [b] queued and a in the running set.
                string jobId = _queuedJobs.Dequeue();
                _logger.Debug("{caller} job {jobId} ready for running", _logger.CallerName(), jobId);

                // Add returns false if the ID is already running; the ID is still returned, and
                // only one entry remains, so a single MarkJobComplete clears it.
                if (!_runningJobs.Add(jobId))
                {
                    _logger.Warning("{caller} dequeued job {jobId} already running", _logger.CallerName(), jobId);
                }

                return jobId;
            }
            finally
            {
                _jobsLock.ExitWriteLock();
            }
        }

        public void MarkJobComplete(string jobId)
        {
            _jobsLock.EnterWriteLock();
            try
            {
                // Remove returns false for an ID that was never handed out or was already
                // completed; that only produces a warning.
                if (!_runningJobs.Remove(jobId))
                {
                    _logger.Warning("{caller} marking scheduled job {jobId} complete failed", _logger.CallerName(), jobId);
                }
            }
            finally
            {
                _jobsLock.ExitWriteLock();
            }
        }
    }
}
