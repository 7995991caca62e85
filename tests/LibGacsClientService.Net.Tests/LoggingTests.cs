/*
 * Checks where the default logging goes: the console logger by stream and format, and, with no
 * logger given, a log file under local application data.
 */
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class LoggingTests : RegistryTest
    {
        [Fact]
        public void TheConsoleLoggerWritesErrorsToStandardErrorAndTheRestToStandardOutput()
        {
            var output = new StringWriter();
            var errors = new StringWriter();
            var (savedOut, savedError) = (Console.Out, Console.Error);
            // The console writers are swapped only inside try and restored in finally, so a
            // failing call cannot leave later tests writing into these StringWriters.
            try
            {
                Console.SetOut(output);
                Console.SetError(errors);
                var logger = new GacsDefaultLoggerDelegate("Unit");
                logger.LogInfo("File.cs", "Run", "started", 12);
                logger.LogError("File.cs", "Run", "failed", 13);
            }
            finally
            {
                Console.SetOut(savedOut);
                Console.SetError(savedError);
            }

            // Expected layout: bracketed timestamp with milliseconds, level, logger name, method,
            // then file:line and the message.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] \[INFO\] \[Unit\] \[Run\] File\.cs:12 - started", output.ToString());
            Assert.Contains("[ERROR] [Unit] [Run] File.cs:13 - failed", errors.ToString());
            Assert.DoesNotContain("failed", output.ToString());
        }

        [Fact]
        public void WithoutALoggerTheCommonLoggerIsUsed()
        {
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "Logs", "GacsClientService.log");
            // The Obrotro folder two levels above the log file is tracked, so the log this test
            // creates is deleted when it ends.
            Track(Path.GetDirectoryName(Path.GetDirectoryName(log)));

            GacsClientService.Init(null, SdkPath);

            Assert.Contains("GacsClientService::Init() completed.", File.ReadAllText(log));
        }
    }
}
