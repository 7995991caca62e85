/*
 * Checks the singleton rules of GacsClientService, what Init, SharedService and Shutdown do in
 * turn, and that the Common-flow switch follows a DWORD registry value.
 */
using LibGacsClientService.Net;
using Microsoft.Win32;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class LifecycleTests : RegistryTest
    {
        [Fact]
        public void InitSharedServiceAndShutdownFollowTheSingletonRules()
        {
            // Before any Init there is no shared instance, and asking for one throws.
            Assert.Throws<InvalidOperationException>(() => GacsClientService.SharedService());

            var service = InitShared();
            Assert.False(GacsClientService.IsCommonGacsLibraryFlowEnabled);
            Assert.Same(service, GacsClientService.SharedService());

            // A repeated Init keeps the first instance.
            GacsClientService.Init(Logger, "/no/such/folder");
            Assert.Same(service, GacsClientService.SharedService());
            // The SDK path of the first Init is kept, not the folder passed to the ignored call.
            Assert.Equal(SdkPath, service.GetSdkPath());

            GacsClientService.Shutdown();
            Assert.Throws<InvalidOperationException>(() => GacsClientService.SharedService());
            // Shutdown disposes the instance the caller still holds, and a second Shutdown does
            // not throw.
            Assert.Throws<ObjectDisposedException>(() => service.GetBoolSetting("Category", "Key", null));
            GacsClientService.Shutdown();

            Assert.Equal("cwa-user", GacsClientService.GetFixedUserDisambiguationId());
            Assert.Equal("CtxGacsRpc", GacsClientService.GetGacsPipeName());
        }

        [Fact]
        public void OnlyADwordFlagSelectsTheCommonFlow()
        {
            // A string value of 1 is ignored; the property reflects the registry at each read, so
            // the DWORD writes below take effect without a new Init.
            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\GlobalAppConfig", "EnableCommonGacsLibraryFlow", "1");
            Assert.False(GacsClientService.IsCommonGacsLibraryFlowEnabled);

            SetCommonFlow(true);
            Assert.True(GacsClientService.IsCommonGacsLibraryFlowEnabled);

            SetCommonFlow(false);
            Assert.False(GacsClientService.IsCommonGacsLibraryFlowEnabled);
        }
    }
}
