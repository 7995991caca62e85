/*
 * Exposes settings, first-time-use, configuration and legacy setting calls through one
 * process-wide object, forwarding nearly every call to whichever backend is active at that moment.
 * Init reads a registry flag to pick the Common or Legacy backend, publishes the shared instance
 * and starts a feature-flag monitor. When the flag changes, OnFeatureFlagChanged runs
 * ApplyBackendFlip. That method builds the other backend, replays the last SwitchUserContext path
 * into a new Legacy backend, swaps it in under locks, fires the static callbacks and tears down
 * the old backend. Async calls wrap their callbacks so the backend that started them stays
 * reachable. Shutdown unpublishes the instance, clears the callbacks and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CtxGacs.CLI;
using CtxSettings = Settings.CtxSettingsConst;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    // Public facade for library consumers. Callers set up the shared instance via Init()
    // and obtain it through SharedService().
    public sealed class GacsClientService : IGacsClientService, IGacsClientSettingsService, IGacsClientFtuService, IGacsClientConfigurationService, ILegacySettingAPIs, IDisposable
    {
        /// <summary>
        /// Set by Init and cleared by Shutdown. Every read and write of this field happens under
        /// _initLock.
        /// </summary>
        private static GacsClientService _sharedInstance;
        /// <summary>
        /// Guards the singleton for Init, SharedService, Shutdown and
        /// IsCommonGacsLibraryFlowEnabled. Init holds it for the whole backend build, so a
        /// concurrent caller waits instead of building a second instance.
        /// </summary>
        private static readonly object _initLock = new object();

        // Live-flip state. `_active` is only ever replaced while `_flipLock` is held AND the `_activeLock` critical section is inside the swap. Readers that need
        // a stable snapshot for the full duration of a call copy it once via `CurrentBackend()` and use the local from then on. `Volatile.Read` on `_backendGeneration` plus the lock on `_activeLock` give cheap observability into flip events for tests.
        private static readonly object _backendChangedLock = new object();
        /// <summary>
        /// Set in the constructor and afterwards replaced only inside ApplyBackendFlip. The null
        /// checks in ApplyBackendFlip and Dispose cover a constructor that was handed a null
        /// backend.
        /// </summary>
        private volatile IGacsClientServiceBackend _active;
        /// <summary>
        /// Static, so it counts flips across every instance in the process, detached test instances
        /// included. Example: two successful flips on any instances take it from 0 to 2, and
        /// Shutdown does not reset it.
        /// </summary>
        private static int _backendGeneration = 0;
        /// <summary>
        /// Both callback fields are static single-subscriber slots, read and written only under
        /// _backendChangedLock. They outlive the instance until Shutdown clears them.
        /// </summary>
        private static Action<bool> _onBackendChanged;
        private static Action<bool> _onBackendWillChange;
        // `_flipLock` serializes concurrent flip detections (e.g. a registry-key change and a hybrid-file change firing close together).
        private readonly object _activeLock = new object();
        /// <summary>
        /// Held for the whole of ApplyBackendFlip, including callbacks and old-backend teardown,
        /// and briefly by Dispose. Lock order is always _flipLock, then _activeLock or
        /// _storagePathLock, never the reverse.
        /// </summary>
        private readonly object _flipLock = new object();

        // Cached SwitchUserContext state. `_hasStoragePath` avoids replaying a "no call yet" default. Read under `_storagePathLock`.
        private readonly object _storagePathLock = new object();
        /// <summary>
        /// A null argument to SwitchUserContext is stored here as empty, so a replay passes an
        /// empty string where the original call passed null.
        /// </summary>
        private string _lastStoragePath = string.Empty;
        private bool _hasStoragePath = false;

        /// <summary>
        /// These three values are captured once and reused by _backendFactory, so a flipped-in
        /// backend is built with the same logger, SDK path and user-context choice as the instance.
        /// </summary>
        private readonly ICtxUtilsLoggerDelegateCLI logger;
        private readonly string sdkPath;
        private readonly bool initUserContext;


        /// <summary>
        /// Assigned by Init after construction, so detached test instances have no monitor. Dispose
        /// stops it only when present.
        /// </summary>
        private FeatureFlagMonitor ffMonitor;
        /// <summary>
        /// Called once per flip to build the target backend. Defaults to BuildBackend over this
        /// instance's stored settings and can be replaced through SetBackendFactoryForTest.
        /// </summary>
        private Func<bool, IGacsClientServiceBackend> _backendFactory;


        /// <summary>
        /// 0 while live, 1 after Dispose. It is touched only through Interlocked, so the first
        /// Dispose wins and ThrowIfDisposed sees the change from any thread.
        /// </summary>
        private int disposed = 0;

        /// <summary>
        /// Private; instances come only from Init or the test factories. The first backend built by
        /// Init receives sdkPath exactly as passed. Backends built later by the factory lambda
        /// receive the stored value, where null has become empty.
        /// </summary>
        private GacsClientService(IGacsClientServiceBackend backend, ICtxUtilsLoggerDelegateCLI logger, string sdkPath, bool initUserContext)
        {
            _active = backend;
            this.logger = logger;
            this.sdkPath = sdkPath ?? string.Empty;
            this.initUserContext = initUserContext;
            _backendFactory = (isCommon) =>
            {
                return BuildBackend(isCommon, this.logger, this.sdkPath, this.initUserContext);
            };
        }

        /// <summary>
        /// Creates the shared instance at most once; a later call logs an error and returns,
        /// ignoring its own arguments. Under _initLock it picks a default logger, checks for a
        /// duplicate, reads the registry flag, prepares settings order, builds the backend,
        /// publishes the instance and starts the monitor. If BuildBackend throws, _sharedInstance
        /// stays null. If the monitor's Start throws, the instance is already published.
        /// </summary>
        public static void Init(ICtxUtilsLoggerDelegateCLI logger = null, string sdkPath = "", bool initUserContext = true)
        {
            lock (_initLock)
            {
                if (logger == null)
                {
                    // The default is chosen before the duplicate check so that the duplicate-call
                    // error itself has a logger to go to.
                    logger = CwaWindowsCommonLogger.GacsLoggerDelegate.Instance;
                }

                if (_sharedInstance != null)
                {
                    LogHelper.LogError(logger, "GacsClientService::Init() called multiple times");
                    return;
                }

                // The flow is read once here. Later changes reach the instance only through the
                // monitor and ApplyBackendFlip.
                var useCommon = RegistryUtils.IsCommonGacsLibraryFlowEnabledInRegistry();
                LogHelper.LogInfo(
                    logger,
                    $"GacsClientService using: {(useCommon ? "Common GACS" : "Legacy")}, initUserContext: {initUserContext}");

                // Runs for either flow, before any backend is built, using the caller's sdkPath
                // unchanged.
                LegacyCtxSettingsService.EnsureSettingsOrderInitialized(sdkPath, logger);

                var backend = BuildBackend(useCommon, logger, sdkPath, initUserContext);
                _sharedInstance = new GacsClientService(backend, logger, sdkPath, initUserContext);

                // Feature-flag monitor: lets the flow be flipped between backends without restarting the app.
                _sharedInstance.ffMonitor = new FeatureFlagMonitor();
                // Started last, after the instance is assigned and while _initLock is still held,
                // so SharedService cannot return an instance whose monitor field is still unset.
                _sharedInstance.ffMonitor.Start(_sharedInstance, logger);

                LogHelper.LogInfo(logger, "GacsClientService::Init() completed.");
            }
        }

        /// <summary>
        /// Throws InvalidOperationException before Init and again after Shutdown, because Shutdown
        /// clears the reference.
        /// </summary>
        public static GacsClientService SharedService()
        {
            lock (_initLock)
            {
                if (_sharedInstance == null)
                {
                    throw new InvalidOperationException("GacsClientService not initialized. Call Init() before using SharedService().");
                }

                return _sharedInstance;
            }
        }

        /// <summary>
        /// Releases the singleton's background resources. Call on app exit. Safe to call multiple times and safe to call when Init() was never run.
        /// </summary>
        public static void Shutdown()
        {
            GacsClientService instance;
            lock (_initLock)
            {
                if (_sharedInstance == null)
                {
                    return;
                }

                // Taking and clearing the reference under one lock means only one concurrent
                // Shutdown gets a non-null instance to dispose. Afterwards Init may build a fresh
                // instance.
                instance = _sharedInstance;
                _sharedInstance = null;
            }

            // Clear the backend-changed callbacks so a late flip does not fire into a torn-down client. The callbacks are static so they outlive the
            // instance.
            lock (_backendChangedLock)
            {
                _onBackendChanged = null;
                _onBackendWillChange = null;
            }

            // Called outside _initLock so teardown does not block Init or SharedService. Dispose
            // itself waits for any flip already in progress.
            instance.Dispose();
        }

        /// <summary>
        /// With an instance alive, this reports the flow actually in use, which may lag the
        /// registry until the next flip. With no instance, including after Shutdown, it reads the
        /// registry directly.
        /// </summary>
        public static bool IsCommonGacsLibraryFlowEnabled
        {
            get
            {
                GacsClientService instance;
                lock (_initLock)
                {
                    // The reference is copied and the lock released before CurrentBackend runs, so
                    // _initLock and _activeLock are never held together here.
                    instance = _sharedInstance;
                }

                if (instance != null)
                {
                    return instance.CurrentBackend().IsCommon;
                }

                return RegistryUtils.IsCommonGacsLibraryFlowEnabledInRegistry();
            }
        }

        /// <summary>
        /// Registers a callback to fire after a successful live backend flip. The callback receives the new backend's `IsCommon` value and the
        /// caller should re-bind any native calls against the now-active backend. Pass `null` to clear. Single-subscriber.
        /// </summary>
        public static void SetOnGacsBackendChanged(Action<bool> callback)
        {
            lock (_backendChangedLock)
            {
                _onBackendChanged = callback;
            }
        }

        /// <summary>
        /// Registers a callback that fires BEFORE the active backend is swapped, so consumers can tear down backend-bound state (e.g. native handles) against the still-active backend. The callback receives the OLD backend's
        /// <c>IsCommon</c> value. Pass <c>null</c> to clear. Single-subscriber, same as <see cref="SetOnGacsBackendChanged"/>.
        /// </summary>
        public static void SetOnGacsBackendWillChange(Action<bool> callback)
        {
            lock (_backendChangedLock)
            {
                _onBackendWillChange = callback;
            }
        }

        /// <summary>
        /// Monotonic counter bumped on each successful live flip. Diagnostic / test-observable; not a substitute for the callback registered via <see cref="SetOnGacsBackendChanged"/>.
        /// </summary>
        public static int BackendGeneration
        {
            // Volatile.Read pairs with the Interlocked.Increment in ApplyBackendFlip, so a reader
            // on another thread does not see a stale cached count.
            get { return Volatile.Read(ref _backendGeneration); }
        }

        /// <summary>
        /// Static pass-through that does not touch the shared instance.
        /// </summary>
        public static string GetFixedUserDisambiguationId()
        {
            return GacsConfigurationHelper.GetFixedUserDisambiguationId();
        }

        /// <summary>
        /// Static pass-through to the Common flow's pipe name, available whichever backend is
        /// active.
        /// </summary>
        public static string GetGacsPipeName()
        {
            return CommonGacsClientService.GetGacsPipeName();
        }

        /// <summary>
        /// Returns the stored path, which is empty when null was given. It only reads a field, so
        /// it also answers after Dispose.
        /// </summary>
        public string GetSdkPath()
        {
            return sdkPath;
        }

        /// <summary>
        /// true builds the Common flow and false the Legacy one, and both Create calls get the same
        /// three arguments. It is static so Init can call it before any instance exists.
        /// </summary>
        private static IGacsClientServiceBackend BuildBackend(bool isCommon, ICtxUtilsLoggerDelegateCLI logger, string sdkPath, bool initUserContext)
        {
            if (isCommon)
            {
                return CommonGacsClientService.Create(logger, sdkPath, initUserContext);
            }
            return LegacyGacsClientService.Create(logger, sdkPath, initUserContext);
        }

        /// <summary>
        /// Returns one snapshot of _active consistent with the swap in ApplyBackendFlip. Callers
        /// that need the backend more than once keep it in a local, so one operation never spans
        /// two backends.
        /// </summary>
        private IGacsClientServiceBackend CurrentBackend()
        {
            lock (_activeLock)
            {
                return _active;
            }
        }

        /// <summary>
        /// Test-only entry point: build an instance bound directly to a specific backend without going through the static init. Lets unit tests pass mock Common and Legacy backends and drive the live flip without touching registry / hybrid-file state.
        /// </summary>
        internal static GacsClientService CreateDetachedForTest(bool initialIsCommon,
                                                                ICtxUtilsLoggerDelegateCLI logger,
                                                                string sdkPath,
                                                                bool initUserContext)
        {
            // Runs the real Create for the chosen flow, but starts no monitor and does not publish
            // the instance as the shared one.
            return new GacsClientService(BuildBackend(initialIsCommon, logger, sdkPath, initUserContext), logger, sdkPath, initUserContext);
        }

        /// <summary>
        /// Test-only entry point that takes an already-constructed backend (e.g. a mock that just records calls). The test still supplies the factory the flip path uses to build the "other" flow.
        /// </summary>
        internal static GacsClientService CreateDetachedForTest(IGacsClientServiceBackend initialBackend,
                                                               ICtxUtilsLoggerDelegateCLI logger,
                                                               string sdkPath,
                                                               bool initUserContext)
        {
            // The flip factory still defaults to BuildBackend until a test replaces it with
            // SetBackendFactoryForTest.
            return new GacsClientService(initialBackend, logger, sdkPath, initUserContext);
        }

        internal bool ActiveIsCommonForTest()
        {
            return CurrentBackend().IsCommon;
        }

        internal IGacsClientServiceBackend CurrentBackendForTest()
        {
            return CurrentBackend();
        }

        internal void SetBackendFactoryForTest(Func<bool, IGacsClientServiceBackend> factory)
        {
            // Plain field write with no lock. ApplyBackendFlip reads the field once per flip, when
            // it builds the new backend.
            _backendFactory = factory;
        }

        /// <summary>
        /// Compares the currently-active backend's flow with the registry's current value and, if they differ, swaps over. No-op when they already agree. Safe to call from any thread.
        /// </summary>
        internal void OnFeatureFlagChanged()
        {
            // The registry is read at call time rather than taken from the notification. Several
            // rapid notifications therefore each act on whatever the registry holds when they run.
            var desired = RegistryUtils.IsCommonGacsLibraryFlowEnabledInRegistry();
            ApplyBackendFlip(desired);
        }

        /// <summary>
        /// Replaces the active backend with one built for <paramref name="newIsCommon"/>, re-applies the cached <c>SwitchUserContext</c> state to a new legacy backend before and after the swap, and triggers the registered callbacks.
        /// No-op if the active backend already uses the requested flow. Exposed for tests so they can drive flips deterministically without racing the registry / hybrid-file watchers.
        /// </summary>
        internal void ApplyBackendFlip(bool newIsCommon)
        {
            // The whole flip runs under _flipLock, so two detections cannot both build a backend.
            // The second one finds the swapped backend already matching and returns.
            lock (_flipLock)
            {
                var current = CurrentBackend();
                // A null current counts as out of sync. Example: the active backend has IsCommon
                // true and the registry says false, so they differ and a Legacy backend is built.
                // A repeat call with false then finds IsCommon false and returns here.
                if (current != null && current.IsCommon == newIsCommon)
                {
                    // already in sync — nothing to do.
                    return;
                }

                IGacsClientServiceBackend newBackend;
                try
                {
                    // The new backend is built before any state changes. A throwing or null
                    // factory therefore leaves the current backend active and fires no callback.
                    newBackend = _backendFactory(newIsCommon);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(logger, $"OnFeatureFlagChanged: failed to build {(newIsCommon ? "Common" : "Legacy")} backend ({ex.Message}); keeping current backend.");
                    return;
                }

                if (newBackend == null)
                {
                    LogHelper.LogError(logger, "OnFeatureFlagChanged: BuildBackend returned null; keeping current backend.");
                    return;
                }

                // Pre-swap: replay the cached SwitchUserContext state against the new legacy backend before it is exposed. After the swap below the same replay runs again as a backstop.
                if (!newIsCommon)
                {
                    var pathSnap = string.Empty;
                    var hasPathSnap = false;
                    // Both fields are copied under one lock so the flag and path come from the
                    // same SwitchUserContext call. The backend call happens after release, so a
                    // slow backend does not block SwitchUserContext.
                    lock (_storagePathLock)
                    {
                        hasPathSnap = _hasStoragePath;
                        pathSnap = _lastStoragePath;
                    }

                    if (hasPathSnap)
                    {
                        try
                        {
                            // Runs on the backend before it is published, so no forwarding call
                            // reaches it before it is bound. A failure is logged and the flip
                            // continues.
                            newBackend.SwitchUserContext(pathSnap);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError(logger, "ApplyBackendFlip: pre-swap legacy SwitchUserContext threw (" + ex.Message + "); the onGacsBackendChanged delegate remains a backstop.");
                        }
                    }
                }

                // Consumers get a chance to tear down backend-bound state (native handles) against the still-active `current` backend BEFORE it is swapped and destroyed.
                NotifyBackendWillChange(current != null ? current.IsCommon : !newIsCommon);

                // Atomic swap under _activeLock. Bump _backendGeneration only after the assignment lands so observers reading the counter see the new active state already in place.
                IGacsClientServiceBackend old;
                // The will-change callback has already run against the still-active backend; when
                // current was null, it received !newIsCommon as the old value. Only the assignment
                // and counter bump sit inside this lock, so threads waiting in CurrentBackend wait
                // only for those.
                lock (_activeLock)
                {
                    old = _active;
                    _active = newBackend;
                    Interlocked.Increment(ref _backendGeneration);
                }

                // Post-swap: replay the cached SwitchUserContext state against the new backend so its native pipe is bound to the right storage path.
                if (!newIsCommon)
                {
                    // Read again instead of reusing the pre-swap snapshot. A SwitchUserContext
                    // call that landed between the two reads went to the old backend, and this
                    // replay brings its path to the new one.
                    var pathSnap = string.Empty;
                    var hasPathSnap = false;
                    lock (_storagePathLock)
                    {
                        hasPathSnap = _hasStoragePath;
                        pathSnap = _lastStoragePath;
                    }

                    if (hasPathSnap)
                    {
                        try
                        {
                            // A failure here is only logged and the swap is not undone.
                            newBackend.SwitchUserContext(pathSnap);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError(logger, "ApplyBackendFlip: post-swap legacy re-bind threw (" + ex.Message + "); ignoring.");
                        }
                    }
                }

                LogHelper.LogInfo(logger, "GacsClientService: live backend flip complete — now " + (newIsCommon ? "Common GACS" : "Legacy") + ".");

                // The changed callback fires before the old backend is torn down, so consumers
                // re-bind to the new backend while the old one still exists.
                NotifyBackendChanged(newIsCommon);

                // Teardown runs last and any throw is only logged, so a failing old backend cannot
                // undo or block the completed swap.
                if (old != null)
                {
                    try
                    {
                        old.Teardown();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError(logger, "OnFeatureFlagChanged: old backend Teardown() threw (" + ex.Message + "); ignoring.");
                    }
                }
            }
        }

        /// <summary>
        /// Copies the delegate under the lock and invokes it outside, so other threads that
        /// register or clear a callback are not blocked while it runs. Exceptions are logged and
        /// swallowed so the flip goes on.
        /// </summary>
        private void NotifyBackendWillChange(bool oldIsCommon)
        {
            Action<bool> cb;
            lock (_backendChangedLock)
            {
                cb = _onBackendWillChange;
            }

            if (cb == null)
            {
                return;
            }

            try
            {
                cb.Invoke(oldIsCommon);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(logger, "onGacsBackendWillChange delegate threw: " + ex.Message + "; ignoring.");
            }
        }

        /// <summary>
        /// Same copy-then-invoke pattern as NotifyBackendWillChange, passing the new backend's
        /// flow.
        /// </summary>
        private void NotifyBackendChanged(bool isCommonNow)
        {
            Action<bool> cb;
            lock (_backendChangedLock)
            {
                cb = _onBackendChanged;
            }

            if (cb == null)
            {
                return;
            }

            try
            {
                cb.Invoke(isCommonNow);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(logger, "onGacsBackendChanged delegate threw: " + ex.Message + "; ignoring.");
            }
        }

        /// <summary>
        /// Passed unchanged to the backend's RefreshDefaultHandle; this class does not branch on
        /// it.
        /// </summary>
        public enum RefreshTrigger
        {
            RegistryChange,
            HybridFileChange,
            ContextRetry
        }

        // Tracks the most recent SwitchUserContext call so a live backend flip can replay it against the new active backend, keeping native pipes bound to the right storage path across the swap.
        // `_hasStoragePath` avoids replaying a "default" value when SwitchUserContext was never called.
        public void SwitchUserContext(string storagePath = "")
        {
            // The cache is updated before the forward, so a flip starting in between replays this
            // path. A null path is cached as empty but forwarded to the active backend as null.
            lock (_storagePathLock)
            {
                _lastStoragePath = storagePath ?? string.Empty;
                _hasStoragePath = true;
            }
            var active = CurrentBackend();
            active.SwitchUserContext(storagePath);
        }

        public void RefreshDefaultHandle(RefreshTrigger trigger, bool removeCurrentConfiguration)
        {
            CurrentBackend().RefreshDefaultHandle(trigger, removeCurrentConfiguration);
        }

        public IGacsClientHandleCLI GetOrCreateDefaultHandle()
        {
            return CurrentBackend().GetOrCreateDefaultHandle();
        }

        public void SetDefaultHandle(IGacsClientHandleCLI handle)
        {
            CurrentBackend().SetDefaultHandle(handle);
        }

        // ---- IGacsClientSettingsService (handle-based) -------------------

        public GacsGetSettingResultCLI<bool> GetBoolSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            // Each forwarder below checks disposal first, then reads the backend once and calls
            // it. The call goes to whichever backend was active at that read, even if a flip swaps
            // it immediately after.
            ThrowIfDisposed();
            return CurrentBackend().GetBoolSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetIntSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetStringSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetJsonSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetBoolSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetIntSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetStringSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetJsonSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(IGacsClientHandleCLI handle, string category, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().AreSettingsOverridableForCategory(handle, category, options);
        }

        // ---- IGacsClientSettingsService legacy (default-handle) ----------

        public GacsGetSettingResultCLI<bool> GetBoolSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            // These overloads carry no handle and leave choosing the default handle to the
            // backend.
            ThrowIfDisposed();
            return CurrentBackend().GetBoolSetting(category, key, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetIntSetting(category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetStringSetting(category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetJsonSetting(category, key, options);
        }

        public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetBoolSettingAttribute(category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetIntSettingAttribute(category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetStringSettingAttribute(category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetJsonSettingAttribute(category, key, attribute, options);
        }

        public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(string category, IGacsGetSettingOptionsCLI options)
        {
            ThrowIfDisposed();
            return CurrentBackend().AreSettingsOverridableForCategory(category, options);
        }

        // ---- IGacsClientSettingsService overrides ------------------------

        public bool SetUserOverrideBool(IGacsClientHandleCLI handle, string category, string key, bool value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            // error is passed by ref straight through, so the backend writes any error directly
            // into the caller's variable.
            ThrowIfDisposed();
            return CurrentBackend().SetUserOverrideBool(handle, category, key, value, options, ref error);
        }

        public bool SetUserOverrideBool(string category, string key, bool value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().SetUserOverrideBool(category, key, value, options, ref error);
        }

        public bool SetUserOverrideInt(IGacsClientHandleCLI handle, string category, string key, int value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().SetUserOverrideInt(handle, category, key, value, options, ref error);
        }

        public bool SetUserOverrideInt(string category, string key, int value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().SetUserOverrideInt(category, key, value, options, ref error);
        }

        public bool SetUserOverrideString(IGacsClientHandleCLI handle, string category, string key, string value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().SetUserOverrideString(handle, category, key, value, options, ref error);
        }

        public bool SetUserOverrideString(string category, string key, string value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().SetUserOverrideString(category, key, value, options, ref error);
        }

        public bool RemoveUserOverride(string category, string key, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().RemoveUserOverride(category, key, ref error);
        }

        public bool ClearAllUserOverrides(ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().ClearAllUserOverrides(ref error);
        }

        // ---- IGacsClientFtuService (handle-based) ------------------------

        /// <summary>
        /// Wraps an async callback so the backend instance that owns the native pipe slot stays live until the callback finishes.
        /// </summary>
        private static GacsConfigurationCallbackCLI KeepBackendAlive(IGacsClientServiceBackend backend, GacsConfigurationCallbackCLI callback)
        {
            // A wrapper is returned even without a callback, so the backend always gets a non-null
            // delegate whose closure holds the backend until invoked. The finally keeps that
            // reference live even if the user callback throws; the exception still reaches whoever
            // invoked the wrapper.
            if (callback is null)
            {
                return (result) => GC.KeepAlive(backend);
            }
            return (result) =>
            {
                try
                {
                    callback(result);
                }
                finally
                {
                    GC.KeepAlive(backend);
                }
            };
        }

        private static GacsFetchDiscoveryDocumentCallbackCLI KeepBackendAlive(IGacsClientServiceBackend backend, GacsFetchDiscoveryDocumentCallbackCLI callback)
        {
            // Same wrapping as the configuration overload, for discovery-document results.
            if (callback is null)
            {
                return (result) => GC.KeepAlive(backend);
            }
            return (result) =>
            {
                try
                {
                    callback(result);
                }
                finally
                {
                    GC.KeepAlive(backend);
                }
            };
        }

        private static GacsFetchPublicDocumentCallbackCLI KeepBackendAlive(IGacsClientServiceBackend backend, GacsFetchPublicDocumentCallbackCLI callback)
        {
            // Same wrapping, for public-document results.
            if (callback is null)
            {
                return (result) => GC.KeepAlive(backend);
            }
            return (result) =>
            {
                try
                {
                    callback(result);
                }
                finally
                {
                    GC.KeepAlive(backend);
                }
            };
        }

        private static GacsSyncDocumentsCallbackCLI KeepBackendAlive(IGacsClientServiceBackend backend, GacsSyncDocumentsCallbackCLI callback)
        {
            // Same wrapping, for document-sync results.
            if (callback is null)
            {
                return (result) => GC.KeepAlive(backend);
            }
            return (result) =>
            {
                try
                {
                    callback(result);
                }
                finally
                {
                    GC.KeepAlive(backend);
                }
            };
        }

        public void AsyncFetchDiscoveryDocument(string userInput, GacsEnvironmentCLI gacsEnvironment, Dictionary<string, string> httpHeaders, GacsFetchDiscoveryDocumentCallbackCLI callback)
        {
            ThrowIfDisposed();
            // The backend is read once, and the same local is both called and captured. The
            // callback thus keeps alive exactly the backend that started the request, even if a
            // flip replaces it before the result arrives.
            var active = CurrentBackend();
            active.AsyncFetchDiscoveryDocument(userInput, gacsEnvironment, httpHeaders, KeepBackendAlive(active, callback));
        }

        public void AsyncFetchPublicDocument(IGacsClientHandleCLI handle, IGacsStoreCLI store, GacsChannelCLI gacsChannel, Dictionary<string, string> httpHeaders, GacsFetchPublicDocumentCallbackCLI callback)
        {
            ThrowIfDisposed();
            var active = CurrentBackend();
            active.AsyncFetchPublicDocument(handle, store, gacsChannel, httpHeaders, KeepBackendAlive(active, callback));
        }

        public void AsyncFinalizeConfigurationAndGetHandle(IGacsClientHandleCLI handle, IGacsStoreCLI storeDetails, IGacsUserCLI user, GacsConfigurationCallbackCLI callback)
        {
            ThrowIfDisposed();
            var active = CurrentBackend();
            active.AsyncFinalizeConfigurationAndGetHandle(handle, storeDetails, user, KeepBackendAlive(active, callback));
        }

        public void AsyncAddConfigurationAndGetHandle(IGacsConfigurationCLI gacsConfiguration, GacsConfigurationCallbackCLI callback)
        {
            ThrowIfDisposed();
            var active = CurrentBackend();
            active.AsyncAddConfigurationAndGetHandle(gacsConfiguration, KeepBackendAlive(active, callback));
        }

        public void AsyncAddHybridConfigurationFromJsonAndGetHandle(string jsonPayload, IGacsUserCLI userDisambiguationId, GacsChannelCLI gacsChannel, GacsEnvironmentCLI gacsEnvironment, Dictionary<string, string> httpHeaders, GacsConfigurationCallbackCLI callback)
        {
            ThrowIfDisposed();
            // Every argument except the callback is forwarded unchanged; only the callback gains
            // the keep-alive wrapper.
            var active = CurrentBackend();
            active.AsyncAddHybridConfigurationFromJsonAndGetHandle(jsonPayload, userDisambiguationId, gacsChannel, gacsEnvironment, httpHeaders, KeepBackendAlive(active, callback));
        }

        public GacsGetHandleResultCLI GetHandleForConfiguration(IGacsConfigurationCLI gacsConfiguration)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetHandleForConfiguration(gacsConfiguration);
        }

        public bool RemoveGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI)
        {
            ThrowIfDisposed();
            return CurrentBackend().RemoveGacsConfiguration(handle, ref errorCLI);
        }

        public bool RemoveAndDeleteGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI)
        {
            ThrowIfDisposed();
            return CurrentBackend().RemoveAndDeleteGacsConfiguration(handle, ref errorCLI);
        }

        public GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI> GetDiscoveryDocument(IGacsClientHandleCLI handle)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetDiscoveryDocument(handle);
        }

        public GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> GetPublicDocument(IGacsClientHandleCLI handle)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetPublicDocument(handle);
        }

        public bool IsPublicSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().IsPublicSettingsConfigured(handle, ref error);
        }

        public bool IsPrivateSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().IsPrivateSettingsConfigured(handle, ref error);
        }

        public bool IsPublicSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().IsPublicSettingsAvailable(handle, ref error);
        }

        public bool IsPrivateSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().IsPrivateSettingsAvailable(handle, ref error);
        }

        public void AsyncSyncDocuments(IGacsClientHandleCLI handle, GacsDocumentsSyncTypeCLI syncType, GacsSyncDocumentsCallbackCLI callback)
        {
            ThrowIfDisposed();
            var active = CurrentBackend();
            // Sync results can arrive after a flip, so the wrapper again pins the backend that was
            // active when the sync began.
            active.AsyncSyncDocuments(handle, syncType, KeepBackendAlive(active, callback));
        }

        public bool AddConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().AddConfigurationObserver(handle, observer, ref error);
        }

        public bool RemoveConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().RemoveConfigurationObserver(handle, observer, ref error);
        }

        public bool AddDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().AddDefaultConfigurationObserver(observer, ref error);
        }

        public bool RemoveDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            ThrowIfDisposed();
            return CurrentBackend().RemoveDefaultConfigurationObserver(observer, ref error);
        }

        public string GetMigrationUrl(IGacsClientHandleCLI handle)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetMigrationUrl(handle);
        }

        public bool GetWorkspaceUseForAppConfig(IGacsClientHandleCLI handle)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetWorkspaceUseForAppConfig(handle);
        }

        public string GetWorkspaceName(IGacsClientHandleCLI handle)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetWorkspaceName(handle);
        }

        public string GetWorkspaceDescription(IGacsClientHandleCLI handle)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetWorkspaceDescription(handle);
        }

        public string GetWorkspaceUrlString(IGacsClientHandleCLI handle)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetWorkspaceUrlString(handle);
        }

        public int RemoveBlocks(uint storage, string url)
        {
            ThrowIfDisposed();
            // The integer and tuple results of these calls come back from the backend unchanged;
            // this class does not inspect them.
            return CurrentBackend().RemoveBlocks(storage, url);
        }

        public int ResetStorage(uint storage)
        {
            ThrowIfDisposed();
            return CurrentBackend().ResetStorage(storage);
        }

        public int VerifyCertChain(string public_key_pem)
        {
            ThrowIfDisposed();
            return CurrentBackend().VerifyCertChain(public_key_pem);
        }

        public int VerifyCertChainV2(string Signature, string Data)
        {
            ThrowIfDisposed();
            return CurrentBackend().VerifyCertChainV2(Signature, Data);
        }

        public (int, int) GetSubPathCount(uint category, string path)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetSubPathCount(category, path);
        }

        public (int, string) GetSubPath(uint category, string path, int index)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetSubPath(category, path, index);
        }

        public (int, string) GetString(uint category, string path, string name, CtxSettings.SettingsFromStorage settingsStorage = CtxSettings.SettingsFromStorage.SETTINGS_FROM_ALL)
        {
            ThrowIfDisposed();
            // settingsStorage defaults to SETTINGS_FROM_ALL and is passed on unchanged.
            return CurrentBackend().GetString(category, path, name, settingsStorage);
        }

        public (int, bool) GetFeatureFlag(string name)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetFeatureFlag(name);
        }

        public (int, bool) GetFeatureFlagWithoutLD(string name)
        {
            ThrowIfDisposed();
            return CurrentBackend().GetFeatureFlagWithoutLD(name);
        }

        private void ThrowIfDisposed()
        {
            // CompareExchange with 0 and 0 is an atomic read that never modifies the field. Any
            // nonzero value means Dispose has run.
            if (Interlocked.CompareExchange(ref disposed, 0, 0) != 0)
            {
                throw new ObjectDisposedException(nameof(GacsClientService));
            }
        }

        public void Dispose()
        {
            // Exchange to 1 makes the body run once: the first caller sees 0 and proceeds, and
            // later callers see 1 and return. The instance stays marked disposed even if teardown
            // below throws.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            try
            {
                LogHelper.LogInfo(logger, "GacsClientService: shutdown — stopping the feature-flag monitor and tearing down the active backend.");

                // The monitor stops first so it triggers no new flip during teardown.
                ffMonitor?.Stop();

                IGacsClientServiceBackend active;
                // Taking _flipLock and then _activeLock, the same order ApplyBackendFlip uses,
                // waits out any flip in progress. The backend read is therefore the one that flip
                // installed.
                lock (_flipLock)
                {
                    lock (_activeLock)
                    {
                        active = _active;
                    }
                }

                if (active != null)
                {
                    // _active is left pointing at the backend torn down here.
                    active.Teardown();
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so neither Dispose nor Shutdown throws
                // from teardown.
                LogHelper.LogError(logger, "GacsClientService: exception during shutdown teardown (" + ex.Message + "); ignoring.");
            }
        }
    }
}
