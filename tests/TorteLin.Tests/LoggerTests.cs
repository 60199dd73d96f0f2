/*
 * Checks that a log message raised on a worker thread reaches a registered collection only through
 * the synchronization context that was current at registration. QueuedContext holds posted
 * callbacks until the test runs them, so the test can observe the entry missing before RunPosted
 * and present afterwards.
 */
using BKA.Common.Logger;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TorteLin.Tests
{
    public class LoggerTests
    {
        // stands for the UI thread's context: posted work runs when the test says so
        private class QueuedContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks and their state in posting order. Post and RunPosted lock this list
            /// because posting can happen on other threads.
            /// </summary>
            private readonly List<(SendOrPostCallback, object)> posted = new List<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (this.posted) { this.posted.Add((d, state)); }
            }

            /// <summary>
            /// Runs the queued callbacks on the calling thread, then empties the queue.
            /// </summary>
            public void RunPosted()
            {
                lock (this.posted)
                {
                    foreach (var (d, state) in this.posted) d(state);
                    this.posted.Clear();
                }
            }
        }

        [Fact]
        public async Task MessageFromAnotherThreadReachesTheCollectionOnTheRegisteringThread()
        {
            ObservableCollection<LogEntry> entries = new ObservableCollection<LogEntry>();
            QueuedContext uiContext = new QueuedContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(uiContext);
            Logger.Instance.RegisterLogCollection(entries);
            // The previous context must be restored before the await. Otherwise the continuation
            // would be posted to uiContext, nothing would run it, and the test would hang.
            SynchronizationContext.SetSynchronizationContext(previous);

            await Task.Run(() => Logger.Instance.Warning("Main calibration: Failed!"));
            // Nothing reaches the collection until the queued work is run.
            Assert.DoesNotContain(entries, e => e.Message == "Main calibration: Failed!");

            uiContext.RunPosted();
            Assert.Contains(entries, e => e.Level == "WARNING" && e.Message == "Main calibration: Failed!" && e.Time != null);
        }
    }
}
