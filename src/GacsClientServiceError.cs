/*
 * Defines error domain names, numeric error codes and helpers that build CtxErrorCLI values with a
 * single "Reason" entry. Codes are grouped in thousands by area: 1xxx overridability, 2xxx
 * registry and user overrides, 3xxx legacy, argument and RPC, 4xxx sites and configuration, 5xxx
 * JSON.
 */
using System.Collections.Generic;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    internal static class GacsClientServiceError
    {
        public const string ErrorDomainGacs = "CtxGacs";
        public const string ErrorDomainService = "LibGacsClientService.Net";
        public const string ErrorDomainLegacy = "LibGacsClientService.Net.Legacy";
        public const string ErrorDomainUserOverrideStorage = "LibGacsClientService.Net.Registry";
        public const string ErrorDomainConfiguration = "Configuration";
        public const string ErrorKeyReason = "Reason";

        public const int UserOverrideInvalidParameter = 2101;
        public const int UserOverrideNotFound = 2102;
        public const int UserOverrideAccessDenied = 2103;
        public const int UserOverrideInvalidValue = 2104;
        public const int UserOverrideRegistryError = 2105;

        public const int SettingsNotOverridable = 1001;
        public const int OverridabilityCheckFailed = 1002;
        public const int InvalidOverridabilityResult = 1003;
        public const int RegistryAccessError = 2001;
        public const int LegacySettingsError = 3001;
        public const int InvalidArgument = 3101;
        public const int RpcClientNotAvailable = 3501;
        public const int AsyncOperationTimedOut = 3502;

        public const int NoSitesFound = 4001;
        public const int PrimarySiteNotFound = 4002;
        public const int SiteNotFoundForUrl = 4003;
        public const int InvalidSiteData = 4004;
        public const int GatewayUrlRequired = 4005;
        public const int InvalidStoreType = 4006;
        public const int ConfigurationCreationFailed = 4007;
        public const int DefaultHandleNotAvailable = 4008;
        public const int GacsStoreNotFound = 4009;

        public const int JsonParseError = 5001;
        public const int JsonAttributeNotFound = 5002;
        public const int JsonAttributeTypeMismatch = 5003;
        public const int JsonEmptyValue = 5004;

        public static bool IsLibraryError(int code)
        {
            // Library codes span 0 to 99. For example, 42 is a library error, while 2101 is not.
            return code >= 0 && code < 100;
        }

        public static bool IsServiceError(int code)
        {
            // Every code defined above is at least 1000 and counts as a service error. Codes from
            // 100 to 999 are neither a library error nor a service error.
            return code >= 1000;
        }
    }

    internal static class GacsClientServiceErrorHelper
    {
        public static CtxErrorCLI MakeError(string domain, int code, string reason)
        {
            // The reason text is stored under the "Reason" key, which is the error's only
            // dictionary entry.
            return new CtxErrorCLI(domain, code, new Dictionary<string, string> { { GacsClientServiceError.ErrorKeyReason, reason } });
        }

        public static CtxErrorCLI MakeDefaultHandleError(string exceptionMessage = null)
        {
            // For example, "timeout" gives the reason "Failed to get default handle: timeout" in
            // the Configuration domain with code 4008. Null or empty input leaves the reason
            // without a suffix.
            string reason = "Failed to get default handle";
            if (!string.IsNullOrEmpty(exceptionMessage))
            {
                reason += ": " + exceptionMessage;
            }
            return new CtxErrorCLI(GacsClientServiceError.ErrorDomainConfiguration, GacsClientServiceError.DefaultHandleNotAvailable, new Dictionary<string, string> { { GacsClientServiceError.ErrorKeyReason, reason } });
        }
    }
}
