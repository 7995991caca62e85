using Settings;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Legacy interface for backwards compatibility with older APIs.
    /// Contains methods that may be deprecated in future versions.
    /// </summary>
    public interface ILegacySettingAPIs
    {
        #region Legacy GACS APIs for backwards compatibility

        /// <summary>
        /// Remove blocks from specified storage for given URL.
        /// </summary>
        int RemoveBlocks(uint storage, string url);

        /// <summary>
        /// Reset specified storage.
        /// </summary>
        int ResetStorage(uint storage);

        /// <summary>
        /// Verify certificate chain (PEM format).
        /// </summary>
        int VerifyCertChain(string public_key_pem);

        /// <summary>
        /// Verify certificate chain (V2 with signature and data).
        /// </summary>
        int VerifyCertChainV2(string Signature, string Data);

        /// <summary>
        /// Get count of subpaths under specified category and path.
        /// </summary>
        (int returnCode, int count) GetSubPathCount(uint category, string path);

        /// <summary>
        /// Get subpath at specified index.
        /// </summary>
        (int returnCode, string value) GetSubPath(uint category, string path, int index);

        /// <summary>
        /// Get string using storage system.
        /// </summary>
        (int returnCode, string value) GetString(uint category, string path, string name, CtxSettingsConst.SettingsFromStorage settingsStorage = CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL);

        /// <summary>
        /// Get feature flag using storage system.
        /// </summary>
        (int returnCode, bool value) GetFeatureFlag(string name);

        /// <summary>
        /// Get feature flag without using LaunchDarkly.
        /// </summary>
        (int returnCode, bool value) GetFeatureFlagWithoutLD(string name);

        #endregion
    }
}
