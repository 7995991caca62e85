/*
 * Runs a caller-supplied handler for each queued pair of old and new client handles on one
 * background thread. Enqueue adds an item under a lock and sets a wake event. The thread drains
 * the whole queue at once and runs the handler outside the lock. Start must be called before items
 * are handled; Stop or Dispose ends the thread after its current batch.
 */
using CtxGacs.CLI;
using CtxUtils.CLI;
using System;
using System.Collections.Generic;
using System.Threading;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Safely dispatches configuration notifications.
    /// Queues notifications and processes them on a dedicated thread.
    /// </summary>
    internal sealed class ConfigurationNotificationDispatcher : IDisposable
    {
        public class NotificationItem
        {
            public IGacsClientHandleCLI OldHandle { get; }
            public IGacsClientHandleCLI NewHandle { get; }

            public NotificationItem(IGacsClientHandleCLI oldHandle, IGacsClientHandleCLI newHandle)
            {
                OldHandle = oldHandle;
                NewHandle = newHandle;
            }
        }

        /// <summary>
        /// Shared by Enqueue and the dispatch thread, and touched only while holding queueLock.
        /// </summary>
        private readonly Queue<NotificationItem> queue = new Queue<NotificationItem>();
        private readonly object queueLock = new object();
        private readonly ManualResetEventSlim stopEvent = new ManualResetEventSlim(false);
        private readonly AutoResetEvent wakeEvent = new AutoResetEvent(false);
        private readonly Action<NotificationItem> handler;
        private readonly ICtxUtilsLoggerDelegateCLI logger;
        private Thread dispatchThread;
        /// <summary>
        /// Used as a flag with Interlocked, so only the first Dispose call stops the thread and
        /// disposes the events.
        /// </summary>
        private int disposed = 0;

        public ConfigurationNotificationDispatcher(Action<NotificationItem> handler, ICtxUtilsLoggerDelegateCLI logger)
        {
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
            this.logger = logger;
        }

        public void Start()
        {
            if (dispatchThread != null)
                return;

            // Clears a stop left set by an earlier Stop; otherwise a restarted thread would see it
            // and exit on its first wake.
            stopEvent.Reset();
            dispatchThread = new Thread(ProcessQueue) { Name = "ConfigNotificationDispatcher", IsBackground = true };
            dispatchThread.Start();
        }

        public void Stop()
        {
            // Once this is set, the thread exits on its next wake even if items are still queued,
            // and those items are not handled.
            stopEvent.Set();
            wakeEvent.Set();
            
            if (dispatchThread != null && dispatchThread.IsAlive)
            {
                dispatchThread.Join();
            }
            dispatchThread = null;
        }

        public void Enqueue(IGacsClientHandleCLI oldHandle, IGacsClientHandleCLI newHandle)
        {
            lock (queueLock)
            {
                queue.Enqueue(new NotificationItem(oldHandle, newHandle));
            }
            // Set outside the lock. Several enqueues before the thread wakes leave the event set
            // only once, and one drain takes all of their items.
            wakeEvent.Set();
        }

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref disposed, 1, 0) != 0)
                return;

            Stop();
            stopEvent.Dispose();
            wakeEvent.Dispose();
        }

        private void ProcessQueue()
        {
            WaitHandle[] handles = { stopEvent.WaitHandle, wakeEvent };

            while (true)
            {
                WaitHandle.WaitAny(handles);

                if (stopEvent.IsSet)
                    break;

                List<NotificationItem> toProcess;
                lock (queueLock)
                {
                    if (queue.Count == 0)
                        continue;
                    // The queue is copied and cleared under the lock, so handlers run without
                    // holding it and Enqueue is not held up by a slow handler.
                    toProcess = new List<NotificationItem>(queue);
                    queue.Clear();
                }

                foreach (var item in toProcess)
                {
                    try
                    {
                        handler(item);
                    }
                    catch (Exception ex)
                    {
                        // A failing item is only logged, and the rest of the batch still runs.
                        LogHelper.LogError(logger, "ConfigurationNotificationDispatcher: Handler threw exception - " + ex.Message);
                    }
                }
            }
        }
    }
}
