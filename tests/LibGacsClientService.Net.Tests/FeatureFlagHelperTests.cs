/*
 * Checks how FeatureFlagHelper.GetFeatureFlag resolves one flag as registry values are added step
 * by step, reading both its status code and the bool it writes through ref.
 */
using Microsoft.Win32;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class FeatureFlagHelperTests : RegistryTest
    {
        [Fact]
        public void FlagComesFromPolicyThenInstallerThenDefaultBehindTheServiceGate()
        {
            bool state = true;
            // With no keys the call fails with 1 and still overwrites the caller's true with
            // false.
            Assert.Equal(1, FeatureFlagHelper.GetFeatureFlag("MyFlag", ref state));
            Assert.False(state);

            Set(Registry.CurrentUser, @"Software\Obrotro\FeatureFlags", "rfwin21475cwaconfigmanagerenable", 1);
            // Setting the per-user gate value to 1 makes the call succeed and report true with no
            // flag stored anywhere.
            Assert.Equal(0, FeatureFlagHelper.GetFeatureFlag("MyFlag", ref state));
            Assert.True(state);

            Set(Registry.LocalMachine, @"Software\Obrotro\GlobalAppConfig", "EnableGlobalAppConfigService", 1);
            Set(Registry.CurrentUser, @"Software\Obrotro\GlobalAppConfig", "EnableGlobalAppConfigService", 0);
            Assert.Equal(0, FeatureFlagHelper.GetFeatureFlag("MyFlag", ref state));
            Assert.False(state);

            Set(Registry.LocalMachine, @"Software\Policies\Obrotro\GlobalAppConfig", "MyFlag", 1);
            Assert.Equal(0, FeatureFlagHelper.GetFeatureFlag("MyFlag", ref state));
            Assert.True(state);

            state = false;
            Assert.Equal(1, FeatureFlagHelper.GetFeatureFlag("", ref state));
            Assert.False(state);
        }
    }
}
