/*
 * Watches one JSON file in a user's local storage folder and runs a callback when the file is
 * created, changed, deleted or renamed. The service overload wraps a weak reference to the service
 * into a callback that refreshes its default handle. The Action overload does the work under
 * _lock: it clones the identity, resolves the folder, creates the directory, then builds and
 * enables the FileSystemWatcher. Stop releases the watcher and the identity clone, after which
 * Start can run again.
 */
using System;
using System.IO;
using System.Security.Principal;
using CtxUtils.CLI;

namespace LibGacsClientService.Net;

/// <summary>
/// Watches cwa_gacs_metadata.json for the calling user and invokes a callback on any change.
/// </summary>
internal sealed class HybridGacsFileMonitor : IDisposable
{
    private const string HYBRID_GACS_FILE_NAME = "cwa_gacs_metadata.json";

    /// <summary>
    /// Guards _watcher and _monitoringIdentity between Start and Stop. Event handlers run without
    /// taking it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Non-null means monitoring is active. Start checks it to ignore repeated calls.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// A clone owned by this monitor, so the caller is free to dispose its own identity. It is
    /// disposed in Stop or at the next Start.
    /// </summary>
    private WindowsIdentity? _monitoringIdentity;
    /// <summary>
    /// Only Dispose reads this flag. Start does not check it.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Starts monitoring the calling user's cwa_gacs_metadata.json for changes.
    /// </summary>
    public void Start(CommonGacsClientService service, WindowsIdentity userIdentity, ICtxUtilsLoggerDelegateCLI logger)
    {
        // Use a weak reference so the service can be garbage-collected while the monitor still exists.
        var weakService = new WeakReference<CommonGacsClientService>(service);
        // The callback holds no strong reference to the service, so once the service is collected,
        // file events are only logged.
        Start(() =>
        {
            if (weakService.TryGetTarget(out var svc))
            {
                // Refresh failures are caught here so they are logged with a refresh-specific
                // message; OnFileChanged would otherwise catch them.
                try
                {
                    // Every file event refreshes, including deletions.
                    svc.RefreshDefaultHandle(GacsClientService.RefreshTrigger.HybridFileChange, removeCurrentConfiguration: true);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, $"HybridGacsFileMonitor: exception calling RefreshDefaultHandle: {ex.Message}");
                }
            }
            else
            {
                LogHelper.LogInfo(logger, "HybridGacsFileMonitor: Service destroyed, ignoring.");
            }
        }, userIdentity, logger);
    }

    /// <summary>
    /// Starts monitoring the calling user's cwa_gacs_metadata.json for changes.
    /// Clones the user identity for impersonation before directory/file operations.
    /// Ignored if already monitoring.
    /// </summary>
    /// <param name="onChange">Delegate invoked on any file change.</param>
    /// <param name="userIdentity">User identity captured at monitor start (used to clone for impersonation).</param>
    /// <param name="logger">Logger delegate.</param>
    public void Start(Action onChange, WindowsIdentity userIdentity, ICtxUtilsLoggerDelegateCLI logger)
    {
        lock (_lock)
        {
            // A second Start while the watcher is running does nothing, even if it passes a
            // different callback or identity.
            if (_watcher != null)
            {
                LogHelper.LogVerbose(logger, "HybridGacsFileMonitor: already monitoring, skipping.");
                return;
            }

            // Releases a clone left by an earlier Start that returned early, after cloning,
            // because of a folder or directory failure.
            _monitoringIdentity?.Dispose();
            _monitoringIdentity = null;
            if (userIdentity != null)
            {
                try
                {
                    // If cloning fails, the error is logged and the method goes on with a null
                    // identity, so the folder lookup and directory creation run without
                    // impersonation.
                    _monitoringIdentity = (WindowsIdentity)userIdentity.Clone();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, $"HybridGacsFileMonitor: failed to clone user identity: {ex.Message}");
                }
            }

            var localAppData = KnownFolderHelper.GetLocalAppData(_monitoringIdentity, logger);
            if (string.IsNullOrEmpty(localAppData))
            {
                LogHelper.LogError(logger, "HybridGacsFileMonitor: failed to resolve LocalAppData; not starting monitor.");
                return;
            }

            // This is the same folder that GacsHybridConfigurationHelper reads from.
            var watchDir = Path.Combine(localAppData, "Obrotro", "Receiver", "Storage");

            if (_monitoringIdentity != null)
            {
                try
                {
                    // The directory is created as the user, so it gets the user's access rights.
                    // It must exist before the watcher is built, because FileSystemWatcher throws
                    // for a missing directory.
                    WindowsIdentity.RunImpersonated(_monitoringIdentity.AccessToken, () => Directory.CreateDirectory(watchDir));
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, $"HybridGacsFileMonitor: failed to create watch directory '{watchDir}': {ex.Message}");
                    return;
                }
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(watchDir);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, $"HybridGacsFileMonitor: failed to create watch directory '{watchDir}': {ex.Message}");
                    return;
                }
            }

            LogHelper.LogInfo(logger, $"HybridGacsFileMonitor: watching '{watchDir}' for {HYBRID_GACS_FILE_NAME}.");

            // The name filter limits events to this one file. The watcher itself is created
            // outside impersonation.
            _watcher = new FileSystemWatcher(watchDir, HYBRID_GACS_FILE_NAME)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };

            // All four events go to the same handler, so the callback can't tell them apart. One
            // save can raise several Changed events, and each one triggers a refresh.
            _watcher.Created += (s, e) => OnFileChanged(e, onChange, logger);
            _watcher.Changed += (s, e) => OnFileChanged(e, onChange, logger);
            _watcher.Deleted += (s, e) => OnFileChanged(e, onChange, logger);
            _watcher.Renamed  += (s, e) => OnFileChanged(e, onChange, logger);

            // Raising is turned on only after every handler is attached.
            _watcher.EnableRaisingEvents = true;
            LogHelper.LogInfo(logger, "HybridGacsFileMonitor: file system watcher started.");
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, outside _lock. The catch keeps callback exceptions from
    /// escaping the watcher's event.
    /// </summary>
    private static void OnFileChanged(FileSystemEventArgs e, Action onChange, ICtxUtilsLoggerDelegateCLI logger)
    {
        LogHelper.LogInfo(logger, $"HybridGacsFileMonitor: {e.ChangeType} detected for '{e.Name}', triggering refresh.");
        try
        {
            onChange();
        }
        catch (Exception ex)
        {
            LogHelper.LogError(logger, $"HybridGacsFileMonitor: exception in change callback: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops monitoring and disposes the file watcher.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (_watcher != null)
            {
                // Raising is turned off before the watcher is disposed.
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
            // This runs even when no watcher exists, which clears a clone left by a Start that
            // failed.
            _monitoringIdentity?.Dispose();
            _monitoringIdentity = null;
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing. The flag is set outside _lock.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
