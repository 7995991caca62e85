using CtxGacs.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Interface for objects that observe GACS configuration changes.
    /// Defines a contract for reacting to configuration changes in an application.
    /// </summary>
    /// <remarks>
    /// This interface is intentionally minimal and focused on only the essential configuration
    /// change notification. The GACS SDK handles most configuration loading automatically,
    /// so this interface is typically only needed for specialized scenarios.
    /// </remarks>
    public interface IGacsConfigurationObserver : IGacsSyncObserverCLI
    {
        /// <summary>
        /// Called when the default GACS configuration has changed in this instance.
        /// </summary>
        /// <param name="newHandle">The new handle for the default configuration.</param>
        void OnDefaultConfigurationDidChange(IGacsClientHandleCLI newHandle);
    }
}
