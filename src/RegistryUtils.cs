using CtxUtils.CLI;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Registry helpers shared by the service: opening the HKEY_CURRENT_USER hive of the calling thread
    /// (rather than relying on the process-global HKCU) and reading machine-wide configuration flags.
    /// </summary>
    internal static class RegistryUtils
    {
        /// <summary>Required access for the current-thread CURRENT_USER hive (STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY).</summary>
        private const int KEY_READ = 0x20019;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegOpenCurrentUser(int samDesired, out IntPtr phkResult);

        /// <summary>
        /// Opens the HKEY_CURRENT_USER hive for the calling thread as an owned .NET RegistryKey, wrapping the
        /// returned HKEY in a SafeRegistryHandle so it is released when the key is disposed. Returns null if
        /// RegOpenCurrentUser fails (e.g. no loaded user hive), logging the OS error via logger.
        /// </summary>
        internal static RegistryKey? OpenCurrentUserHive(ICtxUtilsLoggerDelegateCLI logger, string callerTag)
        {
            int status = RegOpenCurrentUser(KEY_READ, out IntPtr hkcu);
            // Both checks are needed because a zero handle with a success status must not be
            // wrapped.
            if (status != 0 || hkcu == IntPtr.Zero)
            {
                LogHelper.LogError(logger, $"{callerTag}: RegOpenCurrentUser failed (error {status}).");
                return null;
            }
            // ownsHandle true means disposing the RegistryKey closes the HKEY, so callers must
            // dispose it.
            return RegistryKey.FromHandle(new SafeRegistryHandle(hkcu, ownsHandle: true));
        }

        /// <summary>
        /// Registry-only gate for the common GACS library flow. Reads HKLM\SOFTWARE\Obrotro\GlobalAppConfig
        /// (64-bit view) only. No process-global state.
        /// </summary>
        internal static bool IsCommonGacsLibraryFlowEnabledInRegistry()
        {
            try
            {
                // The 64-bit view is forced so a 32-bit process reads the same value as a 64-bit
                // one.
                using (RegistryKey? hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey? remoteSettings = hklm.OpenSubKey(@"SOFTWARE\Obrotro\GlobalAppConfig"))
                {
                    object? raw = remoteSettings?.GetValue("EnableCommonGacsLibraryFlow");
                    // Only a DWORD counts; a string "1" or a QWORD leaves the flow disabled.
                    if (raw is int enabled)
                    {
                        return enabled != 0;
                    }
                }
            }
            catch
            {
                // Absent key/values are normal; fall through and report disabled.
            }

            return false;
        }

        /// <summary>Staging routing flag.</summary>
        internal static bool IsAppConfigStagingEnabledInRegistry()
        {
            try
            {
                // Unlike the common-flow check this uses the process's default view, so a 32-bit
                // process reads the redirected WOW6432Node key.
                using (RegistryKey? remoteSettings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\GlobalAppConfig"))
                {
                    object? raw = remoteSettings?.GetValue("EnableAppConfigStagingEnv");
                    // Flag is DWORD 1 to enable staging.
                    if (raw is int enabled)
                    {
                        // Exactly 1 enables staging; other nonzero DWORDs do not.
                        return enabled == 1;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private enum GacsDiscoveryRegion
        {
            Default,
            /// <summary>
            /// Enum.TryParse also accepts numeric strings, so "1" parses as USGOV and any numeric
            /// string parses.
            /// </summary>
            USGOV
        }

        /// <summary>
        /// Returns true when the policy GACSDiscoveryRegion is set to USGOV.
        /// Registry-only, HKLM, like IsCommonGacsLibraryFlowEnabledInRegistry.
        /// </summary>
        internal static bool IsUSGovDiscoveryRegionInRegistry()
        {
            try
            {
                using (RegistryKey? policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Obrotro\GlobalAppConfig"))
                {
                    if (policy != null)
                    {
                        string? value = policy.GetValue("GACSDiscoveryRegion") as string;
                        // Only REG_SZ values are considered; a DWORD reads as null and means the
                        // default region.
                        if (value != null && Enum.TryParse(value, ignoreCase: true, out GacsDiscoveryRegion region))
                        {
                            return region == GacsDiscoveryRegion.USGOV;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
