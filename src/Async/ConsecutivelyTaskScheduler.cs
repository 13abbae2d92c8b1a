/*
 * Runs tasks strictly one at a time on the thread pool. QueueTask appends to a locked linked list
 * and, when no worker is active, posts one pool work item that drains the list front to back and
 * exits when it is empty. Inlining is allowed only on the thread running that drain loop, so even
 * inlined tasks never run beside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IXSALIA.Journal.TDO200.Communication.Async
{
    /// <summary>
    /// Starts and runs tasks consecutively, which means that only one task is running at the same time.
    /// </summary>
    public class ConsecutivelyTaskScheduler : TaskScheduler
    {
        private readonly int _maxDegreeOfParallelism;

        /// <summary>
        /// Thread-static, so only a pool thread inside the drain loop sees true;
        /// TryExecuteTaskInline declines everywhere else.
        /// </summary>
        [ThreadStatic]
        private static bool _currentThreadIsProcessingItems;

        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();

        private int _delegatesQueuedOrRunning;

        public ConsecutivelyTaskScheduler()
        {
            _maxDegreeOfParallelism = 1;
        }

        protected sealed override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                if (_delegatesQueuedOrRunning < _maxDegreeOfParallelism)
                {
                    ++_delegatesQueuedOrRunning;
                    NotifyThreadPoolOfPendingWork();
                }
            }
        }

        private void NotifyThreadPoolOfPendingWork()
        {
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                _currentThreadIsProcessingItems = true;
                try
                {
                    while (true)
                    {
                        Task item;
                        lock (_tasks)
                        {
                            if (_tasks.Count == 0)
                            {
                                // Cleared under the same lock as the empty check, so a QueueTask
                                // that takes the lock next sees zero and posts a new worker.
                                --_delegatesQueuedOrRunning;
                                break;
                            }

                            item = _tasks.First.Value;
                            _tasks.RemoveFirst();
                        }
                        TryExecuteTask(item);
                    }
                }
                finally
                {
                    _currentThreadIsProcessingItems = false;
                }
            }, null);
        }

        protected sealed override bool TryExecuteTaskInline(
            Task task, bool taskWasPreviouslyQueued)
        {
            if (!_currentThreadIsProcessingItems) return false;

            if (taskWasPreviouslyQueued)
            {
                // A queued task must first be taken off the list, so the drain loop cannot run it
                // again; if it is already gone, inlining is declined.
                return TryDequeue(task) && TryExecuteTask(task);
            }
            return TryExecuteTask(task);
        }

        protected sealed override bool TryDequeue(Task task)
        {
            lock (_tasks) return _tasks.Remove(task);
        }

        public sealed override int MaximumConcurrencyLevel
        {
            get { return _maxDegreeOfParallelism; }
        }

        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            var lockTaken = false;
            try
            {
                // Waits at most 10 ms for the lock and throws NotSupportedException when it cannot
                // get it.
                Monitor.TryEnter(_tasks, 10, ref lockTaken);
                if (lockTaken) return _tasks;
                throw new NotSupportedException();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_tasks);
            }
        }
    }
}
