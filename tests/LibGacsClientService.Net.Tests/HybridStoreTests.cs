/*
 * Exercises the hybrid JSON file under the local application data folder as a configuration
 * source: its read helper, the provider that reports and watches it, and how the shared service
 * uses it when no registry store is configured. Waits for file-change events are bounded to ten
 * seconds through BlockingCollection.TryTake, so a missing notification fails the test instead of
 * hanging it.
 */
using System.Collections.Concurrent;
using CtxGacs.CLI;
using CtxUtils.CLI;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class HybridStoreTests : CommonFlowTest
    {
        private static readonly string HybridFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "Receiver", "Storage", "cwa_gacs_metadata.json");

        /// <summary>
        /// Queues each new default handle so the test thread can block until the change callback
        /// fires.
        /// </summary>
        private sealed class Observer : IGacsConfigurationObserver
        {
            public readonly BlockingCollection<IGacsClientHandleCLI> Changes = new BlockingCollection<IGacsClientHandleCLI>();

            public void OnDefaultConfigurationDidChange(IGacsClientHandleCLI newHandle) => Changes.Add(newHandle);
            public void OnDocumentsSynced(IGacsClientHandleCLI handle) { }
        }

        private void WriteHybridFile(string host, string name)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HybridFile));
            // The file holds one service document whose App category has a single Name value, so
            // reading App/Name shows which file content is active.
            File.WriteAllText(HybridFile, Document(host, "{\"App\":{\"values\":{\"Name\":\"" + name + "\"}}}"));
        }

        [Fact]
        public void WithoutARegistryStoreTheHybridFileGivesTheDefaultHandleAndItsChangesRefreshIt()
        {
            SetCommonFlow(true);
            WriteHybridFile(Host, "hybrid");
            var service = InitShared();
            var observer = new Observer();
            ICtxErrorCLI error = null;

            Assert.Equal("hybrid", service.GetStringSetting("App", "Name", null).SettingValue.Value);
            var first = service.GetOrCreateDefaultHandle();
            Assert.True(service.AddDefaultConfigurationObserver(observer, ref error));

            // A new host, not only a new name, is written so the resulting configuration differs
            // and the observer should get a handle other than first.
            WriteHybridFile("changed-" + Host, "changed");
            Assert.True(observer.Changes.TryTake(out var changed, TimeSpan.FromSeconds(10)), "the file change was not seen");
            Assert.NotSame(first, changed);
            Assert.Equal("changed", service.GetStringSetting("App", "Name", null).SettingValue.Value);
        }

        [Fact]
        public void TheRegistryStoreWinsOverTheHybridFile()
        {
            // InitCommon configures a registry store and serves a document whose Name is store, so
            // reading store shows the file was not used.
            WriteHybridFile("hybrid-" + Host, "hybrid");
            var service = InitCommon();

            Assert.Equal("store", service.GetStringSetting("App", "Name", null).SettingValue.Value);
        }

        [Fact]
        public void TheHybridFileIsReadOnlyWhenItHasContent()
        {
            // Before the file is written the helper returns null, as it does for an empty file.
            Assert.Null(GacsHybridConfigurationHelper.ReadHybridGacsStoreJson(null, Logger));
            Directory.CreateDirectory(Path.GetDirectoryName(HybridFile));
            File.WriteAllText(HybridFile, "");
            Assert.Null(GacsHybridConfigurationHelper.ReadHybridGacsStoreJson(null, Logger));
            WriteHybridFile(Host, "hybrid");
            Assert.Equal(File.ReadAllText(HybridFile), GacsHybridConfigurationHelper.ReadHybridGacsStoreJson(null, Logger));
        }

        [Fact]
        public void TheProviderReportsTheActiveStoreAndItsChanges()
        {
            var provider = new ActiveCWAGacsConfigurationProvider(null, Logger);
            var changes = new BlockingCollection<bool>();
            provider.ConfigurationChanged += () => changes.Add(true);

            // With no file the provider reports no source; afterwards it reports HybridJson with
            // the file text unchanged.
            Assert.Equal(ActiveCWAGacsConfiguration.SourceKind.None, provider.GetActiveConfiguration().Kind);
            WriteHybridFile(Host, "hybrid");
            var active = provider.GetActiveConfiguration();
            Assert.Equal(ActiveCWAGacsConfiguration.SourceKind.HybridJson, active.Kind);
            Assert.Equal(File.ReadAllText(HybridFile), active.HybridJson);

            // Start is called twice to show a repeated start is accepted, and Dispose twice
            // likewise; only Start after Dispose throws.
            provider.Start();
            provider.Start();
            WriteHybridFile(Host, "changed");
            Assert.True(changes.TryTake(out _, TimeSpan.FromSeconds(10)), "the file change was not reported");

            provider.Stop();
            provider.Dispose();
            provider.Dispose();
            Assert.Throws<ObjectDisposedException>(() => provider.Start());
        }
    }
}
