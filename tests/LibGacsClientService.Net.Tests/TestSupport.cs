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
    }
}
