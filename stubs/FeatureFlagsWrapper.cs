// Stand-in for the remote feature-flag service wrapper (Obrotro.FeatureFlagsWrapper): flags are
// DWORD values under HKCU\Software\Obrotro\FeatureFlags.
using Microsoft.Win32;

namespace Obrotro.FeatureFlagsWrapper
{
    public static class FeatureFlagHelper
    {
        private const string FeatureFlagsPath = @"Software\Obrotro\FeatureFlags";

        /// <summary>True, with state set, when the flag exists and is non-zero.</summary>
        public static bool isFeatureEnabled(string key, ref bool state)
        {
            if (!TryGetFlag(key, out var value))
            {
                return false;
            }
            state = value;
            return value;
        }

        /// <summary>Whether the service has the flag at all, and its value.</summary>
        public static bool TryGetFlag(string key, out bool value)
        {
            value = false;
            using (var flags = Registry.CurrentUser.OpenSubKey(FeatureFlagsPath))
            {
                if (!(flags?.GetValue(key) is int raw))
                {
                    return false;
                }
                value = raw != 0;
                return true;
            }
        }
    }
}
