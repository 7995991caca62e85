using CtxUtils.CLI;
using System;
using Microsoft.Win32;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Provides methods to query feature flags.
    /// </summary>
    public static class FeatureFlagHelper
    {
        private const string FEATUREFLAG_REGKEY_GPO_PATH = "Software\\Policies\\Obrotro\\GlobalAppConfig";
        private const string FEATUREFLAG_REGKEY_INSTALLER_PATH = "Software\\Obrotro\\GlobalAppConfig";
        private const string FEATUREFLAG_REGVALUE_INSTALLER_NAME = "EnableGlobalAppConfigService";
        private const int FEATUREFLAG_SETTINGS_STATUS_SUCCESS = 0;
        private const int FEATUREFLAG_SETTINGS_STATUS_FAILURE = 1;

        /// <summary>
        /// Gets the specified feature flag.
        /// </summary>
        /// <param name="name">The name of the feature flag.</param>
        /// <param name="state">The state of the feature flag.</param>
        /// <returns>Returns <c>FEATUREFLAG_SETTINGS_STATUS_SUCCESS</c> if the operation is successful, otherwise returns <c>FEATUREFLAG_SETTINGS_STATUS_FAILURE</c>.</returns>
        public static int GetFeatureFlag(string name, ref bool state)
        {
            // A null or empty name fails without touching state, so the caller's value is left as
            // passed in.
            if (string.IsNullOrEmpty(name)) 
            { 
                return FEATUREFLAG_SETTINGS_STATUS_FAILURE;
            }

            // If the Config Manager feature flag is disabled, return failure (feature disabled)
            if (!IsConfigManagerEnabledInLaunchDarkly())
            {
                state = false;
                return FEATUREFLAG_SETTINGS_STATUS_FAILURE;
            }

            return GetFeatureFlagFromGPO(name, ref state);
        }

        /// <summary>
        /// Queries feature flags from GPO or registry.
        /// Priority: GPO registry → Installer registry → Default (true)
        /// </summary>
        private static int GetFeatureFlagFromGPO(string name, ref bool state)
        {
            // Repeats the name check so this method holds its own precondition when called
            // directly.
            if (string.IsNullOrEmpty(name)) 
            { 
                return FEATUREFLAG_SETTINGS_STATUS_FAILURE;
            }

            try
            {
                // First, check GPO settings
                using (var key = Registry.LocalMachine.OpenSubKey(FEATUREFLAG_REGKEY_GPO_PATH))
                {
                    if (key != null)
                    {
                        // The value name looked up is the flag name itself, under the policy key.
                        var value = key.GetValue(name);
                        
                        if (value != null)
                        {
                            // Any nonzero number means on; Convert.ToInt32 also accepts numeric
                            // strings, and a non-numeric value throws into the catch below.
                            state = Convert.ToInt32(value) != 0;
                            return FEATUREFLAG_SETTINGS_STATUS_SUCCESS;
                        }
                    }
                }

                // Fall back to installer registry value
                state = GetInstallerFeatureFlagValue();
                return FEATUREFLAG_SETTINGS_STATUS_SUCCESS;
            }
            catch (Exception)
            {
                // If the GPO query fails, use installer value as fallback
                state = GetInstallerFeatureFlagValue();
                return FEATUREFLAG_SETTINGS_STATUS_SUCCESS;
            }
        }

        /// <summary>
        /// Gets the installer feature flag value from registry.
        /// Checks HKCU first, then HKLM, then defaults to true.
        /// </summary>
        private static bool GetInstallerFeatureFlagValue()
        {
            // With no setting in either hive, or on any error, the flag is on.
            bool state = true; // Default value: true

            try
            {
                // Check HKCU first
                using (var key = Registry.CurrentUser.OpenSubKey(FEATUREFLAG_REGKEY_INSTALLER_PATH))
                {
                    if (key != null)
                    {
                        // Unlike the policy lookup, this value name is fixed and does not depend
                        // on the requested flag.
                        var value = key.GetValue(FEATUREFLAG_REGVALUE_INSTALLER_NAME);
                        if (value != null)
                        {
                            // The per-user value wins over the machine value when both exist.
                            state = Convert.ToInt32(value) != 0;
                            return state;
                        }
                    }
                }

                // Check HKLM if HKCU doesn't have the value
                using (var key = Registry.LocalMachine.OpenSubKey(FEATUREFLAG_REGKEY_INSTALLER_PATH))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(FEATUREFLAG_REGVALUE_INSTALLER_NAME);
                        if (value != null)
                        {
                            state = Convert.ToInt32(value) != 0;
                            return state;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently default to true on any error
            }

            // Default to true if not found in either HKCU or HKLM
            return state;
        }

        // Reads the config-manager feature flag.
        private static bool IsConfigManagerEnabledInLaunchDarkly()
        {
            bool state = false;
            // The flag key string is passed unchanged; the local state variable only receives the
            // output and is not read here.
            return Obrotro.FeatureFlagsWrapper.FeatureFlagHelper.isFeatureEnabled("rfwin21475cwaconfigmanagerenable", ref state);
        }
    }
}
