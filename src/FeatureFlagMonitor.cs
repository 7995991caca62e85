/*
 * Watches the 64-bit HKLM GlobalAppConfig registry key on a background thread and calls the
 * service's OnFeatureFlagChanged whenever its values change. The thread registers asynchronous
 * RegNotifyChangeKeyValue watches that signal a private event, then waits on that event or a stop
 * event. While the key is absent, it watches the parent key for name changes and retries the open.
 * When the key is deleted, it reconciles and goes back to waiting for the key. Start and Stop
 * share a lock and a pair of events; the thread sets a stopped event on exit so Stop knows when
 * the handles can be disposed.
 */
using CtxUtils.CLI;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Monitors feature flag changes and notifies the service.
    /// </summary>
    internal sealed class FeatureFlagMonitor : IDisposable
    {
        private const string GLOBAL_APP_CONFIG_PATH = @"SOFTWARE\Obrotro\GlobalAppConfig";
        private const string OBROTRO_PARENT_PATH = @"SOFTWARE\Obrotro";
        // RegNotifyChangeKeyValue filters (from winreg.h).
        private const int REG_NOTIFY_CHANGE_NAME = 0x00000001;
        private const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        // RegNotifyChangeKeyValue returns this when its target was deleted.
        private const int ERROR_KEY_DELETED = 1018;

        /// <summary>
        /// Serializes Start and Stop, which replace and dispose the shared events.
        /// </summary>
        private readonly object _lock = new object();
        private Thread _watchThread;
        /// <summary>
        /// Set by Stop before it takes the lock, and checked by the thread after each wait, so a
        /// stop is seen even when the notify event wins the wait.
        /// </summary>
        private volatile bool _stopWatching;
        private ManualResetEvent _stopEvent;
        /// <summary>
        /// Set by the watcher thread in its finally block, so Stop can tell when the thread no
        /// longer uses either event.
        /// </summary>
        private ManualResetEvent _watcherStoppedEvent;
        private bool _disposed;

        // P/Invoke for RegNotifyChangeKeyValue
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool bWatchSubtree,
            int dwNotifyFilter,
            IntPtr hEvent,
            bool fAsynchronous);

        /// <summary>
        /// Starts monitoring feature flag changes.
        /// </summary>
        public void Start(GacsClientService service, ICtxUtilsLoggerDelegateCLI logger)
        {
            lock (_lock)
            {
                // A thread that already exited, for example after a failed watch, does not block
                // this, so Start can launch a fresh watcher.
                if (_watchThread != null && _watchThread.IsAlive)
                {
                    return;
                }

                _stopWatching = false;
                // Only reached when no watcher is running, so the old events from an earlier run
                // can be disposed here.
                _stopEvent?.Dispose();
                _stopEvent = new ManualResetEvent(false);
                _watcherStoppedEvent?.Dispose();
                _watcherStoppedEvent = new ManualResetEvent(false);
                // Capture events so background thread only touches its own handles
                ManualResetEvent stopEvt = _stopEvent;
                // These locals keep the thread on this run's events, because Stop sets the fields
                // to null and a later Start replaces them.
                ManualResetEvent stoppedEvt = _watcherStoppedEvent;

                // The thread holds the service only weakly, so a running monitor does not by
                // itself keep the service alive.
                WeakReference<GacsClientService> weakService = new WeakReference<GacsClientService>(service);
                _watchThread = new Thread(() => MonitorFeatureFlagChanges(weakService, stopEvt, stoppedEvt, logger));
                _watchThread.IsBackground = true;
                _watchThread.Name = "FeatureFlagMonitor";
                _watchThread.Start();
            }
        }

        /// <summary>
        /// Stops monitoring feature flag changes.
        /// </summary>
        public void Stop()
        {
            _stopWatching = true;

            lock (_lock)
            {
                _stopEvent?.Set();

                // Only dispose the events once the watcher thread has fully exited.
                bool threadStopped = true;
                if (_watchThread != null && _watchThread.IsAlive)
                {
                    // Waits up to 5000 ms for the thread to signal its exit. With no stopped
                    // event, the thread is treated as already stopped.
                    threadStopped = _watcherStoppedEvent?.WaitOne(5000) ?? true;
                }

                _watchThread = null;
                // On timeout the events are not disposed, only dropped from the fields, because
                // the still-running thread may yet wait on or set them.
                if (threadStopped)
                {
                    _stopEvent?.Dispose();
                    _watcherStoppedEvent?.Dispose();
                }
                _stopEvent = null;
                _watcherStoppedEvent = null;
            }
        }

        public void Dispose()
        {
            // Makes a second Dispose call a no-op.
            if (!_disposed)
            {
                _disposed = true;
                Stop();
            }
        }

        /// <summary>
        /// Background thread that monitors GlobalAppConfig registry changes and
        /// asks the service to reconcile whenever the key changes.
        /// </summary>
        private void MonitorFeatureFlagChanges(
            WeakReference<GacsClientService> weakService,
            ManualResetEvent stopEvent,
            ManualResetEvent stoppedEvent,
            ICtxUtilsLoggerDelegateCLI logger)
        {
            try
            {
                // Passed to the registry as the asynchronous notification event for both the
                // parent watch and the key watch.
                using (var notifyEvent = new AutoResetEvent(false))
                {
                    // WaitAny returns the index: 0 means a registry change and 1 means stop. If
                    // both are signaled it returns 0, so the _stopWatching check is what catches a
                    // stop then.
                    var waitHandles = new WaitHandle[] { notifyEvent, stopEvent };
                    bool stop = false;

                    // Each pass opens the key and watches it until a stop, a failure or the key's
                    // deletion.
                    while (!stop && !_stopWatching)
                    {
                        RegistryKey hklmKey = null;
                        bool fatal = false;
                        // Retries the open until the key exists, a real open error occurs, the
                        // parent cannot be watched, or a stop arrives.
                        for (;;)
                        {
                            bool openErrored;
                            // Returns null with openErrored false when the key simply does not
                            // exist, which leads to the parent watch below.
                            hklmKey = OpenGlobalAppConfig64(out openErrored, logger);
                            if (hklmKey != null)
                            {
                                break;
                            }

                            if (openErrored)
                            {
                                fatal = true;
                                break;
                            }

                            // Absent key: watch the parent so we arm the moment the
                            // GlobalAppConfig key is created. No reconcile on this watch.
                            using (var parentKey = OpenObrotroParent64(logger))
                            {
                                if (parentKey == null)
                                {
                                    LogHelper.LogInfo(logger,
                                        "FeatureFlagMonitor: HKLM\\SOFTWARE\\Obrotro\\GlobalAppConfig absent and parent HKLM\\SOFTWARE\\Obrotro not watchable; monitoring disabled.");
                                    fatal = true;
                                    break;
                                }

                                // Watches the parent's whole subtree for name changes, so creating
                                // GlobalAppConfig anywhere beneath it signals notifyEvent. The
                                // asynchronous flag makes the call return at once.
                                int parentWatchError = RegNotifyChangeKeyValue(
                                    parentKey.Handle.DangerousGetHandle(),
                                    true,
                                    REG_NOTIFY_CHANGE_NAME,
                                    notifyEvent.SafeWaitHandle.DangerousGetHandle(),
                                    true);
                                if (parentWatchError != 0)
                                {
                                    LogHelper.LogError(logger,
                                        $"FeatureFlagMonitor: RegNotifyChangeKeyValue(parent) failed (error {parentWatchError}); exiting.");
                                    fatal = true;
                                    break;
                                }

                                // After a parent signal the inner loop tries the open again. If
                                // the key is still missing, the parent is watched again.
                                int parentWaited = WaitHandle.WaitAny(waitHandles);
                                if (parentWaited == 1 || _stopWatching)
                                {
                                    stop = true;
                                    break;
                                }
                                // Parent signaled: retry the open -- GlobalAppConfig may now exist.
                            }
                        }

                        if (stop || fatal)
                        {
                            hklmKey?.Dispose();
                            break;
                        }

                        bool keyDeleted = false;
                        // Disposing the key at the end of each pass closes its handle, which also
                        // ends the registry watch on it.
                        using (hklmKey)
                        {
                            // When the watched key is deleted, RegNotifyChangeKeyValue
                            // fails with ERROR_KEY_DELETED and the watch is gone.
                            // Reopen in the outer loop instead, which parks on the
                            // parent key until the key is recreated.
                            int watchError = RegNotifyChangeKeyValue(
                                hklmKey.Handle.DangerousGetHandle(),
                                false,
                                REG_NOTIFY_CHANGE_LAST_SET,
                                notifyEvent.SafeWaitHandle.DangerousGetHandle(),
                                true);
                            if (watchError != 0)
                            {
                                LogHelper.LogError(logger,
                                    $"FeatureFlagMonitor: RegNotifyChangeKeyValue failed (error {watchError}); exiting.");
                                // Any error other than deletion leaves keyDeleted false, so the
                                // check after this block ends the thread.
                                if (watchError != ERROR_KEY_DELETED)
                                {
                                    break;
                                }

                                keyDeleted = true;
                            }
                            else
                            {
                                // One reconcile initially and one per signal.
                                Reconcile(weakService, logger);

                                // A notification fires once per registration, so each signal is
                                // followed by a re-arm before the reconcile. Changes made during
                                // the reconcile therefore still signal the next wait.
                                while (true)
                                {
                                    int waited = WaitHandle.WaitAny(waitHandles);
                                    if (waited == 1 || _stopWatching)
                                    {
                                        stop = true;
                                        break;
                                    }

                                    watchError = RegNotifyChangeKeyValue(
                                        hklmKey.Handle.DangerousGetHandle(),
                                        false,
                                        REG_NOTIFY_CHANGE_LAST_SET,
                                        notifyEvent.SafeWaitHandle.DangerousGetHandle(),
                                        true);
                                    if (watchError != 0)
                                    {
                                        LogHelper.LogError(logger,
                                            $"FeatureFlagMonitor: RegNotifyChangeKeyValue re-arm failed (error {watchError}); exiting.");
                                        if (watchError == ERROR_KEY_DELETED)
                                        {
                                            keyDeleted = true;
                                        }

                                        break;
                                    }

                                    LogHelper.LogInfo(logger,
                                        "FeatureFlagMonitor: EnableCommonGacsLibraryFlow key changed; reconciling backend.");
                                    Reconcile(weakService, logger);
                                }
                            }
                        }

                        // Only a deleted key keeps the outer loop running. A stop or any other
                        // failure ends the thread.
                        if (stop || !keyDeleted)
                        {
                            break;
                        }

                        // The key was deleted, so reconcile to its absence, then fall through and
                        // reopen the key.
                        Reconcile(weakService, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends monitoring. It is logged and not rethrown, so it
                // does not crash the background thread.
                LogHelper.LogError(logger, "FeatureFlagMonitor: exception in monitoring loop: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Runs on every exit path, letting Stop's bounded wait return early and
                    // dispose the events.
                    stoppedEvent?.Set();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, "FeatureFlagMonitor: exception setting stopped event: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Notifies the service that the flag state may have changed.
        /// </summary>
        private static void Reconcile(WeakReference<GacsClientService> weakService, ICtxUtilsLoggerDelegateCLI logger)
        {
            GacsClientService service;
            // Reference may be null if GC collected it; skip the flag change in that edge case.
            if (weakService.TryGetTarget(out service))
            {
                try
                {
                    // Exceptions from the service are logged here so a failing reconcile does not
                    // end the watcher thread.
                    service.OnFeatureFlagChanged();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, "FeatureFlagMonitor: exception calling OnFeatureFlagChanged: " + ex.Message);
                }
            }
        }

        // Opens the 64-bit key HKLM\SOFTWARE\Obrotro\GlobalAppConfig.
        //
        // Returns true via 'errored' when the open failed for a reason other than
        // the key being absent (e.g. access denied); such failures are logged.
        private static RegistryKey OpenGlobalAppConfig64(out bool errored, ICtxUtilsLoggerDelegateCLI logger)
        {
            // OpenSubKey returns null for a missing key without throwing, so a missing key leaves
            // errored false.
            errored = false;
            try
            {
                // The 64-bit view makes a 32-bit process read the same key as a 64-bit one. The
                // caller owns and disposes the returned subkey.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    return baseKey.OpenSubKey(GLOBAL_APP_CONFIG_PATH, writable: false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogInfo(logger, $"FeatureFlagMonitor: opening HKLM\\{GLOBAL_APP_CONFIG_PATH} failed ({ex.Message}); live flow-flip monitoring disabled.");
                errored = true;
                return null;
            }
        }

        // Opens HKLM\SOFTWARE\Obrotro, used only to detect the GlobalAppConfig key
        // being created.
        private static RegistryKey OpenObrotroParent64(ICtxUtilsLoggerDelegateCLI logger)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    return baseKey.OpenSubKey(OBROTRO_PARENT_PATH, writable: false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogInfo(logger, $"FeatureFlagMonitor: opening parent HKLM\\{OBROTRO_PARENT_PATH} failed ({ex.Message}).");
                return null;
            }
        }
    }
}
