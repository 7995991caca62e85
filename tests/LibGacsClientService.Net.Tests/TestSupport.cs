using CtxGacs.CLI;
using CtxUtils.CLI;
using LibGacsClientService.Net;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibGacsClientService.Net.Tests
{
    /// <summary>The registry and the library's singleton are shared: every test runs in this one sequential collection.</summary>
    [CollectionDefinition(Name)]
    public sealed class RegistryCollection
    {
        public const string Name = "Registry and singleton";
    }

    /// <summary>
    /// Starts and ends each test with no Obrotro registry keys, no shared service and no files of
    /// its own; the registry keys a test writes are all below the roots removed here.
    /// </summary>
    [Collection(RegistryCollection.Name)]
    public abstract class RegistryTest : IDisposable
    {
        protected static readonly string SdkPath = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly ICtxUtilsLoggerDelegateCLI Logger = new GacsDefaultLoggerDelegate("Tests");
        private readonly List<string> paths = new List<string>();

        protected RegistryTest()
        {
            Clean();
        }

        public void Dispose()
        {
            Clean();
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else if (File.Exists(path))
                    File.Delete(path);
            }
        }

        private static void Clean()
        {
            GacsClientService.Shutdown();
            GacsClientService.SetOnGacsBackendWillChange(null);
            GacsClientService.SetOnGacsBackendChanged(null);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Obrotro", false);
        }

        /// <summary>Removes the file or folder when the test ends.</summary>
        protected string Track(string path)
        {
            paths.Add(path);
            return path;
        }

        protected static void Set(RegistryKey hive, string path, string name, object value)
        {
            using (var key = hive.CreateSubKey(path))
                key.SetValue(name, value);
        }

        protected static void SetCommonFlow(bool enabled) =>
            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\GlobalAppConfig", "EnableCommonGacsLibraryFlow", enabled ? 1 : 0);

        protected static GacsClientService InitShared()
        {
            GacsClientService.Init(Logger, SdkPath);
            return GacsClientService.SharedService();
        }

        /// <summary>Starts an async call and waits for the result its callback receives.</summary>
        protected static T Wait<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            start(result => done.TrySetResult(result));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(10)), "the callback did not arrive");
            return done.Task.Result;
        }
    }

    /// <summary>
    /// A Common-flow test: a service folder of its own for the daemon stand-in, and a store host no
    /// other test registers, since the daemon's configurations live as long as the process.
    /// </summary>
    public abstract class CommonFlowTest : RegistryTest
    {
        protected const string Settings =
            "{\"App\":{\"overridable\":true,\"values\":{\"Flag\":true,\"Count\":7,\"Name\":\"store\",\"Doc\":{\"on\":true,\"n\":42,\"s\":\"x\",\"o\":{\"a\":[1]}}}},"
            + "\"Locked\":{\"overridable\":false,\"values\":{\"Name\":\"locked\"}}}";

        protected readonly string Host = "s" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".example.com";
        protected readonly string ServiceDir;

        protected CommonFlowTest()
        {
            ServiceDir = Track(Path.Combine(Path.GetTempPath(), "gacs-service-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(ServiceDir);
            Environment.SetEnvironmentVariable("GACS_SERVICE_DIR", ServiceDir);
            Track(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro"));
        }

        protected string StoreUrl => $"https://{Host}/Store/";

        protected string Document(string host, string settings = Settings, string extra = "") =>
            $"{{\"name\":\"Name of {host}\",\"description\":\"About {host}\",\"url\":\"https://{host}/\",\"useForAppConfig\":true{extra},\"settings\":{settings}}}";

        protected void WriteDocument(string host, string settings = Settings, string extra = "") =>
            File.WriteAllText(Path.Combine(ServiceDir, host + ".json"), Document(host, settings, extra));

        /// <summary>The Common flow with this test's store configured in HKCU and its document served.</summary>
        protected GacsClientService InitCommon()
        {
            SetCommonFlow(true);
            ConfigurationHelperTests.AddStore("Store1", "SR-1", StoreUrl, configured: true);
            WriteDocument(Host);
            return InitShared();
        }

        protected static IGacsConfigurationCLI Configuration(string storeUrl)
        {
            CtxNetworking.CLI.UrlComponentsCLI url = null;
            CtxNetworking.CLI.UrlComponentsCLI.GetUrlComponentsFromUrlString(storeUrl, ref url);
            return GacsConfigurationFactoryCLI.CreateConfiguration(GacsEnvironmentCLI.Prod,
                GacsStoreFactoryCLI.CreateStore(GacsStoreTypeCLI.Explicit, url, null, null),
                GacsUserFactoryCLI.CreateUser("cwa-user"), GacsChannelCLI.Current);
        }

        protected static IGacsClientHandleCLI Add(GacsClientService service, string storeUrl)
        {
            var result = Wait<GacsGetHandleResultCLI>(done => service.AsyncAddConfigurationAndGetHandle(Configuration(storeUrl), r => done(r)));
            Assert.True(result.IsSuccess, result.Error?.ToString());
            return result.Handle;
        }
    }
}
