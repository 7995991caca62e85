using CtxGacs.CLI;
using CtxUtils.CLI;
using System;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Abstract interface for GACS Client Service.
    /// Defines the contract for all GACS client operations.
    /// </summary>
    public interface IGacsClientService : IGacsClientSettingsService, IGacsClientFtuService, IGacsClientConfigurationService, ILegacySettingAPIs, IDisposable
    {
        #region Configuration Management

        /// <summary>
        /// Gets or creates the default GACS client handle for current configuration (equivalent to C++ GetColDefaultGacsHandle)
        /// </summary>
        /// <returns>GACS client handle, or null on error</returns>
        IGacsClientHandleCLI GetOrCreateDefaultHandle();

        /// <summary>
        /// Explicitly sets the default handle.
        /// </summary>
        /// <param name="handle">The handle to set as default, or null to clear the current default handle.</param>
        /// <remarks>
        /// This is a low-level API for testing and advanced use cases. The caller owns the handle
        /// and is responsible for keeping it alive while it is the default handle.
        /// </remarks>
        void SetDefaultHandle(IGacsClientHandleCLI handle);

        #endregion

        #region Cross-Cutting Concerns: Override Operations

        /// <summary>
        /// Sets a boolean user override value.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="value">Boolean value to set</param>
        /// <param name="options">Options (must not be null)</param>
        /// <param name="error">Error output</param>
        /// <returns>True if successful, false on error</returns>
        bool SetUserOverrideBool(string category, string key, bool value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error);

        /// <summary>
        /// Sets an integer user override value.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="value">Integer value to set</param>
        /// <param name="options">Options (must not be null)</param>
        /// <param name="error">Error output</param>
        /// <returns>True if successful, false on error</returns>
        bool SetUserOverrideInt(string category, string key, int value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error);

        /// <summary>
        /// Sets a string user override value.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="value">String value to set</param>
        /// <param name="options">Options (must not be null)</param>
        /// <param name="error">Error output</param>
        /// <returns>True if successful, false on error</returns>
        bool SetUserOverrideString(string category, string key, string value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error);

        #endregion

        #region Cross-Cutting Concerns: Setting Query Operations

        /// <summary>
        /// Gets a boolean configuration setting.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the boolean value and any error</returns>
        GacsGetSettingResultCLI<bool> GetBoolSetting(string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets an integer configuration setting.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the integer value and any error</returns>
        GacsGetSettingResultCLI<int> GetIntSetting(string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a string configuration setting.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the string value and any error</returns>
        GacsGetSettingResultCLI<string> GetStringSetting(string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a JSON configuration setting.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the JSON string value and any error</returns>
        GacsGetSettingResultCLI<string> GetJsonSetting(string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a boolean setting attribute.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="attribute">Attribute name</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the boolean attribute value and any error</returns>
        GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets an integer setting attribute.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="attribute">Attribute name</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the integer attribute value and any error</returns>
        GacsGetSettingResultCLI<int> GetIntSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a string setting attribute.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="attribute">Attribute name</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the string attribute value and any error</returns>
        GacsGetSettingResultCLI<string> GetStringSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a JSON setting attribute.
        /// </summary>
        /// <param name="category">Category name</param>
        /// <param name="key">Config key</param>
        /// <param name="attribute">Attribute name</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the JSON attribute string value and any error</returns>
        GacsGetSettingResultCLI<string> GetJsonSettingAttribute(string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Returns whether settings in a category can be overridden by a user.
        /// </summary>
        /// <param name="category">The setting category, or null for the base category</param>
        /// <param name="options">Options (must not be null)</param>
        /// <returns>Result containing the overridability and any error</returns>
        GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(string category, IGacsGetSettingOptionsCLI options);
        #endregion
    }
}
