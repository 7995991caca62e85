using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using UtilityDotNet;
using CtxUtils.CLI;
using CtxNetworking.CLI;
using CtxGacs.CLI;

namespace LibGacsClientService.Net;

/// <summary>
/// Helper class for creating GACS configuration from stored store information
/// </summary>
public static class GacsConfigurationHelper
{
    /// <summary>
    /// Compared case-insensitively; a store of this type must also carry a gateway URL or
    /// validation fails with code 4005.
    /// </summary>
    private const string STORETYPE_GATEWAY = "AM_SERVER_TYPE_GATEWAY";

    // Release channel registry key
    private const string ChannelRegistryPath = @"SOFTWARE\Obrotro\Receiver";
    private const string ChannelValueName = "AppConfigChannelName";
    /// <summary>
    /// Matched with an ordinal, case-sensitive comparison, so any other casing or spelling resolves
    /// to the Current channel.
    /// </summary>
    private const string TestChannelName = "testrolloutchannel1";

    /// <summary>
    /// One shared instance serves every static call in this class.
    /// </summary>
    private static readonly CWAHelper cwaHelper = new CWAHelper();

    /// <summary>
    /// Every configuration is built with this same user ID, whatever userName the store holds.
    /// </summary>
    public const string FixedUserDisambiguationId = "cwa-user";

    public static string? GetFixedUserDisambiguationId()
    {
        return FixedUserDisambiguationId;
    }

    /// <summary>
    /// Gets the primary store configuration by reading all stores and finding the primary one.
    /// </summary>
    /// <param name="error">Error object if operation fails</param>
    /// <param name="logger">Logger delegate for operational tracing.</param>
    /// <returns>IGacsConfigurationCLI if primary store is found; null otherwise</returns>
    public static IGacsConfigurationCLI? GetPrimaryStoreConfiguration(out ICtxErrorCLI? error, ICtxUtilsLoggerDelegateCLI? logger = null)
    {
        error = null;

        try
        {
            var listOfStores = cwaHelper.GetAllStoreInfo();
            // IsPrimary is a string, so the match is against "True" ignoring case; with no list or
            // no match the store is null and validation reports code 4003.
            var primaryStore = listOfStores?.FirstOrDefault(s => string.Equals(s.IsPrimary, bool.TrueString, StringComparison.OrdinalIgnoreCase));

            // ValidateStoreData sets error on failure, so null is returned with that error already
            // in place.
            if (!ValidateStoreData(primaryStore, out error))
                return null;

            // Windows platform: no identity available here (registry reads are HKCU-relative).
            return CreateConfiguration(primaryStore!, out error, logger, null);
        }
        catch (Exception ex)
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.ConfigurationCreationFailed, $"Failed to get primary site configuration: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Gets store configuration by configUrl by reading all stores and finding matching one.
    /// </summary>
    /// <param name="configUrl">Store configUrl to search for</param>
    /// <param name="error">Error object if operation fails</param>
    /// <param name="logger">Logger delegate for operational tracing.</param>
    /// <returns>IGacsConfigurationCLI if store is found; null otherwise</returns>
    public static IGacsConfigurationCLI? GetConfigurationByUrl(string configUrl, out ICtxErrorCLI? error, ICtxUtilsLoggerDelegateCLI? logger = null)
    {
        error = null;

        if (string.IsNullOrWhiteSpace(configUrl))
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.InvalidSiteData, "configUrl cannot be null or empty");
            return null;
        }

