using CtxGacs.CLI;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Backend interface for GACS Client Service.
    /// Defines lifecycle management operations and extends the parameterized service interface.
    /// This interface is internal to the SDK and should not be exposed to consuming applications.
    /// </summary>
    internal interface IGacsClientServiceBackend : IGacsClientService
    {
        #region Lifecycle Management

        /// <summary>
        /// Switches the user context, resetting all state and applying new user context.
        /// Equivalent to C++ GacsClientService::SwitchUserContext().
        /// </summary>
        /// <param name="storagePath">Optional storage path for configuration files</param>
        void SwitchUserContext(string storagePath = "");

        /// <summary>
        /// Refreshes the default handle from remote configuration sources.
        /// Equivalent to C++ private method GacsClientService::RefreshDefaultHandle().
        /// </summary>
        /// <param name="trigger">The source of the configuration refresh</param>
        /// <param name="removeCurrentConfiguration">Whether to remove current configuration before loading new one</param>
        void RefreshDefaultHandle(GacsClientService.RefreshTrigger trigger, bool removeCurrentConfiguration);

        /// <summary>
        /// Gets the SDK path.
        /// </summary>
        /// <returns>File system path to SDK, or empty string if not available</returns>
        string GetSdkPath();

        /// <summary>
        /// Gets whether this instance is for the common (non-user) GACS files.
        /// </summary>
        bool IsCommon { get; }

        /// <summary>
        /// Tears down the service, stopping initialization thread and unloading librarys.
        /// Equivalent to C++ GacsConfigurationService::Teardown().
        /// </summary>
        void Teardown();

        /// <summary>
        /// Tears down the service for application exit scenarios.
        /// Matches C++ GacsConfigurationService::TeardownForExit().
        /// </summary>
        void TeardownForExit();

        #endregion
    }
}
