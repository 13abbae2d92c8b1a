/*
 * Checks that ConsecutivelyTaskScheduler runs the tasks queued on it one after another, in the
 * order queued, by counting overlapping task bodies and recording the order in which they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXSALIA.Journal.TDO200.Communication.Async;
using Xunit;

namespace IXSALIA.Journal.TDO200.Communication.Tests
{
    /// <summary>
    /// Every command runs one at a time on the scheduler.
    /// </summary>
    public class ConsecutivelyTaskSchedulerTests
    {
        [Fact]
        public async Task QueuedTasksRunOneAtATimeInTheOrderQueued()
        {
            var scheduler = new ConsecutivelyTaskScheduler();
            var order = new List<int>();
            var running = 0;
            var mostRunning = 0;
            var laterTaskStarted = new ManualResetEventSlim();

            var tasks = Enumerable.Range(0, 4).Select(index => Task.Factory.StartNew(() =>
            {
                lock (order)
                {
                    // running and mostRunning are shared by all four bodies, so they change only
                    // under the lock on order.
                    mostRunning = Math.Max(mostRunning, ++running);
                }
                // the first task gives a later one time to start beside it
                if (index == 0) laterTaskStarted.Wait(1000); else laterTaskStarted.Set();
                lock (order)
                {
                    order.Add(index);
                    running--;
                }
            }, CancellationToken.None, TaskCreationOptions.None, scheduler)).ToArray();
            await Task.WhenAll(tasks);

            // If a later task ran beside task 0, its Set would end the wait early and mostRunning
            // would reach 2; run in turn, task 0 waits out the full second and the count stays 1.
            Assert.Equal(1, mostRunning);
            Assert.Equal(Enumerable.Range(0, 4), order);
        }
    }
}
