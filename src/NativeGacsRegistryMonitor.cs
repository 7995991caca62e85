using System;
using System.Threading;
using CtxUtils.CLI;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Native registry monitor that watches the per-user GACSConfiguredStoreSRID registry key for changes.
    /// This monitor detects registry changes and calls RefreshDefaultHandle() to force reloading the default handle.
    /// </summary>
    internal sealed class NativeGacsRegistryMonitor : IDisposable
    {
        private const string REGISTRY_PATH = @"Software\Obrotro\Dazzle";
        private const string REGISTRY_VALUE_NAME = "GACSConfiguredStoreSRID";

        private Thread? _watchThread;
        private volatile bool _stopWatching;
        private readonly object _lock = new();

        // Windows API RegNotifyChangeKeyValue constants and function
        private const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool bWatchSubtree,
            int dwNotifyFilter,
            IntPtr hEvent,
            bool fAsynchronous);

        // Per-lifetime synchronization objects and the identity the current worker thread was started
        // with. Held as fields (rather than captured by the thread's closure or as function arguments)
        // so that Stop() can await a fully-unwound worker before disposing anything, and can detect a
        // worker it failed to stop and leave the identity/handles alive rather than disposing them out
        // from under a still-running thread.
        private ManualResetEvent? _stopEvent;
        private ManualResetEvent? _watcherStoppedEvent;
        private WindowsIdentity? _monitoringIdentity;
        private bool _disposed;
        private ICtxUtilsLoggerDelegateCLI? _logger;

        /// <summary>
        /// Starts monitoring the per-user GACSConfiguredStoreSRID registry key.
        /// When a change is detected, the specified service's RefreshDefaultHandle() method is called to reload the default handle.
        /// </summary>
        /// <param name="service">The GacsClientService instance to notify on registry changes</param>
        public void Start(CommonGacsClientService service, WindowsIdentity? userIdentity, ICtxUtilsLoggerDelegateCLI logger)
        {
            // Hold the service weakly so a worker thread that outlives its service can observe destruction
            // (TryGetTarget false) and stop, rather than holding the service alive.
            WeakReference<CommonGacsClientService> weakService = new WeakReference<CommonGacsClientService>(service);
            // The callback returns true to keep the worker watching and false once the service has
            // been collected, which ends the loop.
            Start(() =>
            {
                if (weakService.TryGetTarget(out CommonGacsClientService? target))
                {
                    try
                    {
                        // removeCurrentConfiguration is passed as true on every registry-triggered
                        // refresh.
                        target.RefreshDefaultHandle(GacsClientService.RefreshTrigger.RegistryChange, removeCurrentConfiguration: true);
                    }
                    catch (Exception refreshEx)
                    {
                        LogHelper.LogError(logger, $"NativeGacsRegistryMonitor: exception calling RefreshDefaultHandle: {refreshEx.Message}");
                    }
                    // A refresh failure is logged and still returns true, so one bad refresh never
                    // stops the watch.
                    return true;
                }
                LogHelper.LogInfo(logger, "NativeGacsRegistryMonitor: Service destroyed, exiting.");
                return false;
            }, userIdentity, logger);
        }

        /// <summary>
        /// Starts monitoring the per-user GACSConfiguredStoreSRID registry key.
        /// Generic overload for callers that do not use GacsClientService.RefreshDefaultHandle().
        /// The onChange delegate returns false to stop the watch thread, or true to keep it watching.
        /// </summary>
        /// <param name="onChange">Invoked when GACSConfiguredStoreSRID changes. Return false to stop the worker, true to keep it watching.</param>
        /// <param name="userIdentity">The Windows identity for impersonation when reading the registry.</param>
        /// <param name="logger">The logger to use for logging.</param>
        public void Start(Func<bool> onChange, WindowsIdentity? userIdentity, ICtxUtilsLoggerDelegateCLI logger)
        {
            // The same lock as Stop(), so a restart cannot interleave with the teardown of the
            // previous worker's handles and identity.
            lock (_lock)
            {
                _logger = logger;
                // Start on a running monitor is a no-op apart from replacing the logger; the new
                // onChange and identity are ignored.
                if (_watchThread != null && _watchThread.IsAlive)
                {
                    return;
                }

                // A previous identity is disposed here only when no worker is alive; Stop() may
                // have left one unreleased for an unwound worker, but it also nulled the field.
                _monitoringIdentity?.Dispose();
                _monitoringIdentity = null;
                if (userIdentity != null)
                {
                    try
                    {
                        // The caller's identity is cloned so the worker owns its token and the
                        // caller may dispose theirs; a failed clone falls back to the plain thread
                        // context.
                        _monitoringIdentity = (WindowsIdentity)userIdentity.Clone();
                    }
                    catch
                    {
                        _monitoringIdentity = null;
                    }
                }

                // Cleared before the new thread starts so it does not see a stop left over from an
                // earlier Stop().
                _stopWatching = false;

                // Fresh events per lifetime; a ManualResetEvent left set by a previous Stop()
                // would end the new worker's first wait at once.
                _stopEvent?.Dispose();
                _stopEvent = new ManualResetEvent(false);
                _watcherStoppedEvent?.Dispose();
                _watcherStoppedEvent = new ManualResetEvent(false);

                // Locals are captured rather than fields so a later Start() or Stop() that swaps
                // the fields cannot change what this worker waits on.
                WindowsIdentity? identity = _monitoringIdentity;
                ManualResetEvent stopEvt = _stopEvent;
                ManualResetEvent stoppedEvent = _watcherStoppedEvent;

                _watchThread = new Thread(() => MonitorRegistryChanges(onChange, identity, stopEvt, stoppedEvent, logger))
                {
                    IsBackground = true,
                    Name = "NativeGacsRegistryMonitor"
                };
                _watchThread.Start();
            }
        }

        /// <summary>
        /// Stops monitoring the registry.
        /// </summary>
        public void Stop()
        {
            // Set before taking the lock so a worker between loop checks sees the flag even if
            // Stop() waits for the lock.
            _stopWatching = true;
            lock (_lock)
            {
                _stopEvent?.Set(); // Wake the worker thread's waits immediately.
                bool workerUnwound = true;
                if (_watchThread != null && _watchThread.IsAlive)
                {
                    // Await the worker's termination signal with a bounded wait rather than Thread.Join.
                    workerUnwound = _watcherStoppedEvent?.WaitOne(TimeSpan.FromSeconds(5)) ?? true;
                }
                // Cleared even on timeout so the next Start() launches a new worker instead of
                // returning early.
                _watchThread = null;

                // Only dispose the wait handles and identity once the worker has actually unwound, so a worker
                // that outran this timeout isn't left waiting, or impersonating, on freed handles. If it didn't
                // unwind, abandon these references and leave them for GC to finalize once the worker eventually
                // exits on its own rather than racing a still-running worker by disposing them here.
                if (workerUnwound)
                {
                    _monitoringIdentity?.Dispose();
                    _stopEvent?.Dispose();
                    _watcherStoppedEvent?.Dispose();
                }
                // The fields are nulled in both cases; on timeout the worker keeps its own
                // captured references.
                _monitoringIdentity = null;
                _stopEvent = null;
                _watcherStoppedEvent = null;
                if (!workerUnwound && _logger != null)
                {
                    LogHelper.LogError(_logger, "NativeGacsRegistryMonitor: worker did not stop within 5s; leaked its wait handles and identity rather than disposing them while it is still running.");
                }
            }
        }

        /// <summary>
        /// Disposes the monitor by stopping the watcher.
        /// </summary>
        public void Dispose()
        {
            // Not locked; concurrent Dispose calls may both call Stop(), which tolerates repeat
            // calls because it checks every field for null.
            if (!_disposed)
            {
                _disposed = true;
                Stop();
            }
        }

        /// <summary>
        /// Continuously monitors the registry key for changes using RegNotifyChangeKeyValue.
        /// Calls the provided onChange delegate when a change is detected. The delegate returns false to stop
        /// the loop, or true to keep watching. The stop event and stopped-signal event are handed in as
        /// arguments (captured when Start was called) rather than read from fields, so the loop still has
        /// valid handles to unwind with if it unwinds after Stop() has reset _stopEvent/_watcherStoppedEvent.
        /// </summary>
        private void MonitorRegistryChanges(Func<bool> onChange, WindowsIdentity? identity, ManualResetEvent? stopEvent, ManualResetEvent? stoppedEvent, ICtxUtilsLoggerDelegateCLI logger)
        {
            try
            {
                // Any failure here or below is logged in the outer catch and still reaches the
                // finally that signals the stopped event.
                RegistryKey? key = OpenDazzleKeyImpersonated(identity, logger);

                if (key == null)
                {
                    LogHelper.LogError(logger, "NativeGacsRegistryMonitor: Failed to open registry key.");
                    // Returning here still runs the outer finally, so Stop() is not left waiting
                    // the full 5s.
                    return;
                }

                try
                {
                    // Baseline read before the first arm; a change between this read and the first
                    // RegNotifyChangeKeyValue call is not reported.
                    string? initialValue = (string?)key.GetValue(REGISTRY_VALUE_NAME);
                    using AutoResetEvent changeEvent = new AutoResetEvent(false);
                    // Index 0 is the change event and index 1 the stop event; the signaled == 1
                    // check below depends on this order.
                    WaitHandle[] wakeHandles = new WaitHandle[] { changeEvent, stopEvent! };

                    while (!_stopWatching)
                    {
                        // RegNotifyChangeKeyValue is a one-shot, so it is re-armed at the top of each loop iteration.
                        int result = RegNotifyChangeKeyValue(
                            key.Handle.DangerousGetHandle(),
                            false,  // bWatchSubtree = false
                            REG_NOTIFY_CHANGE_LAST_SET,
                            changeEvent.SafeWaitHandle.DangerousGetHandle(),
                            true);  // fAsynchronous = true (non-blocking — we WaitAny on changeEvent + stopEvent)

                        // Any nonzero result is a Win32 error code; 0 is ERROR_SUCCESS.
                        if (result != 0)
                        {
                            // key.Handle is already invalid, so there is nothing to re-arm now. Close that
                            // stale key before reopening, otherwise repeated wait-for-recreate attempts each
                            // strand another open RegistryKey (and its kernel handle). Then poll-reopen with
                            // exponential backoff until the key is recreated or we're told to stop.
                            LogHelper.LogInfo(logger, $"NativeGacsRegistryMonitor: RegNotifyChangeKeyValue failed (error {result}); key likely deleted/recreated, re-opening.");
                            key.Dispose();
                            key = ReopenKeyWaitingForRecreate(identity, stopEvent, logger);
                            if (key == null)
                            {
                                // Stop was signalled while waiting for the key to reappear.
                                break;
                            }

                            string? reopenedValue = (string?)key.GetValue(REGISTRY_VALUE_NAME);
                            // Compared as strings; a non-string registry value cast by (string?)
                            // throws and ends the loop via the outer catch.
                            if (reopenedValue != initialValue)
                            {
                                LogHelper.LogInfo(logger, "NativeGacsRegistryMonitor: registry change detected (after re-open), notifying.");
                                bool keepWatching;
                                try
                                {
                                    keepWatching = onChange();
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.LogError(logger, $"NativeGacsRegistryMonitor: exception in change callback: {ex.Message}");
                                    keepWatching = true; // Continue watching despite callback failure
                                }

                                if (!keepWatching)
                                {
                                    LogHelper.LogInfo(logger, "NativeGacsRegistryMonitor: change callback requested stop (after re-open), exiting.");
                                    break;
                                }
                                initialValue = reopenedValue;
                            }
                            // Loops back to arm a notification on the freshly opened key.
                            continue;
                        }

                        // A value write under the key signals the change event. Wait on either the change event
                        // or the stop event so a Stop() call interrupts this wait immediately.
                        int signaled = WaitHandle.WaitAny(wakeHandles);
                        // The flag is checked too so a change and a stop arriving together still
                        // stop.
                        if (signaled == 1 || _stopWatching)
                        {
                            break;
                        }

                        // A change was signaled; confirm against the current key state (covers writes, deletes, and renames).
                        // Reopen the key to read the current value - in impersonated mode, the handle may have become invalid.
                        using RegistryKey? currentKey = OpenDazzleKeyImpersonated(identity, logger);

                        if (currentKey != null)
                        {
                            string? currentValue = (string?)currentKey.GetValue(REGISTRY_VALUE_NAME);

                            if (initialValue == currentValue)
                            {
                                // Writes that leave this value unchanged, such as to other values
                                // under the key, are ignored without calling onChange.
                                continue;
                            }

                            LogHelper.LogInfo(logger, "NativeGacsRegistryMonitor: registry change detected, notifying.");
                            // Exceptions must not crash the detached worker thread, so the callback is guarded.
                            bool keepWatching;
                            try
                            {
                                keepWatching = onChange();
                            }
                            catch (Exception ex)
                            {
                                LogHelper.LogError(logger, $"NativeGacsRegistryMonitor: exception in change callback: {ex.Message}");
                                keepWatching = true; // Continue watching despite callback failure
                            }

                            if (!keepWatching)
                            {
                                // Callback requested stop (e.g. service was destroyed). Exit cleanly.
                                break;
                            }

                            // The baseline moves only after a successful keep-watching callback; a
                            // thrown callback still advances it, so the same change is not
                            // reported twice.
                            initialValue = currentValue; // Update baseline for next detection
                        }
                    }
                }
                finally
                {
                    // key may be the reopened instance assigned in the failure path; this disposes
                    // whichever one is current.
                    key?.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(logger, $"NativeGacsRegistryMonitor: exception in registry monitoring loop: {ex.Message}");
            }
            finally
            {
                // Signal termination so Stop() can unblock its bounded event wait instead of a fixed Join.
                try
                {
                    stoppedEvent?.Set();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, $"NativeGacsRegistryMonitor: exception setting stopped event: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Opens the HKEY_CURRENT_USER hive for the calling thread and opens the Dazzle sub-key.
        /// With an identity, the hive is opened under RunImpersonated so it is the impersonated user's hive;
        /// with no identity the plain thread context is used. The returned key stays valid after the
        /// impersonation context is released.
        /// </summary>
        private static RegistryKey? OpenDazzleKeyImpersonated(WindowsIdentity? identity, ICtxUtilsLoggerDelegateCLI logger)
        {
            if (identity != null)
            {
                // RunImpersonated restores the original thread token afterwards even if the
                // delegate throws.
                return WindowsIdentity.RunImpersonated(identity.AccessToken, () =>
                {
                    using (RegistryKey? hkcu = RegistryUtils.OpenCurrentUserHive(logger, nameof(NativeGacsRegistryMonitor)))
                    {
                        // The subkey is opened read-only; notification only needs the handle's
                        // KEY_NOTIFY from the hive's access mask.
                        return hkcu?.OpenSubKey(REGISTRY_PATH, false);
                    }
                });
            }

            using (RegistryKey? hkcu = RegistryUtils.OpenCurrentUserHive(logger, nameof(NativeGacsRegistryMonitor)))
            {
                return hkcu?.OpenSubKey(REGISTRY_PATH, false);
            }
        }

        /// <summary>
        /// Polls for the Dazzle key to be (re)created with exponential backoff, starting at 250ms and
        /// doubling up to 5s. Waits on the stop event so a Stop() call still interrupts the wait. Returns
        /// null if Stop() is signalled while waiting.
        /// </summary>
        private static RegistryKey? ReopenKeyWaitingForRecreate(WindowsIdentity? identity, ManualResetEvent? stopEvent, ICtxUtilsLoggerDelegateCLI logger)
        {
            const int INITIAL_BACKOFF_MS = 250;
            const int MAX_BACKOFF_MS = 5000;

            int delayMs = INITIAL_BACKOFF_MS;
            while (true)
            {
                // WaitOne returns true only if stop was signalled, so the backoff doubles as the
                // stop check; the first attempt is delayed 250ms, not immediate.
                if (stopEvent!.WaitOne(delayMs))
                {
                    return null;
                }

                RegistryKey? reopened = OpenDazzleKeyImpersonated(identity, logger);
                if (reopened != null)
                {
                    return reopened;
                }

                // Backoff sequence in ms: 250, 500, 1000, 2000, 4000, then 5000 for every later
                // attempt.
                delayMs = Math.Min(delayMs * 2, MAX_BACKOFF_MS);
            }
        }
    }
}
