/*
 * Tests the handle-based configuration API of GacsClientService in the Common flow. It covers
 * discovering a store by e-mail domain, fetching its public document and finalizing a handle;
 * adding, finding and removing configurations, including hybrid ones built from JSON; and reading
 * documents and workspace details. It also covers syncing and observers. Asynchronous calls are
 * turned into results through Wait. Observer notifications are collected in blocking queues so the
 * test thread can wait for them.
 */
using System.Collections.Concurrent;
using CtxGacs.CLI;
using CtxUtils.CLI;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class ConfigurationServiceTests : CommonFlowTest
    {
        /// <summary>
        /// Queues each notification so the test thread can wait for it with Next.
        /// </summary>
        private sealed class Observer : IGacsConfigurationObserver
        {
            public readonly BlockingCollection<IGacsClientHandleCLI> Changes = new BlockingCollection<IGacsClientHandleCLI>();
            public readonly BlockingCollection<IGacsClientHandleCLI> Syncs = new BlockingCollection<IGacsClientHandleCLI>();

            public void OnDefaultConfigurationDidChange(IGacsClientHandleCLI newHandle) => Changes.Add(newHandle);
            public void OnDocumentsSynced(IGacsClientHandleCLI handle) => Syncs.Add(handle);
        }

        private static T Next<T>(BlockingCollection<T> items)
        {
            // Waits at most ten seconds, so a notification that never arrives fails the test
            // instead of hanging it.
            Assert.True(items.TryTake(out var item, TimeSpan.FromSeconds(10)), "no notification arrived");
            return item;
        }

        [Fact]
        public void FirstTimeUseDiscoversFetchesAndFinalizesAStore()
        {
            var service = InitCommon();
            // A document for an unrelated domain, so discovery must pick out Host's store alone.
            WriteDocument("unrelated.example.org");

            // Discovery is keyed by the e-mail's domain. The headers dictionary may be empty here,
            // and the last call below passes null.
            var discovery = Wait<GacsFetchDiscoveryDocumentResultCLI>(done => service.AsyncFetchDiscoveryDocument("someone@" + Host, GacsEnvironmentCLI.Prod, new Dictionary<string, string>(), r => done(r)));
            var store = Assert.Single(discovery.Document.Stores);
            Assert.Equal($"https://{Host}/", store.StoreUrlComponents.GetUrl());

            var document = Wait<GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI>>(done => service.AsyncFetchPublicDocument(discovery.Handle, store, GacsChannelCLI.Current, new Dictionary<string, string>(), r => done(r)));
            Assert.Equal("Name of " + Host, document.Document.Name);

            // The handle becomes usable for reads only after it is finalized with a user.
            var finalized = Wait<GacsGetHandleResultCLI>(done => service.AsyncFinalizeConfigurationAndGetHandle(discovery.Handle, store, GacsUserFactoryCLI.CreateUser("cwa-user"), r => done(r)));
            Assert.True(finalized.Handle.IsValid);
            Assert.Equal("store", service.GetStringSetting(finalized.Handle, "App", "Name", null).SettingValue.Value);

            // A domain with no document fails discovery.
            var unknown = Wait<GacsFetchDiscoveryDocumentResultCLI>(done => service.AsyncFetchDiscoveryDocument("someone@nowhere.test", GacsEnvironmentCLI.Prod, null, r => done(r)));
            Assert.False(unknown.IsSuccess);
        }

        [Fact]
        public void ConfigurationsAreAddedFoundAndRemoved()
        {
            var service = InitCommon();
            var handle = Add(service, StoreUrl);
            ICtxErrorCLI error = null;

            // Adding the same store URL again returns the existing handle rather than a second
            // one.
            Assert.Same(handle, Add(service, StoreUrl));
            Assert.Same(handle, service.GetHandleForConfiguration(Configuration(StoreUrl)).Handle);

            var hybridHost = "hybrid-" + Host;
            // A hybrid configuration comes from a JSON document rather than a registered store;
            // Document builds one for hybridHost.
            var hybrid = Wait<GacsGetHandleResultCLI>(done => service.AsyncAddHybridConfigurationFromJsonAndGetHandle(
                Document(hybridHost, "{\"App\":{\"values\":{\"Name\":\"hybrid\"}}}"), GacsUserFactoryCLI.CreateUser("cwa-user"),
                GacsChannelCLI.Current, GacsEnvironmentCLI.Prod, new Dictionary<string, string>(), r => done(r)));
            Assert.Equal("hybrid", service.GetStringSetting(hybrid.Handle, "App", "Name", null).SettingValue.Value);

            Assert.True(service.RemoveGacsConfiguration(handle, ref error));
            Assert.False(service.GetHandleForConfiguration(Configuration(StoreUrl)).IsSuccess);
            // A second removal finds no context and reports kContextNotFound.
            Assert.False(service.RemoveGacsConfiguration(handle, ref error));
            Assert.Equal((int)CwaGacsCommonErrorCodes.CommonErrorCode.kContextNotFound, error.Code);

            // A hybrid configuration keeps data in a folder named after its host under
            // LocalApplicationData\Obrotro\GacsRpc, and RemoveAndDeleteGacsConfiguration deletes
            // that folder too.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "GacsRpc");
            Assert.Contains(Directory.GetDirectories(folder, "*", SearchOption.AllDirectories), d => d.Contains(hybridHost));
            Assert.True(service.RemoveAndDeleteGacsConfiguration(hybrid.Handle, ref error));
            Assert.DoesNotContain(Directory.GetDirectories(folder, "*", SearchOption.AllDirectories), d => d.Contains(hybridHost));
        }

        [Fact]
        public void ConfigurationsFailForUnknownStoresAndBadPayloads()
        {
            var service = InitCommon();

            // A URL with no store document is reported as kNotFound.
            var unknown = Wait<GacsGetHandleResultCLI>(done => service.AsyncAddConfigurationAndGetHandle(Configuration("https://unknown.example.net/"), r => done(r)));
            Assert.Equal((int)CwaGacsCommonErrorCodes.CommonErrorCode.kNotFound, unknown.Error.Code);
            // Both malformed JSON and JSON without a URL must fail.
            foreach (var payload in new[] { "{not json", "{\"name\":\"no url\"}" })
            {
                var bad = Wait<GacsGetHandleResultCLI>(done => service.AsyncAddHybridConfigurationFromJsonAndGetHandle(
                    payload, GacsUserFactoryCLI.CreateUser("cwa-user"), GacsChannelCLI.Current, GacsEnvironmentCLI.Prod, null, r => done(r)));
                Assert.False(bad.IsSuccess);
            }
        }

        [Fact]
        public void DocumentsAndWorkspaceInfoComeFromTheStoresDocuments()
        {
            var service = InitCommon();
            WriteDocument(Host, extra: ",\"migrationUrls\":[\"https://new.example.com/\"]");
            // A private document for Host, whose Name takes the place of the public document's
            // Name.
            File.WriteAllText(Path.Combine(ServiceDir, Host + ".private.json"), "{\"settings\":{\"App\":{\"values\":{\"Name\":\"private\"}}}}");
            // A second store under eu.Host, which discovery for Host also lists, hence the count
            // of 2.
            WriteDocument("eu." + Host);
            var handle = Add(service, StoreUrl);
            ICtxErrorCLI error = null;

            Assert.Equal(2, service.GetDiscoveryDocument(handle).Document.Stores.Count);
            Assert.Equal("About " + Host, service.GetPublicDocument(handle).Document.Description);
            Assert.Equal("private", service.GetStringSetting(handle, "App", "Name", null).SettingValue.Value);
            // Configured and available are separate checks, and all four hold while both documents
            // exist.
            Assert.True(service.IsPublicSettingsConfigured(handle, ref error));
            Assert.True(service.IsPrivateSettingsConfigured(handle, ref error));
            Assert.True(service.IsPublicSettingsAvailable(handle, ref error));
            Assert.True(service.IsPrivateSettingsAvailable(handle, ref error));

            Assert.Equal("https://new.example.com/", service.GetMigrationUrl(handle));
            Assert.True(service.GetWorkspaceUseForAppConfig(handle));
            Assert.Equal("Name of " + Host, service.GetWorkspaceName(handle));
            Assert.Equal("About " + Host, service.GetWorkspaceDescription(handle));
            Assert.Equal($"https://{Host}/", service.GetWorkspaceUrlString(handle));

            // A sync reads the service again, then tells the handle's observers.
            var observer = new Observer();
            Assert.True(service.AddConfigurationObserver(handle, observer, ref error));
            // Drops the private document and rewrites the public one without migrationUrls, so the
            // sync should show both changes.
            File.Delete(Path.Combine(ServiceDir, Host + ".private.json"));
            WriteDocument(Host);
            var synced = Wait<GacsGetHandleResultCLI>(done => service.AsyncSyncDocuments(handle, GacsDocumentsSyncTypeCLI.All, r => done(r)));
            Assert.True(synced.IsSuccess);
            // The observer hears of the sync with the same handle object.
            Assert.Same(handle, Next(observer.Syncs));
            Assert.Equal("store", service.GetStringSetting(handle, "App", "Name", null).SettingValue.Value);
            Assert.False(service.IsPrivateSettingsConfigured(handle, ref error));
            Assert.Null(service.GetMigrationUrl(handle));

            Assert.True(service.RemoveGacsConfiguration(handle, ref error));
            Assert.False(service.IsPublicSettingsAvailable(handle, ref error));
            // Workspace getters on a removed handle give an empty string, not null.
            Assert.Equal("", service.GetWorkspaceName(handle));
        }

        [Fact]
        public void ObserversHearOfDefaultHandleChanges()
        {
            var service = InitCommon();
            var handle = service.GetOrCreateDefaultHandle();
            var observer = new Observer();
            var watcher = new Observer();
            ICtxErrorCLI error = null;

            // One observer follows whatever the default handle is; the other watches this handle
            // only. Both hear when the default moves away from it.
            Assert.True(service.AddDefaultConfigurationObserver(observer, ref error));
            Assert.True(service.AddConfigurationObserver(handle, watcher, ref error));

            var otherHost = "other-" + Host;
            WriteDocument(otherHost);
            var other = Add(service, $"https://{otherHost}/");
            service.SetDefaultHandle(other);
            Assert.Same(other, Next(observer.Changes));
            Assert.Same(other, Next(watcher.Changes));
            Assert.True(service.RemoveConfigurationObserver(handle, watcher, ref error));

            // The default observer moved to the new handle and hears of its syncs.
            Wait<GacsGetHandleResultCLI>(done => service.AsyncSyncDocuments(other, GacsDocumentsSyncTypeCLI.Public, r => done(r)));
            Assert.Same(other, Next(observer.Syncs));

            // A refresh that rebuilds a different handle is announced too.
            Assert.True(service.RemoveGacsConfiguration(handle, ref error));
            // ContextRetry finds the configured store's handle gone, so it builds a new one and
            // announces it to the default observers.
            service.RefreshDefaultHandle(GacsClientService.RefreshTrigger.ContextRetry, false);
            var rebuilt = Next(observer.Changes);
            Assert.True(rebuilt.IsValid);
            Assert.Same(rebuilt, service.GetOrCreateDefaultHandle());

            Assert.True(service.RemoveDefaultConfigurationObserver(observer, ref error));
        }

        [Fact]
        public void ObserverMistakesAreReported()
        {
            var service = InitCommon();
            var handle = Add(service, StoreUrl);
            ICtxErrorCLI error = null;

            // A null observer is refused with kInvalidParameters, in this library's own domain.
            Assert.False(service.AddConfigurationObserver(handle, null, ref error));
            Assert.Equal((int)CwaGacsCommonErrorCodes.CommonErrorCode.kInvalidParameters, error.Code);
            Assert.Equal("LibGacsClientService.Net", error.Domain);
            // Removing an observer that was never added is also invalid.
            Assert.False(service.RemoveDefaultConfigurationObserver(new Observer(), ref error));
            Assert.Equal((int)CwaGacsCommonErrorCodes.CommonErrorCode.kInvalidParameters, error.Code);
            Assert.False(service.RemoveConfigurationObserver(handle, new Observer(), ref error));
        }
    }
}
