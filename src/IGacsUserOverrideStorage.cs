using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Abstraction for user override storage backends (Registry/LocalAppData).
    /// Implementations handle platform-specific storage mechanisms.
    /// </summary>
    internal interface IGacsUserOverrideStorage
    {
        /// <summary>
        /// Gets a boolean override value from storage.
        /// </summary>
        /// <param name="category">The category namespace for the override</param>
        /// <param name="key">The key name for the override</param>
        /// <param name="value">The retrieved boolean value (output)</param>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if value found and retrieved successfully, false if not found or error</returns>
        bool GetBoolOverride(string category, string key, out bool value, ref ICtxErrorCLI error);

        /// <summary>
        /// Gets an integer override value from storage.
        /// </summary>
        /// <param name="category">The category namespace for the override</param>
        /// <param name="key">The key name for the override</param>
        /// <param name="value">The retrieved integer value (output)</param>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if value found and retrieved successfully, false if not found or error</returns>
        bool GetIntOverride(string category, string key, out int value, ref ICtxErrorCLI error);

        /// <summary>
        /// Gets a string override value from storage.
        /// </summary>
        /// <param name="category">The category namespace for the override</param>
        /// <param name="key">The key name for the override</param>
        /// <param name="value">The retrieved string value (output)</param>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if value found and retrieved successfully, false if not found or error</returns>
        bool GetStringOverride(string category, string key, out string value, ref ICtxErrorCLI error);

        /// <summary>
        /// Sets a boolean override value in storage with persistence.
        /// </summary>
        /// <param name="category">The category namespace for the override</param>
        /// <param name="key">The key name for the override</param>
        /// <param name="value">The boolean value to store</param>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if value stored successfully, false on error</returns>
        bool SetBoolOverride(string category, string key, bool value, ref ICtxErrorCLI error);

        /// <summary>
        /// Sets an integer override value in storage with persistence.
        /// </summary>
        /// <param name="category">The category namespace for the override</param>
        /// <param name="key">The key name for the override</param>
        /// <param name="value">The integer value to store</param>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if value stored successfully, false on error</returns>
        bool SetIntOverride(string category, string key, int value, ref ICtxErrorCLI error);

        /// <summary>
        /// Sets a string override value in storage with persistence.
        /// </summary>
        /// <param name="category">The category namespace for the override</param>
        /// <param name="key">The key name for the override</param>
        /// <param name="value">The string value to store</param>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if value stored successfully, false on error</returns>
        bool SetStringOverride(string category, string key, string value, ref ICtxErrorCLI error);

        /// <summary>
        /// Removes a specific override from storage.
        /// </summary>
        /// <param name="category">The category namespace for the override</param>
        /// <param name="key">The key name for the override to remove</param>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if value removed successfully or didn't exist, false on error</returns>
        bool RemoveOverride(string category, string key, ref ICtxErrorCLI error);

        /// <summary>
        /// Clears all overrides from storage.
        /// </summary>
        /// <param name="error">Error information if operation fails</param>
        /// <returns>True if all values cleared successfully, false on error</returns>
        bool ClearAll(ref ICtxErrorCLI error);
    }
}
