/*
 * Checks, for both NewestQueue and NewestStack, that stopping and restarting a worker 50 ms after
 * its start leaves a single thread taking the items pushed afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using static MovieMaker.PreviewService.Tests.TestHost;

namespace MovieMaker.PreviewService.Tests
{
    public class NewestWorkerTests
    {
        [Fact]
        public void StopThenStart_WhileTheOldWorkerSleeps_LeavesOnlyTheNewWorker()
        {
            var queue = new NewestQueue<int>(300);
            var stack = new NewestStack<int>(300);
            Assert.Single(ThreadsAfterRestart(queue.AddWorkEvent, queue.Start, queue.Stop, item => queue.Push(item)));
            // The stack's Push takes a second flag, passed false here.
            Assert.Single(ThreadsAfterRestart(stack.AddWorkEvent, stack.Start, stack.Stop, item => stack.Push(item, false)));
        }

        /// <summary>
        /// Starts the worker, stops and starts it again while the first loop sleeps, pushes 20 items
        /// and returns the threads that took them.
        /// </summary>
        private static List<int> ThreadsAfterRestart(Action<Action<int>> addWorkEvent, Action start, Action stop, Action<int> push)
        {
            var threads = new ConcurrentQueue<int>();
            addWorkEvent(item =>
            {
                threads.Enqueue(Thread.CurrentThread.ManagedThreadId);
                // Each item keeps its thread busy about 20 ms, so the 20 items span roughly 400
                // ms.
                Thread.Sleep(20);
            });
            start();
            Thread.Sleep(50);
            stop();
            start();
            for (int item = 1; item <= 20; item++)
                push(item);
            // All 20 pushes must be handled, none dropped, before the second stop.
            WaitFor(() => threads.Count == 20);
            stop();
            // One id per distinct thread that ran the handler; the fact expects exactly one.
            return threads.Distinct().ToList();
        }
    }
}
