using CtxGacs.CLI;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Interface for GACS client setting queries and user override operations.
    /// </summary>
    public interface IGacsClientSettingsService
    {
        #region Setting Queries

        /// <summary>
        /// Gets a boolean setting.
        /// </summary>
        GacsGetSettingResultCLI<bool> GetBoolSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets an integer setting.
        /// </summary>
        GacsGetSettingResultCLI<int> GetIntSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a string setting.
        /// </summary>
        GacsGetSettingResultCLI<string> GetStringSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a JSON setting.
        /// </summary>
        GacsGetSettingResultCLI<string> GetJsonSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a boolean setting attribute.
        /// </summary>
        GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets an integer setting attribute.
        /// </summary>
        GacsGetSettingResultCLI<int> GetIntSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a string setting attribute.
        /// </summary>
        GacsGetSettingResultCLI<string> GetStringSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets a JSON setting attribute.
        /// </summary>
        GacsGetSettingResultCLI<string> GetJsonSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options);

        /// <summary>
        /// Gets whether settings in a category are overridable.
        /// </summary>
        GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(IGacsClientHandleCLI handle, string category, IGacsGetSettingOptionsCLI options);

        #endregion

        #region User Overrides

        /// <summary>
        /// Sets a boolean user override value.
        /// </summary>
        bool SetUserOverrideBool(IGacsClientHandleCLI handle, string category, string key, bool value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error);

        /// <summary>
        /// Sets an integer user override value.
        /// </summary>
        bool SetUserOverrideInt(IGacsClientHandleCLI handle, string category, string key, int value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error);

        /// <summary>
        /// Sets a string user override value.
        /// </summary>
        bool SetUserOverrideString(IGacsClientHandleCLI handle, string category, string key, string value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error);

        /// <summary>
        /// Removes a user override value, reverting to the configured value.
        /// </summary>
        bool RemoveUserOverride(string category, string key, ref ICtxErrorCLI error);

        /// <summary>
        /// Clears all user overrides, reverting all settings to configured values.
        /// </summary>
        bool ClearAllUserOverrides(ref ICtxErrorCLI error);

        #endregion
    }
}
