/*
 * Tests how AnalyticsSettingsHelper.IsAnalyticsEnabled decides each AnalyticsType, using registry
 * values, store documents and environment variables. When a service with a configured store is
 * passed, its GACS settings are expected to win over registry policies. Without one, the machine
 * and user CEIP values and the CEIP policy key decide. Sentry is expected to need CEIP, crash
 * reporting left on, and a time zone and locale outside the EU.
 */
using Microsoft.Win32;
using Xunit;
using static LibGacsClientService.Net.AnalyticsSettingsHelper;

namespace LibGacsClientService.Net.Tests
{
    public sealed class AnalyticsTests : CommonFlowTest
    {
        /// <summary>
        /// The CEIP policy key under HKLM, which the tests expect to take precedence over the plain
        /// machine and user CEIP values.
        /// </summary>
        private const string CeipPolicy = @"SOFTWARE\Policies\Obrotro\ICA Client\CEIP";

        [Fact]
        public void GacsSettingsDecideFirst()
        {
            SetCommonFlow(true);
            ConfigurationHelperTests.AddStore("Store1", "SR-1", StoreUrl, configured: true);
            WriteDocument(Host, "{\"ICA Client\":{\"values\":{\"CEIP\":{\"enable_CEIP\":true}}},\"thirdPartyServices\":{\"values\":{\"sendDataToThirdParty\":false}}}");
            // A machine policy that disables CEIP, so the test can show that the store's
            // enable_CEIP true still wins and that GoogleAnalytics follows sendDataToThirdParty
            // false.
            Set(Registry.LocalMachine, CeipPolicy, "Enable_CEIP", 0);
            var service = InitShared();

            Assert.True(IsAnalyticsEnabled(AnalyticsType.CEIP, service));
            Assert.False(IsAnalyticsEnabled(AnalyticsType.GoogleAnalytics, service));
            Assert.False(IsAnalyticsEnabled(AnalyticsType.ThirdPartyData, service));
            // With no service, no GACS settings are read, so the HKLM policy 0 written above
            // decides.
            Assert.False(IsAnalyticsEnabled(AnalyticsType.CEIP, null));
        }

        [Fact]
        public void RegistryPoliciesDecideWithoutASetting()
        {
            // Nothing has been written yet, so CEIP is expected to be off.
            Assert.False(IsAnalyticsEnabled(AnalyticsType.CEIP));

            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\ICA Client\CEIP", "Enable_CEIP", 1);
            Assert.True(IsAnalyticsEnabled(AnalyticsType.CEIP));
            Assert.True(IsAnalyticsEnabled(AnalyticsType.ThirdPartyData));
            // The user value 0 is expected to win over the machine value 1 set just before.
            Set(Registry.CurrentUser, @"Software\Obrotro\ICA Client\CEIP", "Enable_CEIP", 0);
            Assert.False(IsAnalyticsEnabled(AnalyticsType.CEIP));

            // A policy key decides alone, even without the value.
            Registry.LocalMachine.CreateSubKey(CeipPolicy).Dispose();
            Set(Registry.CurrentUser, @"Software\Obrotro\ICA Client\CEIP", "Enable_CEIP", 1);
            Assert.False(IsAnalyticsEnabled(AnalyticsType.CEIP));

            Set(Registry.LocalMachine, CeipPolicy, "Enable_CEIP", 1);
            // Third-party sending is disabled by policy, which turns off GoogleAnalytics even
            // though CEIP is on.
            Set(Registry.LocalMachine, @"SOFTWARE\Policies\Obrotro\ICA Client\Compliance\Disable3rdPartyData", "DisableSend", 1);
            Assert.True(IsAnalyticsEnabled(AnalyticsType.CEIP));
            Assert.False(IsAnalyticsEnabled(AnalyticsType.GoogleAnalytics));
        }

        [Fact]
        public void SentryAlsoNeedsCrashReportingAndARegionOutsideTheEu()
        {
            // These variables are process-wide, so their values (null for unset ones) are saved
            // and restored in finally; restoring null removes the variable again.
            var saved = new[] { "TZ", "LC_ALL", "LANG" }.ToDictionary(n => n, Environment.GetEnvironmentVariable);
            try
            {
                Environment.SetEnvironmentVariable("TZ", "America/New_York");
                Environment.SetEnvironmentVariable("LC_ALL", "en_US.UTF-8");
                Set(Registry.LocalMachine, CeipPolicy, "Enable_CEIP", 1);
                InitShared();

                Assert.True(IsAnalyticsEnabled(AnalyticsType.Sentry));

                // A German locale counts as EU even with a New York time zone.
                Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
                Assert.False(IsAnalyticsEnabled(AnalyticsType.Sentry));
                Environment.SetEnvironmentVariable("LC_ALL", "en_US.UTF-8");
                Environment.SetEnvironmentVariable("TZ", "Europe/Paris");
                Assert.False(IsAnalyticsEnabled(AnalyticsType.Sentry));
                Environment.SetEnvironmentVariable("TZ", "America/New_York");

                Set(Registry.CurrentUser, @"Software\Obrotro\Dazzle", "DisableCrashReporting", 1);
                Assert.False(IsAnalyticsEnabled(AnalyticsType.Sentry));
                // The test expects this machine value 0 to win over the user's 1 written above.
                Set(Registry.LocalMachine, @"Software\Obrotro\Dazzle", "DisableCrashReporting", 0);
                Assert.True(IsAnalyticsEnabled(AnalyticsType.Sentry));
            }
            finally
            {
                foreach (var variable in saved)
                    Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
        }
    }
}
