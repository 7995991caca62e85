using System;
using System.Security.Principal;
using CtxGacs.CLI;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Owns the "which GACS store do the workspace apps use right now" decision and notifies
    /// subscribers when that answer changes underneath them.
    ///
    /// The native registry store has priority; the hybrid JSON file store is only used when no
    /// native default store exists. Re-evaluation is triggered by changes to either store.
    /// </summary>
    public sealed class ActiveCWAGacsConfigurationProvider : IDisposable
    {
        private readonly object _lock = new object();
        private readonly ICtxUtilsLoggerDelegateCLI _logger;
        private readonly WindowsIdentity _identity;
        private readonly NativeGacsRegistryMonitor _registryMonitor = new NativeGacsRegistryMonitor();
        private readonly HybridGacsFileMonitor _fileMonitor = new HybridGacsFileMonitor();
        private bool _started;
        private bool _disposed;

        /// <summary>
        /// Fired when the set of stores contributing to the active configuration may have changed.
        /// Subscribers should re-read <see cref="GetActiveConfiguration"/> for the current answer.
        /// </summary>
        public event Action ConfigurationChanged;

        public ActiveCWAGacsConfigurationProvider(WindowsIdentity userIdentity, ICtxUtilsLoggerDelegateCLI logger)
        {
            _logger = logger;
            if (userIdentity != null)
            {
                try
                {
                    // Cloned so this provider owns a handle it can dispose on its own, independent
                    // of the caller's identity lifetime; Dispose frees only this copy.
                    _identity = (WindowsIdentity)userIdentity.Clone();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger,
                        "ActiveCWAGacsConfigurationProvider: failed to clone user identity: " + ex.Message);
                    // A null identity is still passed to the helpers and monitors, so construction
                    // never fails because of the identity.
                    _identity = null;
                }
            }
        }

        /// <summary>
        /// Snapshot of the currently active GACS configuration. Applies native-priority-with-hybrid-fallback selection.
        /// Safe to call at any time; logs internally on errors and returns ActiveCWAGacsConfiguration.None().
        /// </summary>
        public ActiveCWAGacsConfiguration GetActiveConfiguration()
        {
            try
            {
                // Native takes priority: while the native store is present and readable, the
                // hybrid file is never read, even if it has content.
                if (GacsConfigurationHelper.IsNativeGacsStorePresent(_identity, _logger))
                {
                    var config = ReadNativeConfiguration();
                    // A null here means the native store exists but cannot be used; hybrid JSON
                    // then acts as the fallback rather than returning None.
                    if (config != null)
                    {
                        LogHelper.LogInfo(_logger,
                            "ActiveCWAGacsConfigurationProvider.GetActiveConfiguration: resolved native registry store.");
                        return ActiveCWAGacsConfiguration.FromConfig(config);
                    }
                    // Native registry present but configuration could not be read. Fall through to hybrid check.
                    LogHelper.LogWarning(_logger,
                        "ActiveCWAGacsConfigurationProvider.GetActiveConfiguration: native store present but configuration unavailable; trying hybrid JSON.");
                }

                var json = GacsHybridConfigurationHelper.ReadHybridGacsStoreJson(_identity, _logger);
                // An empty file is treated the same as a missing one, so it resolves to None
                // rather than to an empty HybridJson.
                if (!string.IsNullOrEmpty(json))
                {
                    LogHelper.LogInfo(_logger,
                        "ActiveCWAGacsConfigurationProvider.GetActiveConfiguration: resolved hybrid JSON store.");
                    return ActiveCWAGacsConfiguration.FromHybridJson(json);
                }

                LogHelper.LogInfo(_logger,
                    "ActiveCWAGacsConfigurationProvider.GetActiveConfiguration: no default GACS store configured.");
                // Also returned from the catch below, so a failure and a truly unconfigured store
                // look the same to callers.
                return ActiveCWAGacsConfiguration.None();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(_logger,
                    "ActiveCWAGacsConfigurationProvider.GetActiveConfiguration: unexpected exception: " + ex.Message);
                // Do NOT re-throw — workspace apps pull and must not see the provider's internal failure modes.
                return ActiveCWAGacsConfiguration.None();
            }
        }

        private IGacsConfigurationCLI ReadNativeConfiguration()
        {
            ICtxErrorCLI error;
            var config = GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(_identity, out error, _logger);
            // Only logs when there is an error object; a null config with no error is passed back
            // silently and handled by the caller's fallback.
            if (config == null && error != null)
            {
                // Not a subscriber-facing error — just log and let the caller decide what to do.
                LogHelper.LogInfo(_logger,
                    "ActiveCWAGacsConfigurationProvider: GetCurrentGacsStoreConfiguration error - "
                    + error.Description);
            }
            return config;
        }

        /// <summary>
        /// Begin watching the native registry store and the hybrid JSON store.
        /// Idempotent: calling Start() while already running is a no-op.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                // Checked under the same lock that Dispose sets the flag under, so a Start racing
                // Dispose either runs fully first or throws.
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(ActiveCWAGacsConfigurationProvider));
                }
                if (_started)
                {
                    LogHelper.LogVerbose(_logger,
                        "ActiveCWAGacsConfigurationProvider.Start: already started, skipping.");
                    return;
                }
                // Set before the monitors start so a second Start, even if one monitor throws, is
                // still treated as already running.
                _started = true;

                // Callbacks may arrive on monitor threads outside _lock; subscribers must tolerate
                // concurrent or repeated notifications.
                _registryMonitor.Start(
                    () =>
                    {
                        // Registry store is authoritative — raise unconditionally when registry changes.
                        RaiseConfigurationChanged();
                        // The registry monitor's callback returns a bool; this one always returns
                        // true.
                        return true;
                    },
                    _identity,
                    _logger);

                _fileMonitor.Start(
                    () =>
                    {
                        // Only meaningful when native registry store is absent or unreadable; otherwise
                        // hybrid file updates are no-ops because the active config resolver ignores the file.
                        if (GacsConfigurationHelper.IsNativeGacsStorePresent(_identity, _logger) && ReadNativeConfiguration() != null)
                        {
                            LogHelper.LogInfo(_logger,
                                "ActiveCWAGacsConfigurationProvider: native registry store present; ignoring hybrid file change (registry has priority).");
                            return;
                        }
                        RaiseConfigurationChanged();
                    },
                    _identity,
                    _logger);

                LogHelper.LogInfo(_logger,
                    "ActiveCWAGacsConfigurationProvider: started.");
            }
        }

        /// <summary>Stop watching. Calling Stop() when not running is a no-op.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_started)
                {
                    return;
                }
                // Cleared inside the lock but the monitors are stopped outside it, so a callback
                // already in flight can still raise the event after Stop returns.
                _started = false;
            }

            _registryMonitor.Stop();
            _fileMonitor.Stop();

            LogHelper.LogInfo(_logger,
                "ActiveCWAGacsConfigurationProvider: stopped.");
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                // Only the first call gets past this point, so the monitors and the identity are
                // disposed exactly once.
                _disposed = true;
            }
            Stop();
            // Monitors are stopped before disposal so no callback is left running against a
            // disposed monitor.
            _registryMonitor.Dispose();
            _fileMonitor.Dispose();
            _identity?.Dispose();
        }

        private void RaiseConfigurationChanged()
        {
            // Copied to a local so a subscriber unsubscribing on another thread cannot null the
            // delegate between the check and the call.
            var handler = ConfigurationChanged;
            if (handler == null)
            {
                return;
            }
            try
            {
                // All subscribers run in one multicast call, so an exception from one skips any
                // later subscribers in that call; it is caught here so it never reaches the
                // monitor thread.
                handler();
            }
            catch (Exception ex)
            {
                // Subscriber bug — isolate so we don't block other subscribers or the monitor thread.
                LogHelper.LogError(_logger,
                    "ActiveCWAGacsConfigurationProvider: ConfigurationChanged handler threw: " + ex.Message);
            }
        }
    }
}
