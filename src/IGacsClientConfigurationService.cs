using System.Collections.Generic;
using CtxGacs.CLI;
using CtxUtils.CLI;
using Microsoft.Win32;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Operations keyed by an IGacsClientHandleCLI obtained from the add/finalize calls.
    /// </summary>
    public interface IGacsClientConfigurationService
    {
        /// <summary>Adds/refreshes the GACS configuration and returns a handle to it.</summary>
        void AsyncAddConfigurationAndGetHandle(
            IGacsConfigurationCLI gacsConfiguration,
            GacsConfigurationCallbackCLI callback);

        /// <summary>
        /// Hybrid-launch variant of AsyncAddConfigurationAndGetHandle: adds the configuration from a JSON
        /// payload and returns a handle to it through <paramref name="callback"/>.
        /// </summary>
        void AsyncAddHybridConfigurationFromJsonAndGetHandle(
            string jsonPayload,
            IGacsUserCLI userDisambiguationId,
            GacsChannelCLI gacsChannel,
            GacsEnvironmentCLI gacsEnvironment,
            Dictionary<string, string> httpHeaders,
            GacsConfigurationCallbackCLI callback);

        /// <summary>Returns a handle for an existing configuration, if one is available.</summary>
        GacsGetHandleResultCLI GetHandleForConfiguration(
            IGacsConfigurationCLI gacsConfiguration);

        /// <summary>Removes a configuration from GACS.</summary>
        bool RemoveGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI);

        /// <summary>Removes a configuration and deletes it (including any user data) from GACS.</summary>
        bool RemoveAndDeleteGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI errorCLI);

        /// <summary>Retrieves the cached discovery document.</summary>
        GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI> GetDiscoveryDocument(
            IGacsClientHandleCLI handle);

        /// <summary>Retrieves the cached public settings document.</summary>
        GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> GetPublicDocument(
            IGacsClientHandleCLI handle);

        /// <summary>
        /// Checks if a configuration stored in disk for public settings exists.
        /// </summary>
        bool IsPublicSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);

        /// <summary>
        /// Checks if a configuration stored in disk for private settings exists.
        /// </summary>
        bool IsPrivateSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);

        /// <summary>
        /// Checks if either the config in memory or a configuration stored in disk for public settings exists.
        /// </summary>
        bool IsPublicSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);


        /// <summary>
        /// Checks if either the config in memory or a configuration stored in disk for private settings exists.
        /// </summary>
        bool IsPrivateSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);

        /// <summary>
        /// Syncs the discovery and public documents for a handle.
        /// @p handle: Reference to an instance of GacsHandle.
        /// @p syncType: The kind of sync to perform.
        /// @p callback: Receives the result of the sync.
        /// </summary>
        void AsyncSyncDocuments(
            IGacsClientHandleCLI handle,
            GacsDocumentsSyncTypeCLI syncType,
            GacsSyncDocumentsCallbackCLI callback);

        /// <summary>Registers an observer for configuration changes.</summary>
        bool AddConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error);

        /// <summary>Removes a configuration observer.</summary>
        bool RemoveConfigurationObserver(IGacsClientHandleCLI handle, IGacsConfigurationObserver observer, ref ICtxErrorCLI error);

        /// <summary>Registers a single global observer that receives configuration changes without a handle.</summary>
        bool AddDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error);

        /// <summary>Removes the global observer.</summary>
        bool RemoveDefaultConfigurationObserver(IGacsConfigurationObserver observer, ref ICtxErrorCLI error);
        /// <summary>
        /// Per-handle workspace accessors; their behaviour for a handle with no workspace is
        /// defined by the implementation.
        /// </summary>
        string GetMigrationUrl(IGacsClientHandleCLI handle);
        bool GetWorkspaceUseForAppConfig(IGacsClientHandleCLI handle);
        string GetWorkspaceName(IGacsClientHandleCLI handle);
        string GetWorkspaceDescription(IGacsClientHandleCLI handle);

        /// <summary>Returns the workspace URL as a string.</summary>
        string GetWorkspaceUrlString(IGacsClientHandleCLI handle);
    }

    /// <summary>
    /// First-time-use flow: fetch discovery from user input, fetch the public document for a chosen
    /// store, then finalize to obtain a handle.
    /// </summary>
    public interface IGacsClientFtuService
    {
        /// <summary>
        /// Fetches a discovery document for the given user input.
        /// </summary>
        void AsyncFetchDiscoveryDocument(
            string userInput,
            GacsEnvironmentCLI gacsEnvironment,
            Dictionary<string, string> httpHeaders,
            GacsFetchDiscoveryDocumentCallbackCLI callback);

        /// <summary>
        /// Fetches the public document for a handle/store pair.
        /// </summary>
        void AsyncFetchPublicDocument(
            IGacsClientHandleCLI handle,
            IGacsStoreCLI store,
            GacsChannelCLI gacsChannel,
            Dictionary<string, string> httpHeaders,
            GacsFetchPublicDocumentCallbackCLI callback);

        /// <summary>
        /// Finalizes configuration and returns a handle.
        /// </summary>
        void AsyncFinalizeConfigurationAndGetHandle(
            IGacsClientHandleCLI handle,
            IGacsStoreCLI storeDetails,
            IGacsUserCLI user,
            GacsConfigurationCallbackCLI callback);
    }
}
