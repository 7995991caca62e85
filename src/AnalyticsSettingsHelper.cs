/*
 * Decides whether an analytics vendor may collect data by chaining up to four gates: CEIP consent,
 * third-party data permission, a region check and a crash-reporting switch. The CEIP and
 * third-party gates first ask the GACS client service when one is passed, and fall back to
 * registry values when it is null, throws or reports failure. The region gate forces a one-time
 * lazy load of UtilityCpp.dll, located through the shared GACS service's SDK path or a registry
 * install path, and binds one export from it. The library handle and the bound delegate are
 * static, so every caller in the process shares them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Analytics/CEIP settings helper.
    ///
    /// Resolves whether an analytics vendor may collect data from GACS settings, policy and
    /// registry values, and the UtilityCpp.dll region check.
    /// </summary>
    public static class AnalyticsSettingsHelper
    {
        /// <summary>
        /// Supported analytics vendors for CWA GACS initialization.
        /// </summary> 
        public enum AnalyticsType
        {
            CEIP = 0,
            GoogleAnalytics,
            Sentry,
            ThirdPartyData
        }

        private const string ANALYTICS_REGKEY_CEIPPOLICYPATH = @"Policies\Obrotro\ICA Client\CEIP";
        private const string ANALYTICS_REGKEY_CWACEIPPATH = @"Obrotro\ICA Client\CEIP";
        private const string ANALYTICS_REGKEY_CWADAZZLEPATH = @"Obrotro\Dazzle";
        private const string ANALYTICS_REGKEY_THIRDPARTYCOMPLIANCEPATH = @"Policies\Obrotro\ICA Client\Compliance\Disable3rdPartyData";

        // Registry values
        private const string ANALYTICS_REGVALUE_DISABLECRASHREPORTING = "DisableCrashReporting";
        private const string ANALYTICS_REGVALUE_DISABLESEND = "DisableSend";
        private const string ANALYTICS_REGVALUE_ENABLECEIP = "Enable_CEIP";

        // Constants
        private const string REGISTRY_SOFTWARE_ROOT = @"Software\";

        // Native DLL imports for UtilityCpp
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        // Delegate type that matches the unmanaged export.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool IsCEIPLogCollectionAllowedDelegate();

        // Global static lazy instance - initializes once on first access
        private static readonly Lazy<bool> s_UtilityCppInitialized = new Lazy<bool>(() =>
        {
            // Runs LoadUtilityCppDll at most once per process under ExecutionAndPublication. The
            // returned true only marks that the attempt happened, so a run that finds no DLL is
            // not repeated, and later calls use whatever handle and delegate it left.
            LoadUtilityCppDll();
            return true;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        // DLL and function constants
        private const string UTILITYCPP_DLL_NAME = "UtilityCpp.dll";
        private const string ISCEIPLOGCOLLECTIONALLOWED_FUNCTION = "IsCEIPLogCollectionAllowed";
        private const string REGKEY_UTILITYCPP_INSTALLPATH = @"Software\Obrotro\Install\UtilityCpp";

        // UtilityCpp state
        private static IntPtr s_UtilityCppHandle = IntPtr.Zero;
        /// <summary>
        /// Stays null when neither the DLL nor its export is found. IsOutsideEUTimeZoneAndRegion
        /// then falls back to the public IsCeipLogCollectionAllowed delegate.
        /// </summary>
        private static IsCEIPLogCollectionAllowedDelegate s_IsCeipLogCollectionAllowedFunc = null;

        /// <summary>
        /// Delegate for custom implementation of IsCeipLogCollectionAllowed.
        /// Used when the UtilityCpp.dll implementation is unavailable or fails.
        /// </summary>
        public static Func<bool> IsCeipLogCollectionAllowed { get; set; }

        /// <summary>
        /// Determines whether an analytics vendor are allowed to log
        /// based on telemetry policies and localization settings.
        /// </summary>
        /// <param name="analyticsType">Specific analytics vendor type to check policy for.</param>
        /// <param name="gacsClientService">GACS client service used to read settings; may be null.</param>
        /// <returns>True if enabled, otherwise False.</returns>
        public static bool IsAnalyticsEnabled(AnalyticsType analyticsType, IGacsClientService gacsClientService = null)
        {
            // The && chains short-circuit from left to right. For Sentry, a false CEIP result
            // skips the third-party lookup, the native region call and the crash-reporting
            // registry read.
            switch (analyticsType)
            {
                case AnalyticsType.CEIP:
                    return IsCEIPEnabled(gacsClientService);
                case AnalyticsType.GoogleAnalytics:
                case AnalyticsType.ThirdPartyData:
                    return IsCEIPEnabled(gacsClientService) && IsThirdPartyDataSendEnabled(gacsClientService);
                case AnalyticsType.Sentry:
                    return IsCEIPEnabled(gacsClientService) && IsThirdPartyDataSendEnabled(gacsClientService)
                        && IsOutsideEUTimeZoneAndRegion() && IsSentryEnabled();
                default:
                    return true; // Default to true for unknown analytics types
            }
        }

        private static bool IsSentryEnabled()
        {
            object crashReportingDisabled = null;
            // A machine value takes precedence, and the user hive is read only when the machine
            // key or value is absent. For example, HKLM DisableCrashReporting=0 gives enabled even
            // if HKCU holds 1.
            using (RegistryKey cwaDazzleMachineRoot = Registry.LocalMachine.OpenSubKey(REGISTRY_SOFTWARE_ROOT + ANALYTICS_REGKEY_CWADAZZLEPATH))
            {
                if (cwaDazzleMachineRoot != null)
                {
                    crashReportingDisabled = cwaDazzleMachineRoot.GetValue(ANALYTICS_REGVALUE_DISABLECRASHREPORTING, crashReportingDisabled);
                }

                if (crashReportingDisabled == null)
                {
                    using (RegistryKey cwaDazzleLocation = Registry.CurrentUser.OpenSubKey(REGISTRY_SOFTWARE_ROOT + ANALYTICS_REGKEY_CWADAZZLEPATH))
                    {
                        if (cwaDazzleLocation != null)
                        {
                            crashReportingDisabled = cwaDazzleLocation.GetValue(ANALYTICS_REGVALUE_DISABLECRASHREPORTING, crashReportingDisabled);
                        }
                    }
                }
            }
            // Crash report enabled by default
            return Convert.ToBoolean(crashReportingDisabled) == false;
        }

        private static bool IsThirdPartyDataSendEnabled(IGacsClientService gacsClientService = null)
        {
            bool thirdPartyDataSendDisabled = false;

            // A successful GACS result is returned as is and overrides the registry. A null or
            // unsuccessful result, or an exception, falls through to the policy read below.
            if (IsConfigManagerEnabledInLD() && gacsClientService != null)
            {
                try
                {
                    var result = gacsClientService.GetBoolSetting("thirdPartyServices", "sendDataToThirdParty", null);
                    if (result != null && result.IsSuccess)
                    {
                        return result.SettingValue.Value;
                    }
                }
                catch (Exception)
                {
                    // Fall through to registry check
                }
            }

            // Only the machine policy is consulted. A missing key or value keeps the default
            // false, so sending is allowed. For example, DisableSend=1 sets the flag true and the
            // method returns false.
            using (RegistryKey lmPolicyPath = Registry.LocalMachine.OpenSubKey(REGISTRY_SOFTWARE_ROOT + ANALYTICS_REGKEY_THIRDPARTYCOMPLIANCEPATH))
            {
                if (lmPolicyPath != null)
                {
                    object value = lmPolicyPath.GetValue(ANALYTICS_REGVALUE_DISABLESEND);
                    if (value != null)
                    {
                        thirdPartyDataSendDisabled = Convert.ToBoolean(value);
                    }
                }
            }
            return !thirdPartyDataSendDisabled;
        }

        private static bool IsCEIPEnabled(IGacsClientService gacsClientService = null)
        {
            object ceipEnabled = null;

            // When the GACS lookup succeeds, its enable_CEIP attribute is the answer and no
            // registry key is read.
            if (IsConfigManagerEnabledInLD() && gacsClientService != null)
            {
                try
                {
                    var result = gacsClientService.GetBoolSettingAttribute("ICA Client", "CEIP", "enable_CEIP", null);
                    if (result != null && result.IsSuccess)
                    {
                        return result.SettingValue.Value;
                    }
                }
                catch (Exception)
                {
                    // Fall through to registry check
                }
            }

            // Read CEIP registry settings
            using (RegistryKey lmPolicyPath = Registry.LocalMachine.OpenSubKey(REGISTRY_SOFTWARE_ROOT + ANALYTICS_REGKEY_CEIPPOLICYPATH))
            {
                // If the machine policy key exists, it alone decides the result. A policy key
                // without an Enable_CEIP value leaves null, which becomes false, and the user
                // location is never read.
                if (lmPolicyPath != null)
                {
                    ceipEnabled = lmPolicyPath.GetValue(ANALYTICS_REGVALUE_ENABLECEIP, ceipEnabled);
                }
                else
                {
                    // If no policy is found, read from CEIP usermachine location
                    using (RegistryKey lmCeipLocation = Registry.LocalMachine.OpenSubKey(REGISTRY_SOFTWARE_ROOT + ANALYTICS_REGKEY_CWACEIPPATH))
                    {
                        if (lmCeipLocation != null)
                        {
                            ceipEnabled = lmCeipLocation.GetValue(ANALYTICS_REGVALUE_ENABLECEIP, ceipEnabled);
                        }

                        // If no machine or user policy is found, read from CEIP user location
                        if (ceipEnabled == null || Convert.ToBoolean(ceipEnabled))
                        {
                            using (RegistryKey ceipRootLocation = Registry.CurrentUser.OpenSubKey(REGISTRY_SOFTWARE_ROOT + ANALYTICS_REGKEY_CWACEIPPATH))
                            {
                                if (ceipRootLocation != null)
                                {
                                    // Passing ceipEnabled as the default keeps the machine value
                                    // when the user key exists but has no value.
                                    ceipEnabled = ceipRootLocation.GetValue(ANALYTICS_REGVALUE_ENABLECEIP, ceipEnabled);
                                }
                            }
                        }
                    }
                }
            }

            // An absent value everywhere converts null to false, so CEIP is off by default, unlike
            // crash reporting.
            return Convert.ToBoolean(ceipEnabled);
        }

        private static bool IsOutsideEUTimeZoneAndRegion()
        {
            // Ensures UtilityCpp is loaded
            _ = s_UtilityCppInitialized.Value;

            if (s_IsCeipLogCollectionAllowedFunc != null)
            {
                try
                {
                    // An exception from the native call is swallowed, and control moves on to the
                    // managed fallback delegate.
                    return s_IsCeipLogCollectionAllowedFunc();
                }
                catch (Exception)
                {
                    // Fall through to the custom implementation
                }
            }

            if (IsCeipLogCollectionAllowed != null)
            {
                return IsCeipLogCollectionAllowed();
            }

            // With neither the native export nor a fallback delegate, the check returns false,
            // which keeps Sentry disabled.
            return false;
        }

        private static void LoadUtilityCppDll()
        {
            string sdkInstallLocation = null;
            try
            {
                // Failure to reach the shared service or its SDK path is ignored, and the registry
                // path is then tried.
                var gacsService = GacsClientService.SharedService();
                if (gacsService != null)
                    sdkInstallLocation = gacsService.GetSdkPath();
            }
            catch (Exception)
            {
                // Fall back to the registry install path
            }

            if (!string.IsNullOrEmpty(sdkInstallLocation))
            {
                string utilityCppPath = Path.Combine(sdkInstallLocation, UTILITYCPP_DLL_NAME);
                s_UtilityCppHandle = LoadLibrary(utilityCppPath);
            }

            // The registry path is used only when no SDK path was available or loading from it
            // returned a null handle.
            if (s_UtilityCppHandle == IntPtr.Zero)
            {
                string utilityCppPath = GetDllPathFromRegistry(REGKEY_UTILITYCPP_INSTALLPATH);
                if (!string.IsNullOrEmpty(utilityCppPath))
                {
                    s_UtilityCppHandle = LoadLibrary(utilityCppPath);
                }
            }

            // The library stays loaded only when the export is found, because the bound delegate
            // points into it. A zero handle afterwards therefore always means no native function
            // is available.
            if (s_UtilityCppHandle != IntPtr.Zero)
            {
                IntPtr funcPtr = GetProcAddress(s_UtilityCppHandle, ISCEIPLOGCOLLECTIONALLOWED_FUNCTION);
                if (funcPtr != IntPtr.Zero)
                {
                    s_IsCeipLogCollectionAllowedFunc = (IsCEIPLogCollectionAllowedDelegate)Marshal.GetDelegateForFunctionPointer(
                        funcPtr, typeof(IsCEIPLogCollectionAllowedDelegate));
                }
                else
                {
                    // Function not found, free the library
                    FreeLibrary(s_UtilityCppHandle);
                    s_UtilityCppHandle = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Reads the "Path" value under the given HKLM key and passes it straight to LoadLibrary.
        /// It returns null when the key or value is missing or any registry exception occurs.
        /// </summary>
        private static string GetDllPathFromRegistry(string registryKey)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("Path");
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore registry errors
            }
            return null;
        }

        /// <summary>
        /// Returns true unconditionally, so both settings checks try the GACS service whenever one
        /// is supplied.
        /// </summary>
        private static bool IsConfigManagerEnabledInLD()
        {
            return true;
        }
    }
}
