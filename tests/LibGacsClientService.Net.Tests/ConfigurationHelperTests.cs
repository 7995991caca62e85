/*
 * Tests GacsConfigurationHelper, which turns a store saved under the current user's Dazzle\Sites
 * key into a GACS configuration. It also resolves the GACS environment and channel from machine
 * registry values. AddStore writes a store the way the app does, and other test classes reuse it
 * to set up a configured store. Each failure case is expected to give a fixed numeric error code.
 */
using CtxGacs.CLI;
using CtxUtils.CLI;
using Microsoft.Win32;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class ConfigurationHelperTests : RegistryTest
    {
        private const string Sites = @"Software\Obrotro\Dazzle\Sites";

        /// <summary>
        /// Calling this again with the same storeId overwrites that store's values. When configured
        /// is true, srid is also recorded as GACSConfiguredStoreSRID, which marks the store the
        /// current configuration is built from.
        /// </summary>
        internal static void AddStore(string storeId, string srid, string configUrl, bool configured, string isPrimary = "False")
        {
            Set(Registry.CurrentUser, Sites + @"\" + storeId, "serviceRecordId", srid);
            Set(Registry.CurrentUser, Sites + @"\" + storeId, "configUrl", configUrl);
            Set(Registry.CurrentUser, Sites + @"\" + storeId, "IsPrimary", isPrimary);
            if (configured)
                Set(Registry.CurrentUser, @"Software\Obrotro\Dazzle", "GACSConfiguredStoreSRID", srid);
        }

        [Fact]
        public void TheConfiguredStoreBecomesAConfiguration()
        {
            AddStore("Store1", "SR-1", "https://store.example.com/Store/", configured: true);

            var configuration = GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(out var error, Logger);

            Assert.Null(error);
            Assert.Equal("https://store.example.com/Store/", configuration.StoreDetails.StoreUrlComponents.GetUrl());
            Assert.Null(configuration.StoreDetails.GatewayUrlComponents);
            Assert.Equal(GacsStoreTypeCLI.Explicit, configuration.StoreDetails.StoreType);
            // With nothing else in the registry, the user id is cwa-user, the environment is Prod
            // and the channel is Current.
            Assert.Equal("cwa-user", configuration.User.UserDisambiguationId);
            Assert.Equal(GacsEnvironmentCLI.Prod, configuration.Environment);
            Assert.Equal(GacsChannelCLI.Current, configuration.GacsChannel);
            Assert.False(GacsConfigurationHelper.IsNativeGacsStorePresent(null, Logger));
        }

        [Fact]
        public void StoresAreFoundByPrimaryFlagAndByUrl()
        {
            AddStore("Store1", "SR-1", "https://one.example.com/", configured: false);
            // IsPrimary is matched without regard to case, so "true" marks Store2 as the primary
            // store.
            AddStore("Store2", "SR-2", "https://two.example.com/", configured: false, isPrimary: "true");

            Assert.Equal("https://two.example.com/", GacsConfigurationHelper.GetPrimaryStoreConfiguration(out _, Logger).StoreDetails.StoreUrlComponents.GetUrl());
            // URL lookup ignores case in the scheme and host.
            Assert.Equal("https://one.example.com/", GacsConfigurationHelper.GetConfigurationByUrl("HTTPS://ONE.example.com/", out _, Logger).StoreDetails.StoreUrlComponents.GetUrl());
            Assert.Null(GacsConfigurationHelper.GetConfigurationByUrl("https://three.example.com/", out var error, Logger));
            Assert.Equal(4003, error.Code);
        }

        [Fact]
        public void StoreProblemsAreReportedWithTheirCodes()
        {
            // With no store at all the code is 4009; an empty or unparseable configUrl gives 4004.
            Assert.Null(GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(out var error));
            Assert.Equal(4009, error.Code);

            AddStore("Store1", "SR-1", "", configured: true);
            Assert.Null(GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(out error));
            Assert.Equal(4004, error.Code);

            AddStore("Store1", "SR-1", "not a url", configured: true);
            Assert.Null(GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(out error));
            Assert.Equal(4004, error.Code);

            AddStore("Store1", "SR-1", "https://store.example.com/", configured: true);
            // A gateway store type without a gatewayUrl fails with 4005.
            Set(Registry.CurrentUser, Sites + @"\Store1", "StoreType", "am_server_type_gateway");
            Assert.Null(GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(out error));
            Assert.Equal(4005, error.Code);
            Assert.Equal("Configuration", error.Domain);

            Set(Registry.CurrentUser, Sites + @"\Store1", "gatewayUrl", "https://gateway.example.com/");
            // A DWORD 1 counts as true, which makes the store a cloud login; the gateway URL now
            // fills GatewayUrlComponents.
            Set(Registry.CurrentUser, Sites + @"\Store1", "isCloudAccount", 1);
            var configuration = GacsConfigurationHelper.GetCurrentGacsStoreConfiguration(out error);
            Assert.Equal("https://gateway.example.com/", configuration.StoreDetails.GatewayUrlComponents.GetUrl());
            Assert.Equal(GacsStoreTypeCLI.CloudLogin, configuration.StoreDetails.StoreType);
        }

        [Fact]
        public void EnvironmentFollowsTheStagingFlagAndDiscoveryRegion()
        {
            // Only the value 1 selects staging; 2 still gives Prod.
            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\GlobalAppConfig", "EnableAppConfigStagingEnv", 2);
            Assert.Equal(GacsEnvironmentCLI.Prod, GacsConfigurationHelper.ResolveGacsEnvironment());

            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\GlobalAppConfig", "EnableAppConfigStagingEnv", 1);
            Assert.Equal(GacsEnvironmentCLI.Test, GacsConfigurationHelper.ResolveGacsEnvironment());

            // The policy discovery region combines with staging to give TestUSGov.
            Set(Registry.LocalMachine, @"SOFTWARE\Policies\Obrotro\GlobalAppConfig", "GACSDiscoveryRegion", "usgov");
            Assert.Equal(GacsEnvironmentCLI.TestUSGov, GacsConfigurationHelper.ResolveGacsEnvironment());

            // This removes the staging flag but keeps the policy key under SOFTWARE\Policies, so
            // only the region remains, giving USGov. The false argument keeps a missing key from
            // throwing.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro", false);
            Assert.Equal(GacsEnvironmentCLI.USGov, GacsConfigurationHelper.ResolveGacsEnvironment());
            Assert.Equal(GacsChannelCLI.Current, GacsConfigurationHelper.ResolveGacsChannel(null));
        }
    }
}