        try
        {
            var listOfStores = cwaHelper.GetAllStoreInfo();
            // The URL match ignores case; only the first matching store is used when several share
            // a URL.
            var matchingStore = listOfStores?.FirstOrDefault(s => string.Equals(s.configUrl, configUrl, StringComparison.OrdinalIgnoreCase));

            if (!ValidateStoreData(matchingStore, out error))
                return null;

            // Windows platform: no identity available here (registry reads are HKCU-relative).
            return CreateConfiguration(matchingStore!, out error, logger, null);
        }
        catch (Exception ex)
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.ConfigurationCreationFailed, $"Failed to get configuration by URL: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Validates store data has all required fields
    /// </summary>
    private static bool ValidateStoreData(StoreInfo? store, out ICtxErrorCLI? error)
    {
        error = null;

        if (store == null)
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.SiteNotFoundForUrl, "Store not found.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(store.configUrl))
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.InvalidSiteData, "configUrl is required but empty");
            return false;
        }

        if (string.Equals(store.StoreType, STORETYPE_GATEWAY, StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(store.gatewayUrl))
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.GatewayUrlRequired,
                "GatewayUrl is required for AM_SERVER_TYPE_GATEWAY store type");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Creates GACS configuration object from store data using factory pattern
    /// </summary>
    private static IGacsConfigurationCLI? CreateConfiguration(StoreInfo store, out ICtxErrorCLI? error, ICtxUtilsLoggerDelegateCLI? logger = null, WindowsIdentity? identity = null)
    {
        error = null;

        try
        {
            string configUrl = store.configUrl!;
            // A blank gateway URL becomes null so it is neither logged as text nor parsed below.
            string? gatewayUrl = string.IsNullOrWhiteSpace(store.gatewayUrl) ? null : store.gatewayUrl;
            string? storeType = store.StoreType;
            string? userName = store.userName;

            // The user name is only logged; the user object below always uses the fixed ID.
            LogHelper.LogInfo(logger, $"CreateConfiguration: configUrl='{configUrl}', gatewayUrl='{(gatewayUrl ?? "<none>")}', storeType='{storeType}', userName='{userName}'"
                + (string.IsNullOrWhiteSpace(userName) ? " (empty — using fixed ID; root cause TBD)" : ""));

            // Create URL components from configUrl string
            UrlComponentsCLI? urlComps = null;
            if (UrlComponentsCLI.GetUrlComponentsFromUrlString(configUrl, ref urlComps) != UrlParseStatusCLI.kUrlParseStatusOK)
            {
                error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.InvalidSiteData, $"Failed to parse configUrl: {configUrl}");
                return null;
            }

            // Create gateway URL components if gateway URL is provided
            UrlComponentsCLI? gatewayUrlComps = null;
            // Gateway parsing is attempted only when a gateway URL exists; otherwise the gateway
            // components passed to the factory stay null.
            if (!string.IsNullOrWhiteSpace(gatewayUrl) && UrlComponentsCLI.GetUrlComponentsFromUrlString(gatewayUrl, ref gatewayUrlComps) != UrlParseStatusCLI.kUrlParseStatusOK)
            {
                error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.InvalidSiteData, $"Failed to parse gateway url: {gatewayUrl}");
                return null;
            }

            // Create GACS store using factory
            GacsStoreTypeCLI gacsStoreType;
            // Custom portal wins over cloud account when both flags are set; with neither set the
            // store is Explicit.
            if (store.isCustomPortal)
                gacsStoreType = GacsStoreTypeCLI.CustomPortal;
            else if (store.isCloudAccount)
                gacsStoreType = GacsStoreTypeCLI.CloudLogin;
            else
                gacsStoreType = GacsStoreTypeCLI.Explicit;

            IGacsStoreCLI gacsStore = GacsStoreFactoryCLI.CreateStore(
                gacsStoreType,
                urlComps,
                gatewayUrlComps,
                null // cookieURLString - not used on Windows
            );

            // Create GACS user with the fixed disambiguation ID.
            IGacsUserCLI gacsUser = GacsUserFactoryCLI.CreateUser(FixedUserDisambiguationId);

            // Create GACS configuration
            GacsEnvironmentCLI gacsEnv = ResolveGacsEnvironment(logger);
            // The identity is passed on only for the channel read; the environment read takes
            // none.
            GacsChannelCLI gacsChannel = ResolveGacsChannel(identity, logger);
            IGacsConfigurationCLI gacsConfig = GacsConfigurationFactoryCLI.CreateConfiguration(
                gacsEnv,
                gacsStore,
                gacsUser,
                gacsChannel
            );

            return gacsConfig;
        }
        catch (Exception ex)
        {
            // Any exception from parsing, the factories or registry access becomes error 4007
            // instead of escaping.
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.ConfigurationCreationFailed, $"Failed to create GACS configuration: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resolves the GACS environment based on available registry values.
    /// </summary>
    /// <returns>
    /// Calculated as follows:
    ///  AppConfigStagingEnabledFlag = false and DiscoveryRegion contains "usgovcloud" -> GacsEnvironmentCLI.USGov
    ///  AppConfigStagingEnabledFlag = true and DiscoveryRegion contains "usgovcloud" -> GacsEnvironmentCLI.TestUSGov
    ///  AppConfigStagingEnabledFlag = false and DiscoveryRegion != "usgovcloud" -> GacsEnvironmentCLI.Prod
    ///  AppConfigStagingEnabledFlag = true and DiscoveryRegion != "usgovcloud" -> GacsEnvironmentCLI.Test
    /// </returns>
    public static GacsEnvironmentCLI ResolveGacsEnvironment(ICtxUtilsLoggerDelegateCLI? logger = null)
    {
        bool testEnabled = RegistryUtils.IsAppConfigStagingEnabledInRegistry();
        bool usGovEnabled = RegistryUtils.IsUSGovDiscoveryRegionInRegistry();

        // Example: staging on with a US Gov region gives TestUSGov; both off gives Prod.
        GacsEnvironmentCLI result = usGovEnabled
            ? (testEnabled ? GacsEnvironmentCLI.TestUSGov : GacsEnvironmentCLI.USGov)
            : (testEnabled ? GacsEnvironmentCLI.Test : GacsEnvironmentCLI.Prod);

        LogHelper.LogInfo(logger, $"ResolveGacsEnvironment: staging={testEnabled}, usGov={usGovEnabled} -> {result}");
        return result;
    }

    /// <summary>
    /// Resolves the GACS backend channel from HKCU
    /// </summary>
    /// <returns>
    /// GacsChannelCLI.Test when AppConfigChannelName == "testrolloutchannel1", otherwise GacsChannelCLI.Current.
    /// Impersonates when <paramref name="identity"/> is provided; reads HKCU directly otherwise.
    /// </returns>
    public static GacsChannelCLI ResolveGacsChannel(WindowsIdentity? identity, ICtxUtilsLoggerDelegateCLI? logger = null)
    {
        string? channelValue = ReadChannelValue(identity, logger);
        var result = string.Equals(channelValue, TestChannelName, StringComparison.Ordinal)
            ? GacsChannelCLI.Test
            : GacsChannelCLI.Current;

        LogHelper.LogInfo(logger, $"ResolveGacsChannel: {ChannelValueName}='{channelValue ?? "<absent>"}' -> {result}");
        return result;
    }

    private static string? ReadChannelValue(WindowsIdentity? identity, ICtxUtilsLoggerDelegateCLI? logger)
    {
        try
        {
            // With an identity, HKCU is opened under that user's token; without one it is the
            // calling thread's own context.
            return identity != null
                ? WindowsIdentity.RunImpersonated(identity.AccessToken, () => ReadChannelValueCore(logger))
                : ReadChannelValueCore(logger);
        }
        catch (Exception ex)
        {
            // A failed read logs and yields null, which ResolveGacsChannel maps to Current.
            LogHelper.LogError(logger, $"ResolveGacsChannel: failed to read channel value: {ex.Message}");
            return null;
        }
    }

    private static string? ReadChannelValueCore(ICtxUtilsLoggerDelegateCLI? logger)
    {
        using (var hkcu = RegistryUtils.OpenCurrentUserHive(logger, "ResolveGacsChannel"))
        {
            if (hkcu == null) return null;

            using var channelKey = hkcu.OpenSubKey(ChannelRegistryPath);
            if (channelKey == null)
            {
                LogHelper.LogVerbose(logger, "ResolveGacsChannel: SOFTWARE\\Obrotro\\Receiver not found.");
                return null;
            }

            // A value that is not a string, such as a DWORD, yields null and so the Current
            // channel.
            return channelKey.GetValue(ChannelValueName) as string;
        }
    }

    /// <summary>
    /// Gets the current GACS store configuration
    /// </summary>
    /// <param name="error">Error object if operation fails</param>
    /// <param name="logger">Logger delegate for operational tracing.</param>
    /// <returns>IGacsConfigurationCLI if available; null otherwise</returns>
    public static IGacsConfigurationCLI? GetCurrentGacsStoreConfiguration(out ICtxErrorCLI? error, ICtxUtilsLoggerDelegateCLI? logger = null)
    {
        error = null;

        try
        {
            var storeInfo = cwaHelper.GetGacsStoreInfo();
            // A store without a service record ID counts as not configured (4009), checked before
            // general validation.
            if (string.IsNullOrWhiteSpace(storeInfo?.serviceRecordId))
            {
                error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.GacsStoreNotFound, "No GACS store is configured.");
                return null;
            }

            if (!ValidateStoreData(storeInfo, out error))
                return null;

            return CreateConfiguration(storeInfo!, out error, logger, null);
        }
        catch (Exception ex)
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.ConfigurationCreationFailed, $"Failed to get current GACS store configuration: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Gets the current GACS store configuration using impersonation (user-context identity)
    /// </summary>
    /// <param name="identity">User identity for impersonation</param>
    /// <param name="error">Error object if operation fails</param>
    /// <param name="logger">Logger delegate for operational tracing.</param>
    /// <returns>IGacsConfigurationCLI if available; null otherwise</returns>
    public static IGacsConfigurationCLI? GetCurrentGacsStoreConfiguration(WindowsIdentity identity, out ICtxErrorCLI? error, ICtxUtilsLoggerDelegateCLI? logger = null)
    {
        error = null;

        try
        {
            // A null identity falls back to the unimpersonated read, although the parameter is not
            // nullable.
            var storeInfo = identity != null
                ? ImpersonatedGacsConfigurationReader.ReadGacsStoreInfo(identity, logger)
                : cwaHelper.GetGacsStoreInfo();

            if (string.IsNullOrWhiteSpace(storeInfo?.serviceRecordId))
            {
                error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.GacsStoreNotFound, "No GACS store is configured.");
                return null;
            }

            if (!ValidateStoreData(storeInfo, out error))
                return null;

            // The identity goes on so the channel registry read is impersonated as well.
            return CreateConfiguration(storeInfo!, out error, logger, identity);
        }
        catch (Exception ex)
        {
            error = MakeError(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.ConfigurationCreationFailed, $"Failed to get current GACS store configuration (impersonated): {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Returns true if CWA has a native GACS store configured (GACSConfiguredStoreSRID exists in HKCU).
    /// </summary>
    public static bool IsNativeGacsStorePresent(WindowsIdentity userIdentity, ICtxUtilsLoggerDelegateCLI logger)
    {
        try
        {
            bool found;
            if (userIdentity != null)
            {
                found = WindowsIdentity.RunImpersonated(userIdentity.AccessToken, () =>
                {
                    using var hkcu = RegistryUtils.OpenCurrentUserHive(logger, "IsNativeGacsStorePresent");
                    if (hkcu == null) return false;
                    using var dazzleKey = hkcu.OpenSubKey(@"Software\Obrotro\Dazzle");
                    if (dazzleKey == null)
                    {
                        LogHelper.LogVerbose(logger, "IsNativeGacsStorePresent: registry key Software\\Obrotro\\Dazzle not found.");
                        return false;
                    }
                    // Only existence is checked; the value's type and content are ignored.
                    return dazzleKey.GetValue("GACSConfiguredStoreSRID") != null;
                });
            }
            else
            {
                using var hkcu = RegistryUtils.OpenCurrentUserHive(logger, "IsNativeGacsStorePresent");
                if (hkcu == null) return false;
                using var dazzleKey = hkcu.OpenSubKey(@"Software\Obrotro\Dazzle");
                if (dazzleKey == null)
                {
                    LogHelper.LogVerbose(logger, "IsNativeGacsStorePresent: registry key Software\\Obrotro\\Dazzle not found.");
                    return false;
                }
                found = dazzleKey.GetValue("GACSConfiguredStoreSRID") != null;
            }
            LogHelper.LogInfo(logger, $"IsNativeGacsStorePresent: GACSConfiguredStoreSRID {(found ? "found" : "not found")}.");
            return found;
        }
        catch (Exception ex)
        {
            LogHelper.LogError(logger, $"IsNativeGacsStorePresent: {ex.Message}");
            return false;
        }
    }

    private static ICtxErrorCLI MakeError(string domain, int code, string reason)
    {
        // The reason text is stored under the key "Reason" in the error's info dictionary.
        var errorInfo = new Dictionary<string, string>
        {
            { "Reason", reason }
        };
        return CtxErrorCLI.Create(domain, code, errorInfo);
    }
}
