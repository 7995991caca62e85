/*
 * Tests switching GacsClientService between its two backends. A change of the Common-flow registry
 * flag, or a call to ApplyBackendFlip, stops the old backend and builds a new one. It also raises
 * the static will-change and changed callbacks, bumps the static BackendGeneration, and replays
 * the user storage path onto the new backend. A factory that throws or returns null must leave the
 * backend, generation and callbacks untouched. Because the generation and callbacks are static,
 * each test reads the generation first and compares against it.
 */
using CtxUtils.CLI;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class BackendFlipTests : CommonFlowTest
    {
        /// <summary>Keeps every message, so a test can see what a backend did.</summary>
        private sealed class RecordingLogger : ICtxUtilsLoggerDelegateCLI
        {
            private readonly List<string> lines = new List<string>();

            public bool Saw(string text)
            {
                lock (lines)
                    return lines.Any(l => l.Contains(text));
            }

            private void Add(string message)
            {
                lock (lines)
                    lines.Add(message);
            }

            public void LogFatal(string fileName, string functionName, string message, uint lineNumber) => Add(message);
            public void LogError(string fileName, string functionName, string message, uint lineNumber) => Add(message);
            public void LogWarning(string fileName, string functionName, string message, uint lineNumber) => Add(message);
            public void LogInfo(string fileName, string functionName, string message, uint lineNumber) => Add(message);
            public void LogVerbose(string fileName, string functionName, string message, uint lineNumber) => Add(message);
            public void LogAOL(string fileName, string functionName, string message, uint lineNumber) => Add(message);
            public void Dispose() { }
        }

        [Fact]
        public void AFlipSwapsTheBackendNotifiesAndReplaysTheUserContext()
        {
            var logger = new RecordingLogger();
            var calls = new List<string>();
            // The will-change callback gets the kind of the backend being left; the changed
            // callback gets the kind of the new one.
            GacsClientService.SetOnGacsBackendWillChange(isCommon => calls.Add("will:" + isCommon));
            GacsClientService.SetOnGacsBackendChanged(isCommon => calls.Add("changed:" + isCommon));
            using var service = GacsClientService.CreateDetachedForTest(false, logger, SdkPath, true);
            service.SwitchUserContext("/tmp/gacs-user-storage");
            var generation = GacsClientService.BackendGeneration;

            // The registry asks for the Common flow.
            SetCommonFlow(true);
            service.OnFeatureFlagChanged();
            Assert.True(service.ActiveIsCommonForTest());
            Assert.Equal(new[] { "will:False", "changed:True" }, calls);
            Assert.Equal(generation + 1, GacsClientService.BackendGeneration);
            // The flag has not changed again, so a second notice must neither flip the backend nor
            // bump the generation.
            service.OnFeatureFlagChanged();
            Assert.Equal(generation + 1, GacsClientService.BackendGeneration);

            service.ApplyBackendFlip(false);
            Assert.False(service.ActiveIsCommonForTest());
            Assert.Equal(generation + 2, GacsClientService.BackendGeneration);
            // The old backend was stopped, and the storage path given to SwitchUserContext was set
            // again on the new one.
            Assert.True(logger.Saw("StopMonitors"));
            Assert.True(logger.Saw("Setting storage path to '/tmp/gacs-user-storage'"));
            Assert.Equal(new[] { "will:False", "changed:True", "will:True", "changed:False" }, calls);
        }

        [Fact]
        public void AFailingFactoryKeepsTheCurrentBackend()
        {
            var changed = 0;
            GacsClientService.SetOnGacsBackendChanged(_ => changed++);
            using var service = GacsClientService.CreateDetachedForTest(false, Logger, SdkPath, true);
            var backend = service.CurrentBackendForTest();
            var generation = GacsClientService.BackendGeneration;

            service.SetBackendFactoryForTest(_ => throw new InvalidOperationException("no daemon"));
            service.ApplyBackendFlip(true);
            // A factory that returns null must be treated as a failure, just like one that throws.
            service.SetBackendFactoryForTest(_ => null);
            service.ApplyBackendFlip(true);

            Assert.Same(backend, service.CurrentBackendForTest());
            Assert.Equal(generation, GacsClientService.BackendGeneration);
            Assert.Equal(0, changed);
        }
    }
}
