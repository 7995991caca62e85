using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using CtxGacs.CLI;
using CtxUtils.CLI;
using Microsoft.Win32;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Common implementation of IGacsClientServiceBackend
    /// Handles all setting access operations through gacs-rpc-client
    /// </summary>
    internal sealed class CommonGacsClientService : IGacsClientServiceBackend
    {
        /// <summary>
        /// Lock order when nested is userContextLock, then defaultHandleLock, then rpcClientLock.
        /// </summary>
        private readonly object userContextLock = new();
        private readonly object rpcClientLock = new();
        private readonly object defaultHandleLock = new();
        private readonly ICtxUtilsLoggerDelegateCLI logger;
        private readonly string sdkPath;

        /// <summary>
        /// This holds the Windows account name, compared case-insensitively, that the current RPC
        /// client was created for. It is null until a user context is established.
        /// </summary>
        private string currentUserContext; // Tracks current user for SwitchUserContext optimization
        /// <summary>
        /// This is non-null only when running as SYSTEM under user impersonation at cache time. The
        /// class owns it and disposes it in Teardown.
        /// </summary>
        private WindowsIdentity cachedUserIdentity; // Cached snapshot of callers identity for HKCU and keychain access
        private DateTime lastContextNotFoundRetry = DateTime.MinValue; // Cooldown tracking for ContextNotFound retry
        private const double ContextNotFoundRetryCooldownSeconds = 30;
        private readonly object contextNotFoundRetryLock = new();
        private readonly NativeGacsRegistryMonitor registryMonitor = new();
        private readonly HybridGacsFileMonitor hybridFileMonitor = new();

        // Injected dependencies
        private IGacsClientSettingsService newGacsService;
        private IGacsRpcClientCLI rpcClient;
        private IGacsRpcClientDelegateCLI rpcClientDelegate;

        private IGacsClientHandleCLI defaultHandle;

        private ConfigurationNotificationDispatcher notificationDispatcher;
        private readonly object defaultConfigObserversLock = new();
        private readonly List<IGacsConfigurationObserver> defaultConfigurationObservers = new();
        private readonly object configObserversLock = new();
        private readonly List<IGacsConfigurationObserver> configurationObservers = new();

        #region Factory Method

        /// <summary>
        /// Factory method to create CommonGacsClientService with proper dependency injection
        /// </summary>
        /// <param name="logger">Logger delegate</param>
        /// <param name="sdkPath">Path to CWA SDK directory</param>
        /// <param name="initUserContext">
        /// If true: Creates user context immediately and initializes RPC client (required for GACS).
        /// If false: Defers user context creation until SwitchUserContext() is called.
        /// </param>
        /// <returns>CommonGacsClientService instance with injected dependencies</returns>
        public static CommonGacsClientService Create(ICtxUtilsLoggerDelegateCLI logger, string sdkPath, bool initUserContext)
        {
            LogHelper.LogInfo(logger, "Creating GacsClientService singleton.");

            IGacsRpcClientCLI rpcClient = null;
            IGacsClientSettingsService newGacsService = null;
            IGacsRpcClientDelegateCLI rpcClientDelegate = null;
            string currentUserContext = null; // Will be set after user context is available

            if (initUserContext)
            {
                // ONE-STEP FLOW: Get user context and create RPC client immediately
                currentUserContext = GetCurrentWindowsUsername(logger);
                LogHelper.LogInfo(logger, $"New flow (one-step): Creating RPC client for user '{currentUserContext}'");
                (rpcClient, rpcClientDelegate) = CreateRpcClientForCurrentWindowsUser(logger);

                var storage = new RegistryUserOverrideStorage();
                newGacsService = new GacsClientSettingsService(
                    rpcClient,
                    storage,
                    logger);
            }
            else
            {
                // TWO-STEP FLOW: User context will be created on SwitchUserContext() call
                LogHelper.LogInfo(logger, "New flow (two-step): RPC client will be created on SwitchUserContext call");
            }

            var instance = new CommonGacsClientService(newGacsService, rpcClient, rpcClientDelegate, logger, sdkPath);

            // Set user context AFTER instance creation
            if (!string.IsNullOrEmpty(currentUserContext))
            {
                instance.currentUserContext = currentUserContext;
            }

            // Cache the identity only when running as SYSTEM
            if (initUserContext)
            {
                // Caching must come before StartMonitors, because the monitors receive the cached
                // identity when they start.
                instance.CacheCurrentUserIdentity();

                // Start monitors for registry and file changes
                instance.StartMonitors();
            }

            // Initialize notification dispatcher with instance callback
            // Use WeakReference to prevent delegate from keeping instance alive (memory leak)
            var weakRef = new WeakReference<CommonGacsClientService>(instance);
            instance.notificationDispatcher = new ConfigurationNotificationDispatcher(
                (item) =>
                {
                    if (weakRef.TryGetTarget(out var target))
                    {
                        target.HandleDefaultConfigurationChange(item.OldHandle, item.NewHandle);
                    }
                },
                logger);
            // The dispatcher starts last. Handle changes before this point found
            // notificationDispatcher null and enqueued nothing.
            instance.notificationDispatcher.Start();

            LogHelper.LogInfo(logger, "GacsClientService singleton created successfully.");
            return instance;
        }

        /// <summary>
        /// Private constructor - only called by Create() factory method
        /// </summary>
        private CommonGacsClientService(
            IGacsClientSettingsService newGacsService,
            IGacsRpcClientCLI rpcClient,
            IGacsRpcClientDelegateCLI rpcClientDelegate,
            ICtxUtilsLoggerDelegateCLI logger, string sdkPath)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.sdkPath = sdkPath ?? string.Empty;
            this.newGacsService = newGacsService;
            this.rpcClient = rpcClient;
            this.rpcClientDelegate = rpcClientDelegate;

            // Both services are null only in the two-step flow. Settings calls throw in that state
            // until SwitchUserContext runs.
            if (newGacsService == null && rpcClient == null)
            {
                // Two-step flow: Services not yet initialized, will be created in SwitchUserContext
                LogHelper.LogInfo(logger, "New flow (two-step): RPC client and service not initialized. Call SwitchUserContext() to complete initialization.");
                return;
            }

            LogHelper.LogInfo(logger, "New flow: RPC client initialized.");
        }

        #endregion

        #region Core Properties & Lifecycle

        /// <summary>
        /// Indicates this is the common implementation (not a mock)
        /// </summary>
        public bool IsCommon => true;

        /// <summary>
        /// Returns the SDK path configured during Create().
        /// </summary>
        public string GetSdkPath() => sdkPath;

        /// <summary>
        /// Teardown/dispose the service
        /// </summary>
        public void Teardown()
        {
            // Stop monitors first
            lock (userContextLock)
            {
                StopMonitors();
            }

            // Stop notification dispatcher
            notificationDispatcher?.Dispose();

            // Clear cached identity to release token handle
            lock (defaultHandleLock)
            {
                cachedUserIdentity?.Dispose();
                cachedUserIdentity = null;
            }
        }

        /// <summary>
        /// Teardown for exit - same as Teardown for Common version
        /// </summary>
        public void TeardownForExit()
        {
            Teardown();
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            Teardown();
        }

        #endregion

        #region User Context & RPC Client Management

        /// <summary>
        /// Gets the GACS pipe name (fixed for this client)
        /// </summary>
        internal static string GetGacsPipeName()
        {
            return "CtxGacsRpc"; // Fixed pipe name used by all GACS clients + daemon
        }

        /// <summary>
        /// Gets the current Windows username - no fallback if unavailable
        /// </summary>
        private static string GetCurrentWindowsUsername(ICtxUtilsLoggerDelegateCLI logger)
        {
            try
            {
                string username;
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    username = identity.Name;
                }
                LogHelper.LogInfo(logger, $"Current Windows username: {username}");
                return username;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(logger, $"Failed to get current Windows username: {ex.Message}");
                // An empty name never equals a non-empty currentUserContext, so SwitchUserContext
                // treats it as a user change.
                return string.Empty; // No fallback - propagate error to caller
            }
        }

        /// <summary>
        /// Creates RPC client for current Windows user
        /// </summary>
        /// <param name="logger">Logger delegate</param>
        /// <returns>Tuple of RPC client and delegate</returns>
        private static (IGacsRpcClientCLI rpcClient, IGacsRpcClientDelegateCLI rpcClientDelegate) CreateRpcClientForCurrentWindowsUser(ICtxUtilsLoggerDelegateCLI logger)
        {
            var username = GetCurrentWindowsUsername(logger);
            LogHelper.LogInfo(logger, $"Creating RPC client for user: {username}");

            // Connect and read timeouts for GACS operations
            int connectTimeoutMs = 3000;
            int readTimeoutMs = 1000;

            // Create delegate for handling synchronous push data only
            var rpcClientDelegate = new GacsRpcClientDelegateImpl(logger);

            var rpcClient = GacsRpcFactoryCLI.CreateClient(
                GetGacsPipeName(),
                username,
                logger,
                rpcClientDelegate,
                connectTimeoutMs,
                readTimeoutMs);

            LogHelper.LogInfo(logger, $"RPC client created successfully.");

            return (rpcClient, rpcClientDelegate);
        }

        /// <summary>
        /// Starts registry and file monitors for configuration changes
        /// </summary>
        private void StartMonitors()
        {
            LogHelper.LogInfo(logger, $"StartMonitors: Starting registry and hybrid file monitors.");

            // Start registry monitor for native gacs store changes
            this.registryMonitor.Start(this, this.cachedUserIdentity, logger);

            // Start hybrid file monitor for WinJS integration changes
            this.hybridFileMonitor.Start(this, this.cachedUserIdentity, logger);
        }

        /// <summary>
        /// Stops all configuration monitors
        /// </summary>
        private void StopMonitors()
        {
            LogHelper.LogInfo(logger, $"StopMonitors: Stopping monitors.");
            registryMonitor.Stop();
            hybridFileMonitor.Stop();
        }

        /// <summary>
        /// Two-step user context creation: Set which user's GACS client to connect to.
        /// Must be called when using Create(..., false) flow.
        /// This allows client to create GACS for the target user in a SYSTEM context.
        /// </summary>
        public void SwitchUserContext(string storagePath = "")
        {
            lock (userContextLock)
            {
                // The comparison uses the current thread identity, which may be impersonated. This
                // is the same identity CreateRpcClientForCurrentWindowsUser will bind the client
                // to.
                var newUsername = GetCurrentWindowsUsername(logger);
                // The user name comparison ignores case. Calling again for the same user keeps the
                // existing client, handle and monitors.
                if (!string.IsNullOrEmpty(currentUserContext) && string.Equals(currentUserContext, newUsername, StringComparison.OrdinalIgnoreCase))
                {
                    LogHelper.LogInfo(logger, $"SwitchUserContext: User unchanged ({newUsername}), skipping RPC client recreation");
                    return; // No change needed
                }

                LogHelper.LogInfo(logger, $"SwitchUserContext: User changed from '{currentUserContext ?? "(none)"}' to '{newUsername}', recreating RPC Client");

                // Lock order: defaultHandleLock -> rpcClientLock (prevents deadlock with CreateDefaultHandle)
                IGacsClientHandleCLI oldHandle, newHandle;
                lock (defaultHandleLock)
                {
                    lock (rpcClientLock)
                    {
                        // Recreate RPC client with new user context (pipe name is fixed in CreateRpcClientForCurrentWindowsUser)
                        (rpcClient, rpcClientDelegate) = CreateRpcClientForCurrentWindowsUser(logger);
                        var storage = new RegistryUserOverrideStorage();
                        newGacsService = new GacsClientSettingsService(
                            rpcClient,
                            storage,
                            logger);
                        currentUserContext = newUsername;
                    }

                    // Cache the identity only when running as SYSTEM
                    CacheCurrentUserIdentity();

                    // Reset defaults when user context changes
                    // Each call to SwitchUserContext (after restart) should create fresh defaults based on new user's registry
                    oldHandle = defaultHandle;
                    defaultHandle = null;
                    // A default handle in use is rebuilt at once for the new user, so that its
                    // observers move to the new client's handle.
                    if (oldHandle != null)
                    {
                        CreateDefaultHandle();
                    }
                    newHandle = defaultHandle;
                }

                if (oldHandle != newHandle && this.notificationDispatcher != null)
                {
                    this.notificationDispatcher.Enqueue(oldHandle, newHandle);
                }

                // Restart monitors with the new user context
                StopMonitors();
                StartMonitors();

                LogHelper.LogInfo(logger, $"SwitchUserContext completed successfully.");
            }
        }

        /// <summary>
        /// Gets the active GACS client service (null-safe)
        /// Thread-safe: Locks userContextLock to prevent access during SwitchUserContext
        /// Throws if new GACS service is not yet initialized
        /// </summary>
        private IGacsClientSettingsService GetActiveService()
        {
            lock (userContextLock)
            {
                if (newGacsService == null)
                {
                    // New GACS Client service must be set up before using settings API
                    throw new InvalidOperationException("GacsClientService not fully initialized. Call SwitchUserContext() first.");
                }

                return newGacsService;
            }
        }

        #endregion

        #region Default Handle Management

        /// <summary>
        /// Sets an explicitly provided default handle
        /// Supports external handle creation in the Update() scenario where a newly created
        /// handle needs to be publicized before registry keys are written
        /// </summary>
        public void SetDefaultHandle(IGacsClientHandleCLI handle)
        {
            IGacsClientHandleCLI oldHandle;
            // No notification is sent when the same handle reference is set again, or when null
            // replaces null.
            lock (defaultHandleLock)
            {
                if (handle == null)
                    LogHelper.LogInfo(logger, $"SetDefaultHandle: Clearing default handle (registry-based logic will be used on next access)");
                else
                    LogHelper.LogInfo(logger, $"SetDefaultHandle: Setting externally provided default handle");

                // Capture old handle before assignment to detect change
                oldHandle = defaultHandle;

                // Simply cache the provided handle (or clear it if null)
                defaultHandle = handle;
            }

            // If handle actually changed and notification dispatcher is running, enqueue notification
            if (oldHandle != handle && this.notificationDispatcher != null)
            {
                LogHelper.LogInfo(logger, $"SetDefaultHandle: Enqueuing configuration change notification");
                this.notificationDispatcher.Enqueue(oldHandle, handle);
            }
        }

        /// <summary>
        /// Gets or creates the default handle from current registry configuration
        /// Returns null if WinJS hasn't written keys yet (that's OK - caller should retry)
        /// </summary>
        public IGacsClientHandleCLI GetOrCreateDefaultHandle()
        {
            lock (defaultHandleLock)
            {
                // A cached handle is returned without checking it. Stale handles are handled only
                // through the ContextNotFound retry.
                if (defaultHandle != null)
                    return defaultHandle;

                LogHelper.LogInfo(logger, $"Default handle not present, attempting to create one based on CWA registry entry");

                var handleCreated = CreateDefaultHandle();
                if (!handleCreated)
                {
                    LogHelper.LogError(logger, $"Failed to create default handle. Check current gacs store configuration.");
                }

                return defaultHandle;
            }
        }

        /// <summary>
        /// Creates a default handle based on current gacs store configuration
        /// Called by GetOrCreateDefaultHandle when defaultHandle is null
        /// When running as SYSTEM with cached user identity, impersonates the user so registry
        /// reads target the correct user's HKCU rather than SYSTEM's own.
        /// </summary>
        private bool CreateDefaultHandle()
        {
            LogHelper.LogInfo(logger, $"CreateDefaultHandle: Creating default handle from current gacs store configuration");

            // When running as SYSTEM, reading HKCU without impersonation would target SYSTEM's own hive
            if (this.cachedUserIdentity == null && IsRunningAsSystem())
            {
                LogHelper.LogError(logger, $"CreateDefaultHandle: Running as SYSTEM with no cached user identity; refusing to read SYSTEM HKCU. Caller must SwitchUserContext first.");
                return false;
            }

            if (this.cachedUserIdentity != null)
            {
                try
                {
                    // RunImpersonated makes the registry and file reads inside
                    // CreateDefaultHandleCore resolve against the cached user's profile.
                    // CreateDefaultHandleCore assigns defaultHandle directly, so the caller must
                    // already hold defaultHandleLock.
                    return WindowsIdentity.RunImpersonated(this.cachedUserIdentity.AccessToken, CreateDefaultHandleCore);
                }
                catch (Exception ex)
                {
                    // A failure to impersonate is reported as "no handle" rather than falling back
                    // to unimpersonated reads.
                    LogHelper.LogError(logger, $"CreateDefaultHandle: Impersonation failed, HKCU access may target wrong user - {ex.Message}");
                    return false;
                }
            }

            // This path is reached only when not running as SYSTEM. The current identity is
            // already the target user here.
            return CreateDefaultHandleCore();
        }

        private bool CreateDefaultHandleCore()
        {
            // The registry store takes priority. The hybrid JSON file is consulted only when the
            // registry yields no configuration, whether or not an error was reported.
            var configuration = GetDefaultConfiguration(out var error);
            if (configuration == null)
            {
                if (error != null)
                {
                    LogHelper.LogError(logger, $"CreateDefaultHandle: Registry configuration error - {error.Description}");
                }
                // Fall back to hybrid JSON file
                LogHelper.LogInfo(logger, "CreateDefaultHandle: Registry configuration not available, trying hybrid JSON file");
                return CreateDefaultHandleFromHybridJson();
            }

            // A registry configuration that the daemon rejects does not fall back to the JSON
            // file. The method simply returns false.
            var handle = AddConfigurationAndGetHandle(configuration);
            if (handle != null)
            {
                defaultHandle = handle;
                LogHelper.LogInfo(logger, $"CreateDefaultHandle: Successfully created default handle: '{handle.HandleString}' (valid={handle.IsValid})");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates default handle from hybrid JSON file (written by WinJS service)
        /// </summary>
        private bool CreateDefaultHandleFromHybridJson()
        {
            LogHelper.LogInfo(logger, "CreateDefaultHandleFromHybridJson: Reading hybrid JSON file");

            // The cached identity may be null when not running as SYSTEM. The helper is given the
            // same identity that the registry path uses, so both sources read from the same user.
            var jsonPayload = GacsHybridConfigurationHelper.ReadHybridGacsStoreJson(this.cachedUserIdentity, logger);
            if (string.IsNullOrEmpty(jsonPayload))
            {
                LogHelper.LogError(logger, "CreateDefaultHandleFromHybridJson: No hybrid JSON payload available");
                return false;
            }

            // Create default user with common identifier
            var user = GacsUserFactoryCLI.CreateUser("cwa-user");
            if (user == null)
            {
                LogHelper.LogError(logger, "CreateDefaultHandleFromHybridJson: Failed to create user object");
                return false;
            }

            // Get RPC client
            IGacsRpcClientCLI rpcClientLocal;
            lock (rpcClientLock)
            {
                if (rpcClient == null)
                {
                    LogHelper.LogError(logger, "CreateDefaultHandleFromHybridJson: RPC client not available");
                    return false;
                }
                rpcClientLocal = rpcClient;
            }

            // Call AsyncAddHybridConfigurationFromJsonAndGetHandle
            LogHelper.LogInfo(logger, "CreateDefaultHandleFromHybridJson: Calling AsyncAddHybridConfigurationFromJsonAndGetHandle");

            // RunContinuationsAsynchronously keeps the RPC callback thread from running
            // continuations inline. Nothing awaits this task, though; the calling thread blocks in
            // Wait below.
            var completionSource = new TaskCompletionSource<GacsGetHandleResultCLI>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = completionSource.Task;

            rpcClientLocal.AsyncAddHybridConfigurationFromJsonAndGetHandle(
                jsonPayload,
                user,
                GacsConfigurationHelper.ResolveGacsChannel(this.cachedUserIdentity, logger),
                GacsConfigurationHelper.ResolveGacsEnvironment(logger),
                new Dictionary<string, string>(),
                (result) =>
                {
                    // If the callback arrives after the 5-second timeout, it still completes the
                    // captured TaskCompletionSource, and the result is dropped. TrySetResult keeps
                    // a late or duplicate callback from throwing.
                    completionSource.TrySetResult(result);
                });

            // Wait for callback
            if (!task.Wait(TimeSpan.FromSeconds(5)))
            {
                LogHelper.LogError(logger, "CreateDefaultHandleFromHybridJson: Timed out waiting for async callback (5 seconds)");
                return false;
            }

            var result = task.Result;

            if (result.IsSuccess && result.Handle != null)
            {
                // This writes the field directly, which relies on the caller already holding
                // defaultHandleLock, as it does when reached from GetOrCreateDefaultHandle or
                // RefreshDefaultHandle.
                defaultHandle = result.Handle;
                LogHelper.LogInfo(logger, $"CreateDefaultHandleFromHybridJson: Successfully created default handle: '{result.Handle.HandleString}' (valid={result.Handle.IsValid})");
                return true;
            }

            LogHelper.LogError(logger, $"CreateDefaultHandleFromHybridJson: Failed to create handle - {result.Error?.ToString() ?? "Unknown error"}");
            return false;
        }

        /// <summary>
        /// Gets the default configuration from current gacs store configuration
        /// </summary>
        private IGacsConfigurationCLI GetDefaultConfiguration(out ICtxErrorCLI error)
        {
            LogHelper.LogInfo(logger, "GetDefaultConfiguration: Getting current gacs store configuration from registry");

            // Get configuration from CWA registry using common helper method
            var configuration = GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(out error, logger);

            if (configuration != null)
            {
                string storeUrl = "<none>";
                string gatewayUrl = "<none>";
                string storeType = "<none>";
                if (configuration.HasStoreDetails)
                {
                    storeUrl = configuration.StoreDetails.StoreUrlComponents?.GetUrl() ?? "<none>";
                    gatewayUrl = configuration.StoreDetails.GatewayUrlComponents?.GetUrl() ?? "<none>";
                    storeType = configuration.StoreDetails.StoreType.ToString();
                }
                string userDisambiguationId = configuration.HasUser ? configuration.User.UserDisambiguationId : "<none>";

                LogHelper.LogInfo(logger, $"GetDefaultConfiguration: storeUrl='{storeUrl}', gatewayUrl='{gatewayUrl}', storeType='{storeType}', environment='{configuration.Environment}', channel='{configuration.GacsChannel}', user='{userDisambiguationId}'");
            }

            return configuration;
        }

        /// <summary>
        /// Adds configuration to RPC client and gets handle
        /// </summary>
        private IGacsClientHandleCLI AddConfigurationAndGetHandle(IGacsConfigurationCLI configuration)
        {
            IGacsRpcClientCLI rpcClientLocal;
            lock (rpcClientLock)
            {
                if (rpcClient == null)
                {
                    LogHelper.LogError(logger, $"AddConfigurationAndGetHandle: RPC client not available");
                    return null;
                }
                rpcClientLocal = rpcClient;
            }

            LogHelper.LogInfo(logger, "AddConfigurationAndGetHandle: Calling AsyncAddConfigurationAndGetHandle");

            var completionSource = new TaskCompletionSource<GacsGetHandleResultCLI>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = completionSource.Task;

            // Call AsyncAddConfigurationAndGetHandle which posts result via callback
            rpcClientLocal.AsyncAddConfigurationAndGetHandle(
                configuration,
                (result) => completionSource.TrySetResult(result));

            // Wait for callback to complete using TaskCompletionSource
            if (!task.Wait(TimeSpan.FromSeconds(5)))
            {
                LogHelper.LogError(logger, "AddConfigurationAndGetHandle: Timed out waiting for async callback (5 seconds)");
                return null;
            }

            var result = task.Result;

            if (result.IsSuccess && result.Handle != null)
            {
                LogHelper.LogInfo(logger, "AddConfigurationAndGetHandle: Successfully created handle");
                return result.Handle;
            }
            else
            {
                LogHelper.LogError(logger, $"AddConfigurationAndGetHandle: Failed to create handle - {result.Error?.ToString() ?? "Unknown error"}");
                return null;
            }
        }

        /// <summary>
        /// Refreshes the default handle by creating a new one from current gacs store configuration
        /// </summary>
        public void RefreshDefaultHandle(GacsClientService.RefreshTrigger trigger, bool removeCurrentConfiguration)
        {
            IGacsClientHandleCLI oldHandle, newHandle;
            lock (defaultHandleLock)
            {
                // When the registry store is present and readable it outranks the hybrid file. A file
                // change is then ignored, so the default handle is not swapped for the JSON-based one.
                if (trigger == GacsClientService.RefreshTrigger.HybridFileChange && this.IsNativeGacsStorePresent()
                    && GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(this.cachedUserIdentity, out _, logger) != null)
                {
                    LogHelper.LogInfo(logger, $"RefreshDefaultHandle: Native registry store present, ignoring hybrid file change.");
                    return;
                }

                if (removeCurrentConfiguration && this.defaultHandle != null)
                {
                    // Teardown ownership belongs to SelfService: it calls
                    // GacsClientService.RemoveAndDeleteGacsConfiguration once before the config write
                    // or delete, which removes the config and re-points the client. Doing the removal
                    // here as well would double-count and, for the async hybrid path, race the daemon's
                    // file watcher and drive a re-entrant RefreshDefaultHandle(HybridFileChange) that
                    // unpoints the surviving handle.
                    LogHelper.LogInfo(logger, $"RefreshDefaultHandle: re-pointing default handle only; configuration removal is owned by SelfService (RemoveAndDeleteGacsConfiguration).");
                }

                // The old handle is cleared before the rebuild. A failed rebuild therefore leaves
                // defaultHandle null, not stale, and observers are told that the configuration
                // changed to null.
                oldHandle = defaultHandle;
                defaultHandle = null;

                if (!CreateDefaultHandle())
                {
                    LogHelper.LogError(logger, $"RefreshDefaultHandle: Failed to create new default handle");
                }

                newHandle = defaultHandle;
            }

            // If handle actually changed and notification dispatcher is running, enqueue notification
            if (oldHandle != newHandle && this.notificationDispatcher != null)
            {
                LogHelper.LogInfo(logger, $"RefreshDefaultHandle: Enqueuing configuration change notification");
                this.notificationDispatcher.Enqueue(oldHandle, newHandle);
            }
        }

        private bool IsNativeGacsStorePresent()
        {
            return GacsConfigurationHelper.IsNativeGacsStorePresent(this.cachedUserIdentity, logger);
        }

        /// <summary>
        /// Gets default handle (internal helper method)
        /// </summary>
        private IGacsClientHandleCLI GetDefaultHandle()
        {
            var handle = GetOrCreateDefaultHandle();
            if (handle == null)
            {
                // Expected state during onboarding/migration when UseForAppConfig is not enabled yet.
                LogHelper.LogWarning(logger, $"GetDefaultHandle: Default handle not available (primary store not configured yet)");
            }
            return handle;
        }

        /// <summary>
        /// Retries the request once if the error is ContextNotFound (server may have restarted since handle was created)
        /// Returns true if retry was performed (caller should check new result)
        /// </summary>
        private bool RetryIfContextNotFound<T>(GacsGetSettingResultCLI<T> result)
        {
            // Only ContextNotFound triggers a retry. All other errors are returned to the caller
            // as they are.
            if (!result.IsSuccess && result.Error != null && result.Error.Code == (int)CwaGacsCommonErrorCodes.CommonErrorCode.kContextNotFound)
            {
                lock (contextNotFoundRetryLock)
                {
                    var now = DateTime.UtcNow;
                    // Retries are throttled process-wide, at most one handle rebuild per 30
                    // seconds. For example, a failure 12 seconds after the last rebuild returns
                    // false, and the caller keeps the original error.
                    if (lastContextNotFoundRetry != DateTime.MinValue)
                    {
                        var elapsedSeconds = (now - lastContextNotFoundRetry).TotalSeconds;
                        if (elapsedSeconds < ContextNotFoundRetryCooldownSeconds)
                        {
                            LogHelper.LogWarning(logger, $"ContextNotFound error detected but retry throttled — last handle recreation was less than 30 seconds ago.");
                            return false;
                        }
                    }

                    lastContextNotFoundRetry = now;
                    LogHelper.LogWarning(logger, $"ContextNotFound error detected — server may have restarted. Recreating default handle and retrying.");

                    // This is called under contextNotFoundRetryLock and then takes
                    // defaultHandleLock. Nothing in this class takes those two locks in the
                    // opposite order.
                    RefreshDefaultHandle(GacsClientService.RefreshTrigger.ContextRetry, false);
                }

                // The method returns true even when the rebuild failed. Callers fetch the handle
                // again and return the default-handle error if it is still null.
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Gets RPC client or throws if GacsClientService is not initialized
        /// GacsClientService should only be called in Common mode
        /// Lock RPC Client to avoid changing it on us.
        /// </summary>
        private IGacsRpcClientCLI GetRpcClientOrThrow()
        {
            lock (rpcClientLock)
            {
                if (rpcClient == null)
                {
                    throw new InvalidOperationException("RPC client not initialized. Either GacsClientService is in Legacy flow or SwitchUserContext() needs to be invoked.");
                }

                return rpcClient;
            }
        }

        #region Setting APIs with Handle

        /// <summary>
        /// GetBoolSetting - Retrieves a boolean setting using explicit configuration handle
        /// </summary>
        public GacsGetSettingResultCLI<bool> GetBoolSetting(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetBoolSetting(handle, category, key, options);
        }

        /// <summary>
        /// GetIntSetting - Retrieves an integer setting using explicit configuration handle
        /// </summary>
        public GacsGetSettingResultCLI<int> GetIntSetting(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetIntSetting(handle, category, key, options);
        }

        /// <summary>
        /// GetStringSetting - Retrieves a string setting using explicit configuration handle
        /// </summary>
        public GacsGetSettingResultCLI<string> GetStringSetting(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetStringSetting(handle, category, key, options);
        }

        /// <summary>
        /// GetJsonSetting - Retrieves a JSON setting using explicit configuration handle
        /// </summary>
        public GacsGetSettingResultCLI<string> GetJsonSetting(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetJsonSetting(handle, category, key, options);
        }

        /// <summary>
        /// GetBoolSettingAttribute - Retrieves an attribute of a boolean setting using explicit handle
        /// </summary>
        public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetBoolSettingAttribute(handle, category, key, attribute, options);
        }

        /// <summary>
        /// GetIntSettingAttribute - Retrieves an attribute of an integer setting using explicit handle
        /// </summary>
        public GacsGetSettingResultCLI<int> GetIntSettingAttribute(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetIntSettingAttribute(handle, category, key, attribute, options);
        }

        /// <summary>
        /// GetStringSettingAttribute - Retrieves an attribute of a string setting using explicit handle
        /// </summary>
        public GacsGetSettingResultCLI<string> GetStringSettingAttribute(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetStringSettingAttribute(handle, category, key, attribute, options);
        }

        /// <summary>
        /// GetJsonSettingAttribute - Retrieves an attribute of a JSON setting using explicit handle
        /// </summary>
        public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().GetJsonSettingAttribute(handle, category, key, attribute, options);
        }

        #endregion

        #region Setting APIs (Default Configuration)

        /// <summary>
        /// GetBoolSetting - Retrieves a boolean setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<bool> GetBoolSetting(
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<bool>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetBoolSetting(handle, category, key, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<bool>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetBoolSetting(handle, category, key, options);
            }
            return result;
        }

        /// <summary>
        /// GetIntSetting - Retrieves an integer setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<int> GetIntSetting(
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<int>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetIntSetting(handle, category, key, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<int>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetIntSetting(handle, category, key, options);
            }
            return result;
        }

        /// <summary>
        /// GetStringSetting - Retrieves a string setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<string> GetStringSetting(
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetStringSetting(handle, category, key, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetStringSetting(handle, category, key, options);
            }
            return result;
        }

        /// <summary>
        /// GetJsonSetting - Retrieves a JSON setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<string> GetJsonSetting(
            string category,
            string key,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetJsonSetting(handle, category, key, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetJsonSetting(handle, category, key, options);
            }
            return result;
        }

        /// <summary>
        /// GetBoolSettingAttribute - Retrieves an attribute of a boolean setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<bool>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetBoolSettingAttribute(handle, category, key, attribute, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<bool>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetBoolSettingAttribute(handle, category, key, attribute, options);
            }
            return result;
        }

        /// <summary>
        /// GetIntSettingAttribute - Retrieves an attribute of an integer setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<int> GetIntSettingAttribute(
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<int>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetIntSettingAttribute(handle, category, key, attribute, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<int>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetIntSettingAttribute(handle, category, key, attribute, options);
            }
            return result;
        }

        /// <summary>
        /// GetStringSettingAttribute - Retrieves an attribute of a string setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<string> GetStringSettingAttribute(
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetStringSettingAttribute(handle, category, key, attribute, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetStringSettingAttribute(handle, category, key, attribute, options);
            }
            return result;
        }

        /// <summary>
        /// GetJsonSettingAttribute - Retrieves an attribute of a JSON setting using default configuration
        /// Always retries once on ContextNotFound (server may have restarted since handle was created)
        /// </summary>
        public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(
            string category,
            string key,
            string attribute,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            var result = GetJsonSettingAttribute(handle, category, key, attribute, options);
            if (RetryIfContextNotFound(result))
            {
                handle = GetDefaultHandle();
                if (handle == null)
                {
                    return GacsGetSettingResultCLI<string>.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
                }
                result = GetJsonSettingAttribute(handle, category, key, attribute, options);
            }
            return result;
        }

        /// <summary>
        /// AreSettingsOverridableForCategory - Checks if settings are overridable using explicit configuration handle
        /// </summary>
        public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(
            IGacsClientHandleCLI handle,
            string category,
            IGacsGetSettingOptionsCLI options)
        {
            return GetActiveService().AreSettingsOverridableForCategory(handle, category, options);
        }

        /// <summary>
        /// AreSettingsOverridableForCategory - Checks if settings are overridable using default configuration
        /// </summary>
        public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(
            string category,
            IGacsGetSettingOptionsCLI options)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                return GacsAreSettingsOverridableResultCLI.CreateError(GacsClientServiceErrorHelper.MakeDefaultHandleError());
            }

            return AreSettingsOverridableForCategory(handle, category, options);
        }

        #endregion

        #region User Override APIs (Explicit Configuration Handle)

        /// <summary>
        /// SetUserOverrideBool - Sets a user override boolean setting using explicit configuration handle
        /// </summary>
        public bool SetUserOverrideBool(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            bool value,
            IGacsGetSettingOptionsCLI options,
            ref ICtxErrorCLI error)
        {
            return GetActiveService().SetUserOverrideBool(
                handle,
                category,
                key,
                value,
                options,
                ref error);
        }

        /// <summary>
        /// SetUserOverrideBool - Sets a user override boolean setting using default configuration
        /// </summary>
        public bool SetUserOverrideBool(
            string category,
            string key,
            bool value,
            IGacsGetSettingOptionsCLI options,
            ref ICtxErrorCLI error)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                error = GacsClientServiceErrorHelper.MakeDefaultHandleError();
                return false;
            }

            return SetUserOverrideBool(handle, category, key, value, options, ref error);
        }

        /// <summary>
        /// SetUserOverrideInt - Sets a user override integer setting using explicit configuration handle
        /// </summary>
        public bool SetUserOverrideInt(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            int value,
            IGacsGetSettingOptionsCLI options,
            ref ICtxErrorCLI error)
        {
            return GetActiveService().SetUserOverrideInt(
                handle,
                category,
                key,
                value,
                options,
                ref error);
        }

        /// <summary>
        /// SetUserOverrideInt - Sets a user override integer setting using default configuration
        /// </summary>
        public bool SetUserOverrideInt(
            string category,
            string key,
            int value,
            IGacsGetSettingOptionsCLI options,
            ref ICtxErrorCLI error)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                error = GacsClientServiceErrorHelper.MakeDefaultHandleError();
                return false;
            }

            return SetUserOverrideInt(handle, category, key, value, options, ref error);
        }

        /// <summary>
        /// SetUserOverrideString - Sets a user override string setting using explicit configuration handle
        /// </summary>
        public bool SetUserOverrideString(
            IGacsClientHandleCLI handle,
            string category,
            string key,
            string value,
            IGacsGetSettingOptionsCLI options,
            ref ICtxErrorCLI error)
        {
            return GetActiveService().SetUserOverrideString(
                handle,
                category,
                key,
                value,
                options,
                ref error);
        }

        /// <summary>
        /// SetUserOverrideString - Sets a user override string setting using default configuration
        /// </summary>
        public bool SetUserOverrideString(
            string category,
            string key,
            string value,
            IGacsGetSettingOptionsCLI options,
            ref ICtxErrorCLI error)
        {
            var handle = GetDefaultHandle();
            if (handle == null)
            {
                // Handle not available (likely pre-migration race)
                error = GacsClientServiceErrorHelper.MakeDefaultHandleError();
                return false;
            }

            return SetUserOverrideString(handle, category, key, value, options, ref error);
        }

        /// <summary>
        /// RemoveUserOverride - Removes a user override setting
        /// </summary>
        public bool RemoveUserOverride(
            string category,
            string key,
            ref ICtxErrorCLI error)
        {
            return GetActiveService().RemoveUserOverride(category, key, ref error);
        }

        /// <summary>
        /// ClearAllUserOverrides - Clears all user override settings
        /// </summary>
        public bool ClearAllUserOverrides(
            ref ICtxErrorCLI error)
        {
            return GetActiveService().ClearAllUserOverrides(ref error);
        }

        #endregion

        #region Async Configuration APIs

        public void AsyncFetchDiscoveryDocument(
            string userInput,
            GacsEnvironmentCLI gacsEnvironment,
            Dictionary<string, string> httpHeaders,
            GacsFetchDiscoveryDocumentCallbackCLI callback)
        {
            var rpcClient = GetRpcClientOrThrow();
            rpcClient.AsyncFetchDiscoveryDocument(userInput, gacsEnvironment, httpHeaders, callback);
        }

        public void AsyncFetchPublicDocument(
            IGacsClientHandleCLI handle,
            IGacsStoreCLI store,
            GacsChannelCLI gacsChannel,
            Dictionary<string, string> httpHeaders,
            GacsFetchPublicDocumentCallbackCLI callback)
        {
            var rpcClient = GetRpcClientOrThrow();
            rpcClient.AsyncFetchPublicDocument(handle, store, gacsChannel, httpHeaders, callback);
        }

        public void AsyncFinalizeConfigurationAndGetHandle(
            IGacsClientHandleCLI handle,
            IGacsStoreCLI storeDetails,
            IGacsUserCLI user,
            GacsConfigurationCallbackCLI callback)
        {
            var rpcClient = GetRpcClientOrThrow();
            rpcClient.AsyncFinalizeConfigurationAndGetHandle(handle, storeDetails, user, callback);
        }

        public void AsyncAddConfigurationAndGetHandle(
            IGacsConfigurationCLI gacsConfiguration,
            GacsConfigurationCallbackCLI callback)
        {
            var rpcClient = GetRpcClientOrThrow();
            rpcClient.AsyncAddConfigurationAndGetHandle(gacsConfiguration, callback);
        }

        public void AsyncAddHybridConfigurationFromJsonAndGetHandle(
            string jsonPayload,
            IGacsUserCLI userDisambiguationId,
            GacsChannelCLI gacsChannel,
            GacsEnvironmentCLI gacsEnvironment,
            Dictionary<string, string> httpHeaders,
            GacsConfigurationCallbackCLI callback)
        {
            var rpcClient = GetRpcClientOrThrow();
            rpcClient.AsyncAddHybridConfigurationFromJsonAndGetHandle(
                jsonPayload,
                userDisambiguationId,
                gacsChannel,
                gacsEnvironment,
                httpHeaders,
                callback);
        }

        #endregion

        #region Configuration Management APIs

        public GacsGetHandleResultCLI GetHandleForConfiguration(IGacsConfigurationCLI gacsConfiguration)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.GetHandleForConfiguration(gacsConfiguration);
        }

        public bool RemoveGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.RemoveGacsConfiguration(handle, ref errorCLI);
        }

        public bool RemoveAndDeleteGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.RemoveAndDeleteGacsConfiguration(handle, ref errorCLI);
        }

        public GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI> GetDiscoveryDocument(IGacsClientHandleCLI handle)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.GetDiscoveryDocument(handle);
        }

        public GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> GetPublicDocument(IGacsClientHandleCLI handle)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.GetPublicDocument(handle);
        }

        public bool IsPublicSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.IsPublicSettingsConfigured(handle, ref error);
        }

        public bool IsPrivateSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.IsPrivateSettingsConfigured(handle, ref error);
        }

        public bool IsPublicSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.IsPublicSettingsAvailable(handle, ref error);
        }

        public bool IsPrivateSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            var rpcClient = GetRpcClientOrThrow();
            return rpcClient.IsPrivateSettingsAvailable(handle, ref error);
        }

        public void AsyncSyncDocuments(IGacsClientHandleCLI handle, GacsDocumentsSyncTypeCLI syncType, GacsSyncDocumentsCallbackCLI callback)
        {
            var rpcClient = GetRpcClientOrThrow();
            rpcClient.AsyncSyncDocuments(handle, syncType, callback);
        }

        public bool AddConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            if (observer == null)
            {
                LogHelper.LogError(logger, "AddConfigurationObserver: observer is null");
                error = GacsClientServiceErrorHelper.MakeError(
                    GacsClientServiceError.ErrorDomainService,
                    (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInvalidParameters,
                    "observer is null");
                return false;
            }

            try
            {
                if (!GetRpcClientOrThrow().AddSyncObserver(handle, observer, ref error))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(logger, $"AddConfigurationObserver: {e}");
                error = GacsClientServiceErrorHelper.MakeError(
                    GacsClientServiceError.ErrorDomainService,
                    (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInternalError,
                    e.Message);
                return false;
            }

            lock (configObserversLock)
            {
                configurationObservers.Add(observer);
            }

            LogHelper.LogInfo(logger, "AddConfigurationObserver: Observer registered on explicit handle");
            return true;
        }

        public bool RemoveConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            if (observer == null)
            {
                LogHelper.LogError(logger, "RemoveConfigurationObserver: observer is null");
                error = GacsClientServiceErrorHelper.MakeError(
                    GacsClientServiceError.ErrorDomainService,
                    (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInvalidParameters,
                    "observer is null");
                return false;
            }

            // The local list entry is removed even if the RPC removal below fails.
            lock (configObserversLock)
            {
                configurationObservers.Remove(observer);
            }

            bool result;
            try
            {
                result = GetRpcClientOrThrow().RemoveSyncObserver(handle, observer, ref error);
            }
            catch (Exception e)
            {
                LogHelper.LogError(logger, $"RemoveConfigurationObserver: {e}");
                error = GacsClientServiceErrorHelper.MakeError(
                     GacsClientServiceError.ErrorDomainService,
                     (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInternalError,
                     e.Message);
                result = false;
            }

            return result;
        }

        public bool AddDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            if (observer == null)
            {
                LogHelper.LogError(logger, "AddDefaultConfigurationObserver: observer is null");
                error = GacsClientServiceErrorHelper.MakeError(
                    GacsClientServiceError.ErrorDomainService,
                    (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInvalidParameters,
                    "observer is null");
                return false;
            }

            // If no default handle exists yet, the observer is still recorded. It is attached to
            // the handle when the next change notification arrives.
            var handle = GetDefaultHandle();
            if (handle != null)
            {
                try
                {
                    if (!GetRpcClientOrThrow().AddSyncObserver(handle, observer, ref error))
                    {
                        LogHelper.LogWarning(logger, $"AddDefaultConfigurationObserver: Failed to register sync observer on current handle - {error?.ToString() ?? "Unknown error"}");
                    }
                }
                catch (Exception e)
                {
                    LogHelper.LogWarning(logger, $"AddDefaultConfigurationObserver: RPC client not available - {e.Message}");
                }
            }

            // The observer is recorded even if the RPC registration failed. This method always
            // returns true for a non-null observer.
            lock (defaultConfigObserversLock)
            {
                defaultConfigurationObservers.Add(observer);
            }

            LogHelper.LogInfo(logger, "AddDefaultConfigurationObserver: Observer registered");
            return true;
        }

        public bool RemoveDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            if (observer == null)
            {
                LogHelper.LogError(logger, "RemoveDefaultConfigurationObserver: observer is null");
                error = GacsClientServiceErrorHelper.MakeError(
                    GacsClientServiceError.ErrorDomainService,
                    (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInvalidParameters,
                    "observer is null");
                return false;
            }

            lock (defaultConfigObserversLock)
            {
                // The observer is removed locally first. An RPC failure below returns false, but
                // the observer is already gone from the list.
                if (!defaultConfigurationObservers.Remove(observer))
                {
                    LogHelper.LogWarning(logger, "RemoveDefaultConfigurationObserver: Observer not found");
                    error = GacsClientServiceErrorHelper.MakeError(
                        GacsClientServiceError.ErrorDomainService,
                        (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInvalidParameters,
                        "Observer was not previously registered");
                    return false;
                }
            }

            var handle = GetDefaultHandle();
            if (handle != null)
            {
                try
                {
                    if (!GetRpcClientOrThrow().RemoveSyncObserver(handle, observer, ref error))
                    {
                        LogHelper.LogWarning(logger, $"RemoveDefaultConfigurationObserver: RPC removeSyncObserver failed - sync callbacks may persist until handle change");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.LogWarning(logger, $"RemoveDefaultConfigurationObserver: RPC client not available - {e.Message}");
                    error = GacsClientServiceErrorHelper.MakeError(
                        GacsClientServiceError.ErrorDomainService,
                        (int)CwaGacsCommonErrorCodes.CommonErrorCode.kInternalError,
                        e.Message);
                    return false;
                }
            }

            LogHelper.LogInfo(logger, "RemoveDefaultConfigurationObserver: Observer removed");
            return true;
        }

        /// <summary>
        /// Handles default configuration change by re-registering observers with the new handle
        /// ALWAYS notifies observers even if new handle is null (configuration removed)
        /// </summary>
        private void HandleDefaultConfigurationChange(IGacsClientHandleCLI oldHandle, IGacsClientHandleCLI newHandle)
        {
            List<IGacsConfigurationObserver> defaultSnapshot, handleBasedSnapshot;
            lock (defaultConfigObserversLock)
            {
                // Snapshots are taken so that observer callbacks run without holding either list
                // lock, which lets observers add or remove themselves.
                defaultSnapshot = new List<IGacsConfigurationObserver>(defaultConfigurationObservers);
            }

            lock (configObserversLock)
            {
                handleBasedSnapshot = new List<IGacsConfigurationObserver>(configurationObservers);
            }

            if (defaultSnapshot.Count == 0 && handleBasedSnapshot.Count == 0)
            {
                return;
            }

            LogHelper.LogInfo(logger, $"HandleDefaultConfigurationChange: Notifying {defaultSnapshot.Count} default + {handleBasedSnapshot.Count} handle-based observer(s)");

            foreach (var observer in defaultSnapshot)
            {
                if (oldHandle != null)
                {
                    ICtxErrorCLI error = null;
                    // The sync observer moves from the old handle to the new one before
                    // OnDefaultConfigurationDidChange runs, so observers are already attached to
                    // the handle they are given.
                    lock (rpcClientLock)
                    {
                        rpcClient?.RemoveSyncObserver(oldHandle, observer, ref error);
                    }
                }

                if (newHandle != null)
                {
                    ICtxErrorCLI error = null;
                    lock (rpcClientLock)
                    {
                        if (rpcClient != null && !rpcClient.AddSyncObserver(newHandle, observer, ref error))
                        {
                            LogHelper.LogWarning(logger, $"HandleDefaultConfigurationChange: Failed to re-register observer - {error?.ToString() ?? "Unknown error"}");
                        }
                    }
                }

                observer.OnDefaultConfigurationDidChange(newHandle);
            }

            // Handle-based observers are notified but are not moved to the new handle.
            foreach (var observer in handleBasedSnapshot)
            {
                observer.OnDefaultConfigurationDidChange(newHandle);
            }
        }

        public string GetMigrationUrl(IGacsClientHandleCLI handle)
        {
            var result = GetRpcClientOrThrow().GetPublicDocument(handle);
            if (result.IsSuccess && result.Document != null)
            {
                // Only the first migration URL is returned. A missing or empty list yields null.
                if (result.Document.MigrationUrlInfo.MigrationUrls != null && result.Document.MigrationUrlInfo.MigrationUrls.Count > 0)
                {
                    return result.Document.MigrationUrlInfo.MigrationUrls[0].Url;
                }
                return null;
            }
            LogHelper.LogError(logger, "Failed to get migration URL: " + (result.Error != null ? result.Error.ToString() : "Unknown error"));

            return null;
        }

        public bool GetWorkspaceUseForAppConfig(IGacsClientHandleCLI handle)
        {
            bool use = false;
            var result = GetRpcClientOrThrow().GetPublicDocument(handle);
            if (result.IsSuccess && result.Document != null)
            {
                use = result.Document.UseForAppConfig;
                LogHelper.LogWarning(logger, $"GetWorkspaceUseForAppConfig: UseForAppConfig property not implemented yet, returning false.");
            }
            else
            {
                LogHelper.LogError(logger, "Failed to get UseForAppConfig: " + (result.Error != null ? result.Error.ToString() : "Unknown error"));
            }

            return use;

        }

        public string GetWorkspaceName(IGacsClientHandleCLI handle)
        {
            string name = "";
            var result = GetRpcClientOrThrow().GetPublicDocument(handle);
            if (result.IsSuccess && result.Document != null)
            {
                name = result.Document.Name;
                LogHelper.LogWarning(logger, $"GetWorkspaceName: Name property not implemented yet, returning empty string.");
            }
            else
            {
                LogHelper.LogError(logger, "Failed to get WorkspaceName: " + (result.Error != null ? result.Error.ToString() : "Unknown error"));
            }

            return name;
        }

        public string GetWorkspaceDescription(IGacsClientHandleCLI handle)
        {
            string desc = "";
            var result = GetRpcClientOrThrow().GetPublicDocument(handle);
            if (result.IsSuccess && result.Document != null)
            {
                desc = result.Document.Description;
                LogHelper.LogWarning(logger, $"GetWorkspaceDescription: Description property not implemented yet, returning empty string.");
            }
            else
            {
                LogHelper.LogError(logger, "Failed to get WorkspaceDescription: " + (result.Error != null ? result.Error.ToString() : "Unknown error"));
            }

            return desc;
        }

        public string GetWorkspaceUrlString(IGacsClientHandleCLI handle)
        {
            string wsUrl = "";
            var result = GetRpcClientOrThrow().GetPublicDocument(handle);
            if (result.IsSuccess && result.Document != null && result.Document.Url != null)
            {
                wsUrl = result.Document.Url.GetUrl();
                LogHelper.LogWarning(logger, $"GetWorkspaceUrlString: Url property not implemented yet, returning empty string.");
            }
            else
            {
                LogHelper.LogError(logger, "Failed to get WorkspaceUrlString: " + (result.Error != null ? result.Error.ToString() : "Unknown error"));
            }

            return wsUrl;
        }

        #endregion

        #region Obsolete APIs

        public int RemoveBlocks(uint storage, string url)
        {
            throw new NotSupportedException("RemoveBlocks is not supported in Gacs Common lib flow.");
        }

        public int ResetStorage(uint storage)
        {
            throw new NotSupportedException("ResetStorage is not supported in Gacs Common lib flow.");
        }

        public int VerifyCertChain(string public_key_pem)
        {
            throw new NotSupportedException("VerifyCertChain is not supported in Gacs Common lib flow.");
        }

        public int VerifyCertChainV2(string Signature, string Data)
        {
            throw new NotSupportedException("VerifyCertChainV2 is not supported in Gacs Common lib flow.");
        }

        public (int returnCode, int count) GetSubPathCount(uint category, string path)
        {
            throw new NotSupportedException("GetSubPathCount is not supported in Gacs Common lib flow.");
        }

        public (int returnCode, string value) GetSubPath(uint category, string path, int index)
        {
            throw new NotSupportedException("GetSubPath is not supported in Gacs Common lib flow.");
        }

        public (int returnCode, string value) GetString(
            uint category,
            string path,
            string name,
            Settings.CtxSettingsConst.SettingsFromStorage settingsStorage = Settings.CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL)
        {
            throw new NotSupportedException("GetString is not supported in Gacs Common lib flow.");
        }

        public (int returnCode, bool value) GetFeatureFlag(string name)
        {
            throw new NotSupportedException("GetFeatureFlag is not supported in Gacs Common lib flow.");
        }

        public (int returnCode, bool value) GetFeatureFlagWithoutLD(string name)
        {
            throw new NotSupportedException("GetFeatureFlagWithoutLD is not supported in Gacs Common lib flow.");
        }

        #endregion

        /// <summary>
        /// Detects if the current process is running under the SYSTEM account context, even while
        /// the calling thread impersonates a user.
        /// </summary>
        private static bool IsRunningAsSystem()
        {
            try
            {
                // Impersonating IntPtr.Zero reverts the thread to the process identity until the
                // context is disposed.
                using (WindowsIdentity.Impersonate(IntPtr.Zero))
                using (var currentIdentity = WindowsIdentity.GetCurrent())
                {
                    return currentIdentity.IsSystem;
                }
            }
            catch
            {
                return false; // Default to no if identity query fails
            }
        }

        /// <summary>
        /// Caches the calling windows identity only when the process runs as SYSTEM,
        /// needed so HKCU and keychain access from a SYSTEM-owned pipe thread can be redirected to the target user.
        /// </summary>
        private void CacheCurrentUserIdentity()
        {
            // IsRunningAsSystem checks the process identity, so this check passes when the process
            // runs as SYSTEM, whether or not the thread impersonates anyone. Otherwise nothing is
            // cached, and the previously cached identity is neither replaced nor disposed.
            if (!IsRunningAsSystem())
            {
                LogHelper.LogInfo(logger, $"CacheCurrentUserIdentity: Not running as SYSTEM, skipping identity caching");
                return;
            }

            try
            {
                // Dispose previous snapshot before assigning a new one
                cachedUserIdentity?.Dispose();

                // This snapshot owns its token handle until it is disposed in Teardown or replaced
                // by a later call. The previous snapshot is disposed above before this assignment,
                // so the field briefly holds a disposed object.
                var identity = WindowsIdentity.GetCurrent();
                // The process is SYSTEM, so a non-SYSTEM identity here can only be an impersonated
                // user. A SYSTEM identity means the caller forgot to impersonate, and caching it
                // would send HKCU reads back to SYSTEM's own hive.
                if (identity.IsSystem)
                {
                    identity.Dispose();
                    LogHelper.LogError(logger, $"CacheCurrentUserIdentity: Thread is not impersonating. Caller must impersonate the target user before calling Init(initUserContext=true) or SwitchUserContext()");
                    cachedUserIdentity = null;
                    return;
                }

                cachedUserIdentity = identity;
                LogHelper.LogInfo(logger, $"CacheCurrentUserIdentity: Cached identity for '{cachedUserIdentity.Name}'");
            }
            catch (Exception ex)
            {
                LogHelper.LogWarning(logger, $"CacheCurrentUserIdentity: Failed to cache identity - {ex.Message}");
                // If caching fails, the field is left null. CreateDefaultHandle then refuses to
                // read HKCU while running as SYSTEM, rather than reading the wrong hive.
                cachedUserIdentity = null;
            }
        }
    }
}
