/*
 * Serves the client-settings backend interface from the legacy registry-based settings flow by
 * delegating to one LegacyCtxSettingsService. Create builds that service and passes the same
 * object as both the settings service and the legacy API provider. Setting reads, user overrides
 * and the raw storage, path and feature-flag calls therefore all reach one shared instance.
 * Handle-less overloads pass a null handle to the handle-taking overloads, which forward their
 * arguments unchanged. SwitchUserContext is the only call that changes state: under a lock it can
 * move the service to a new storage path, then it reinitializes the service's settings order.
 * Configuration, document, sync and hosted-workspace calls have no legacy counterpart, so they
 * throw or report an error.
 */
using System;
using System.Collections.Generic;
using CtxGacs.CLI;
using CtxUtils.CLI;
using Settings;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Legacy implementation of IGacsClientService.
    /// This class serves as a logical adapter over existing registry based flows (CWA/PWA/Lync)
    /// </summary>
    internal sealed class LegacyGacsClientService : IGacsClientServiceBackend
    {
        /// <summary>
        /// Builds the legacy settings service from sdkPath and initUserContext and hands that one
        /// object to the private constructor twice, once as IGacsClientSettingsService and once as
        /// ILegacySettingAPIs. This compiles only because LegacyCtxSettingsService implements both
        /// interfaces. Each call builds a fresh service and a fresh instance, and nothing here
        /// caches or reuses either.
        /// </summary>
        public static LegacyGacsClientService Create(ICtxUtilsLoggerDelegateCLI logger, string sdkPath, bool initUserContext)
        {
            LogHelper.LogInfo(logger, "Creating GacsClientService singleton.");

            LogHelper.LogInfo(logger, $"Creating LegacySettingsService with sdkPath: {sdkPath}, initUserContext: {initUserContext}");
            var legacyService = new LegacyCtxSettingsService(logger, sdkPath, initUserContext);
            LegacyGacsClientService instance = new(logger, sdkPath, legacyService, legacyService);
            
            LogHelper.LogInfo(logger, "GacsClientService singleton created successfully.");
            return instance;
        }

        private readonly ICtxUtilsLoggerDelegateCLI logger;
        /// <summary>
        /// Holds the path as given, or an empty string when it was null. After construction only
        /// GetSdkPath reads it.
        /// </summary>
        private readonly string sdkPath;

        // Object for entering a lock while updating Settings object in LegacyCtxSettingsService.
        private readonly object userContextLock = new();

        // All settings calls are routed through this service.
        // In legacy flow, CtxSettingsService can read registry and ctx-config.dat in one flow.
        private readonly IGacsClientSettingsService legacyService;

        /// <summary>
        /// When the instance comes from Create, this is the same object as legacyService, and it
        /// serves the raw storage, certificate, path and feature-flag calls at the end of the
        /// class. It is not null-checked, so any caller of the constructor other than Create must
        /// supply it.
        /// </summary>
        private readonly ILegacySettingAPIs legacyAPIs;

        /// <summary>
        /// The constructor is private, so instances come only from Create. A null logger or
        /// legacyService throws ArgumentNullException. A null sdkPath is accepted and stored as an
        /// empty string, so GetSdkPath never returns null.
        /// </summary>
        private LegacyGacsClientService(ICtxUtilsLoggerDelegateCLI logger, string sdkPath, IGacsClientSettingsService legacyService, ILegacySettingAPIs legacyAPIs)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.sdkPath = sdkPath ?? string.Empty;

            if (legacyService is null)
            {
                throw new ArgumentNullException(nameof(legacyService), "legacyService must be provided when isCommonGacsLibraryFlowEnabled is false.");
            }

            this.legacyService = legacyService;
            this.legacyAPIs = legacyAPIs;

            LogHelper.LogInfo(logger, "Legacy flow initialized.");
        }

        public bool IsCommon => false;

        public string GetSdkPath() => sdkPath;

        /// <summary>
        /// Teardown, TeardownForExit and Dispose do nothing. None of them releases the settings
        /// service built in Create, and calling them repeatedly or in any order has no effect.
        /// </summary>
        public void Teardown() { }

        public void TeardownForExit() { }

        public void Dispose() { }

        /// <summary>
        /// Rebinds the shared settings service to a user's storage. An empty or omitted storagePath
        /// keeps the current path but still runs InitSettingsOrder, so calling SwitchUserContext()
        /// with no argument only resets the cached settings. Under Create, legacyService and
        /// legacyAPIs are the same object, so the setting getters and the raw legacy calls both see
        /// the reset.
        /// </summary>
        public void SwitchUserContext(string storagePath = "")
        {
            // The lock stops two concurrent switches from interleaving one thread's path update
            // with another thread's reinitialization. Only this method takes the lock; the getters
            // below call the service without it.
            lock (userContextLock)
            {
                LogHelper.LogInfo(logger, "SwitchUserContext: Setting storage path to '" + storagePath + "'");
                
                // Update storage path and reinitialize settings object
                if (legacyService is LegacyCtxSettingsService legacyCtxService)
                {
                    // The type test above always matches when the instance came from Create. The
                    // new path is set before InitSettingsOrder runs, so the reset follows the path
                    // change.
                    if (!string.IsNullOrEmpty(storagePath))
                    {
                        legacyCtxService.SetStoragePath(storagePath);
                    }

                    // Reset all CWA/PWA caches and settings
                    legacyCtxService.InitSettingsOrder();
                }
                else
                {
                    // This branch is reached only when the constructor was given some other
                    // IGacsClientSettingsService. In that case nothing changes, yet the completion
                    // message below is still logged.
                    LogHelper.LogWarning(logger, "SwitchUserContext: Legacy service not available for storage path update.");
                }
                
                LogHelper.LogInfo(logger, "SwitchUserContext completed successfully.");
            }
        }

        /// <summary>
        /// Both arguments are ignored, because this backend keeps no handle to refresh or remove.
        /// </summary>
        public void RefreshDefaultHandle(GacsClientService.RefreshTrigger trigger, bool removeCurrentConfiguration)
        {
            // Legacy uses legacy APIs, hence just log and return
            LogHelper.LogWarning(logger, "RefreshDefaultHandle: Not applicable in legacy flow");
        }

        /// <summary>
        /// Returns null despite the non-nullable return type; the null-forgiving operator silences
        /// the compiler warning. Callers must check the result before using it.
        /// </summary>
        public IGacsClientHandleCLI GetOrCreateDefaultHandle()
        {
            // Legacy flow does not need default handle, hence just log and return null
            LogHelper.LogInfo(logger, "Default handle not present, attempting to create one based on CWA registry entry");
            return null!;
        }

        /// <summary>
        /// The handle is discarded, so a later GetOrCreateDefaultHandle still returns null.
        /// </summary>
        public void SetDefaultHandle(IGacsClientHandleCLI handle)
        {
            // In Legacy flow, nothing is to be done
            LogHelper.LogWarning(logger, "SetDefaultHandle: Not applicable in legacy flow, ignoring.");
        }

        // Settings APIs
        public GacsGetSettingResultCLI<bool> GetBoolSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            // Each handle-taking settings getter forwards its arguments unchanged to the shared
            // service and returns that service's result as is. Defaults, fallbacks and error
            // reporting all come from the service, not from this class.
            return legacyService.GetBoolSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            return legacyService.GetIntSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            return legacyService.GetStringSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            return legacyService.GetJsonSetting(handle, category, key, options);
        }

        public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return legacyService.GetBoolSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return legacyService.GetIntSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return legacyService.GetStringSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return legacyService.GetJsonSettingAttribute(handle, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<bool> GetBoolSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            // Each handle-less overload passes a null handle to the matching overload above. For
            // example, GetBoolSetting("c", "k", opts) ends as legacyService.GetBoolSetting(null,
            // "c", "k", opts), and what a null handle means is decided by that service.
            return GetBoolSetting(null, category, key, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            return GetIntSetting(null, category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            return GetStringSetting(null, category, key, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSetting(string category, string key, IGacsGetSettingOptionsCLI options)
        {
            return GetJsonSetting(null, category, key, options);
        }

        public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return GetBoolSettingAttribute(null, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<int> GetIntSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return GetIntSettingAttribute(null, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetStringSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return GetStringSettingAttribute(null, category, key, attribute, options);
        }

        public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            return GetJsonSettingAttribute(null, category, key, attribute, options);
        }

        // Settings Overriding APIs
        public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(IGacsClientHandleCLI handle, string category, IGacsGetSettingOptionsCLI options)
        {
            // The overridability check forwards unchanged. Its handle-less overload below follows
            // the same null-handle pattern as the getters.
            return legacyService.AreSettingsOverridableForCategory(handle, category, options);
        }

        public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(string category, IGacsGetSettingOptionsCLI options)
        {
            return AreSettingsOverridableForCategory(null, category, options);
        }

        public bool SetUserOverrideBool(IGacsClientHandleCLI handle, string category, string key, bool value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            // Each override setter passes the ref error through, so any error the service assigns
            // reaches the caller, and the bool result is the service's own. The handle-less
            // variants below supply a null handle first.
            return legacyService.SetUserOverrideBool(handle, category, key, value, options, ref error);
        }

        public bool SetUserOverrideBool(string category, string key, bool value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            return SetUserOverrideBool(null, category, key, value, options, ref error);
        }

        public bool SetUserOverrideInt(IGacsClientHandleCLI handle, string category, string key, int value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            return legacyService.SetUserOverrideInt(handle, category, key, value, options, ref error);
        }

        public bool SetUserOverrideInt(string category, string key, int value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            return SetUserOverrideInt(null, category, key, value, options, ref error);
        }

        public bool SetUserOverrideString(IGacsClientHandleCLI handle, string category, string key, string value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            return legacyService.SetUserOverrideString(handle, category, key, value, options, ref error);
        }

        public bool SetUserOverrideString(string category, string key, string value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            return SetUserOverrideString(null, category, key, value, options, ref error);
        }

        public bool RemoveUserOverride(string category, string key, ref ICtxErrorCLI error)
        {
            // Removing one override and clearing all of them take no handle or options; both calls
            // go straight to the service.
            return legacyService.RemoveUserOverride(category, key, ref error);
        }

        public bool ClearAllUserOverrides(ref ICtxErrorCLI error)
        {
            return legacyService.ClearAllUserOverrides(ref error);
        }

        // Sync Config
        public void AsyncFetchDiscoveryDocument(string userInput, GacsEnvironmentCLI gacsEnvironment, Dictionary<string, string> httpHeaders, GacsFetchDiscoveryDocumentCallbackCLI callback)
        {
            // From here on, the configuration, document and sync calls have no legacy backing.
            // Most of them throw NotSupportedException immediately, so a callback passed to them
            // is never invoked.
            throw new NotSupportedException("AsyncFetchDiscoveryDocument is not supported in legacy flow.");
        }

        public void AsyncFetchPublicDocument(IGacsClientHandleCLI handle, IGacsStoreCLI store, GacsChannelCLI gacsChannel, Dictionary<string, string> httpHeaders, GacsFetchPublicDocumentCallbackCLI callback)
        {
            throw new NotSupportedException("AsyncFetchPublicDocument is not supported in legacy flow.");
        }

        public void AsyncFinalizeConfigurationAndGetHandle(IGacsClientHandleCLI handle, IGacsStoreCLI storeDetails, IGacsUserCLI user, GacsConfigurationCallbackCLI callback)
        {
            throw new NotSupportedException("AsyncFinalizeConfigurationAndGetHandle is not supported in legacy flow.");
        }

        /// <summary>
        /// This method has no path that returns, so each caller below throws
        /// InvalidOperationException here before its chained call runs. That exception type differs
        /// from the NotSupportedException thrown by the neighbouring methods.
        /// </summary>
        private IGacsRpcClientCLI GetRpcClientOrThrow()
        {
            throw new InvalidOperationException("RPC client not initialized. Either GacsClientService is in Legacy flow or SwitchUserContext() needs to be invoked.");
        }

        public void AsyncAddConfigurationAndGetHandle(IGacsConfigurationCLI gacsConfiguration, GacsConfigurationCallbackCLI callback)
        {
            throw new NotSupportedException("AsyncAddConfigurationAndGetHandle is not supported in legacy flow.");
        }

        public void AsyncAddHybridConfigurationFromJsonAndGetHandle(string jsonPayload, IGacsUserCLI userDisambiguationId, GacsChannelCLI gacsChannel, GacsEnvironmentCLI gacsEnvironment, Dictionary<string, string> httpHeaders, GacsConfigurationCallbackCLI callback)
        {
            // GetRpcClientOrThrow throws InvalidOperationException, so the callback is never
            // invoked.
            GetRpcClientOrThrow().AsyncAddHybridConfigurationFromJsonAndGetHandle(jsonPayload, userDisambiguationId, gacsChannel, gacsEnvironment, httpHeaders, callback);
        }

        public GacsGetHandleResultCLI GetHandleForConfiguration(IGacsConfigurationCLI gacsConfiguration)
        {
            // GetRpcClientOrThrow throws InvalidOperationException, so no result is returned.
            return GetRpcClientOrThrow().GetHandleForConfiguration(gacsConfiguration);
        }

        public bool RemoveGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI)
        {
            // Both removal methods throw instead of filling errorCLI and returning false, so
            // callers must handle an exception rather than a false result.
            throw new NotSupportedException("RemoveGacsConfiguration is not supported in legacy flow.");
        }

        public bool RemoveAndDeleteGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI)
        {
            throw new NotSupportedException("RemoveAndDeleteGacsConfiguration is not supported in legacy flow.");
        }

        // Document APIs
        public GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI> GetDiscoveryDocument(IGacsClientHandleCLI handle)
        {
            throw new NotSupportedException("GetDiscoveryDocument is not supported in legacy flow.");
        }

        public GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> GetPublicDocument(IGacsClientHandleCLI handle)
        {
            throw new NotSupportedException("GetPublicDocument is not supported in legacy flow.");
        }

        public bool IsPublicSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            // All four configured and available checks throw, so the ref error is never assigned
            // and no bool is returned.
            throw new NotSupportedException("IsPublicSettingsConfigured is not supported in legacy flow.");
        }

        public bool IsPrivateSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            throw new NotSupportedException("IsPrivateSettingsConfigured is not supported in legacy flow.");
        }

        public bool IsPublicSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            throw new NotSupportedException("IsPublicSettingsAvailable is not supported in legacy flow.");
        }

        public bool IsPrivateSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error)
        {
            throw new NotSupportedException("IsPrivateSettingsAvailable is not supported in legacy flow.");
        }

        public void AsyncSyncDocuments(IGacsClientHandleCLI handle, GacsDocumentsSyncTypeCLI syncType, GacsSyncDocumentsCallbackCLI callback)
        {
            throw new NotSupportedException("AsyncSyncDocuments is not supported in legacy flow.");
        }

        public bool AddConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            // Observer registration reports failure through error and a false result rather than
            // by throwing. It uses error code RpcClientNotAvailable, and the observer is never
            // stored.
            LogHelper.LogError(logger, "AddConfigurationObserver: Not supported in legacy flow");
            error = GacsClientServiceErrorHelper.MakeError(
                GacsClientServiceError.ErrorDomainService,
                GacsClientServiceError.RpcClientNotAvailable,
                "AddConfigurationObserver is not supported in legacy flow");
            return false;
        }

        public bool RemoveConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            // A null observer is reported as InvalidArgument before anything else, so callers can
            // tell that case apart from the unsupported one.
            if (observer is null)
            {
                LogHelper.LogError(logger, "RemoveConfigurationObserver: observer is null");
                error = GacsClientServiceErrorHelper.MakeError(
                    GacsClientServiceError.ErrorDomainService,
                    GacsClientServiceError.InvalidArgument,
                    "observer is null");
                return false;
            }

            try
            {
                // GetRpcClientOrThrow always throws, so control always reaches the catch below.
                // For a non-null observer the result is false, with RpcClientNotAvailable and the
                // exception message as the description.
                return GetRpcClientOrThrow().RemoveSyncObserver(handle, observer, ref error);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(logger, $"RemoveConfigurationObserver: {ex.Message}");
                error = GacsClientServiceErrorHelper.MakeError(
                    GacsClientServiceError.ErrorDomainService,
                    GacsClientServiceError.RpcClientNotAvailable,
                    ex.Message);
                return false;
            }
        }

        public bool AddDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            // This works like AddConfigurationObserver: it logs, sets RpcClientNotAvailable and
            // returns false, and the observer is not kept.
            LogHelper.LogError(logger, "AddDefaultConfigurationObserver: Not supported in legacy flow");
            error = GacsClientServiceErrorHelper.MakeError(
                GacsClientServiceError.ErrorDomainService,
                GacsClientServiceError.RpcClientNotAvailable,
                "AddDefaultConfigurationObserver is not supported in legacy flow");
            return false;
        }

        public bool RemoveDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error)
        {
            // Unlike RemoveConfigurationObserver, this method does not check for a null observer.
            // A null therefore yields RpcClientNotAvailable as well, not InvalidArgument.
            LogHelper.LogError(logger, "RemoveDefaultConfigurationObserver: Not supported in legacy flow");
            error = GacsClientServiceErrorHelper.MakeError(
                GacsClientServiceError.ErrorDomainService,
                GacsClientServiceError.RpcClientNotAvailable,
                "RemoveDefaultConfigurationObserver is not supported in legacy flow");
            return false;
        }

        // Getters for Hosted Configuration Info
        public string GetMigrationUrl(IGacsClientHandleCLI handle)
        {
            // Every hosted-workspace getter throws NotSupportedException, because the legacy flow
            // keeps no workspace configuration to read.
            throw new NotSupportedException("GetMigrationUrl is not supported in legacy flow.");
        }

        public bool GetWorkspaceUseForAppConfig(IGacsClientHandleCLI handle)
        {
            throw new NotSupportedException("GetWorkspaceUseForAppConfig is not supported in legacy flow.");
        }

        public string GetWorkspaceName(IGacsClientHandleCLI handle)
        {
            throw new NotSupportedException("GetWorkspaceName is not supported in legacy flow.");
        }

        public string GetWorkspaceDescription(IGacsClientHandleCLI handle)
        {
            throw new NotSupportedException("GetWorkspaceDescription is not supported in legacy flow.");
        }

        public string GetWorkspaceUrlString(IGacsClientHandleCLI handle)
        {
            throw new NotSupportedException("GetWorkspaceUrlString is not supported in legacy flow.");
        }

        public int RemoveBlocks(uint storage, string url)
        {
            // The raw legacy calls forward to legacyAPIs and return its result unchanged, tuples
            // included. This class adds no checks, mapping or locking.
            return legacyAPIs.RemoveBlocks(storage, url);
        }

        public int ResetStorage(uint storage)
        {
            return legacyAPIs.ResetStorage(storage);
        }

        public int VerifyCertChain(string public_key_pem)
        {
            return legacyAPIs.VerifyCertChain(public_key_pem);
        }

        public int VerifyCertChainV2(string Signature, string Data)
        {
            return legacyAPIs.VerifyCertChainV2(Signature, Data);
        }

        public (int, int) GetSubPathCount(uint category, string path)
        {
            // Returns the backend's pair unchanged. Callers that want to walk the sub-paths use
            // this count with GetSubPath's index on the same category and path.
            return legacyAPIs.GetSubPathCount(category, path);
        }

        public (int, string) GetSubPath(uint category, string path, int index)
        {
            return legacyAPIs.GetSubPath(category, path, index);
        }

        public (int, string) GetString(uint category, string path, string name, CtxSettingsConst.SettingsFromStorage settingsStorage = CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL)
        {
            // When the caller omits settingsStorage, the default SETTINGS_FROM_ALL is applied here
            // and passed on explicitly. As a result, any default declared on the backend method
            // never takes effect through this path.
            return legacyAPIs.GetString(category, path, name, settingsStorage);
        }

        public (int, bool) GetFeatureFlag(string name)
        {
            return legacyAPIs.GetFeatureFlag(name);
        }

        public (int, bool) GetFeatureFlagWithoutLD(string name)
        {
            // This is the same forwarding as GetFeatureFlag, except that it calls the backend's
            // GetFeatureFlagWithoutLD. The choice between the two is left to the caller.
            return legacyAPIs.GetFeatureFlagWithoutLD(name);
        }
    }
}
