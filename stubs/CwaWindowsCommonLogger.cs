// Stand-in for the app's common logger (CwaWindowsCommonLogger): appends one line per call to
// <LocalApplicationData>/Obrotro/Logs/GacsClientService.log.
using CtxUtils.CLI;

namespace CwaWindowsCommonLogger
{
    public sealed class GacsLoggerDelegate : ICtxUtilsLoggerDelegateCLI
    {
        private static readonly object fileLock = new object();

        public static GacsLoggerDelegate Instance { get; } = new GacsLoggerDelegate();

        private GacsLoggerDelegate() { }

        public void LogFatal(string fileName, string functionName, string message, uint lineNumber) => Write("FATAL", fileName, functionName, message, lineNumber);
        public void LogError(string fileName, string functionName, string message, uint lineNumber) => Write("ERROR", fileName, functionName, message, lineNumber);
        public void LogWarning(string fileName, string functionName, string message, uint lineNumber) => Write("WARNING", fileName, functionName, message, lineNumber);
        public void LogInfo(string fileName, string functionName, string message, uint lineNumber) => Write("INFO", fileName, functionName, message, lineNumber);
        public void LogVerbose(string fileName, string functionName, string message, uint lineNumber) => Write("VERBOSE", fileName, functionName, message, lineNumber);
        public void LogAOL(string fileName, string functionName, string message, uint lineNumber) => Write("AOL", fileName, functionName, message, lineNumber);

        private static void Write(string level, string fileName, string functionName, string message, uint lineNumber)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "Logs");
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {fileName}:{lineNumber} {functionName} - {message}{Environment.NewLine}";
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "GacsClientService.log"), line);
                }
            }
            catch (IOException)
            {
                // Logging never fails the caller.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void Dispose() { }
    }
}
