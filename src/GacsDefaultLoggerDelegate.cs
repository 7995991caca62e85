/*
 * A console logger for callers that supply none. Each of the six level methods passes its level
 * tag to WriteLog, which builds one line from a millisecond local timestamp, the level, the logger
 * name, the function and the file:line, then writes FATAL and ERROR lines to standard error and
 * every other level to standard output.
 */
using System;
using CtxUtils.CLI;

namespace LibGacsClientService.Net;

/// <summary>
/// Default console logger delegate used when a caller does not supply one.
/// Writes to <see cref="Console"/> in the current-user context.
/// </summary>
public sealed class GacsDefaultLoggerDelegate : ICtxUtilsLoggerDelegateCLI
{
    private readonly string loggerName;

    public GacsDefaultLoggerDelegate(string name = "GacsClientService")
    {
        // An explicit null argument gets the same default name as leaving the argument out.
        loggerName = name ?? "GacsClientService";
    }

    public void LogFatal(string fileName, string functionName, string message, uint lineNumber)
        => WriteLog("FATAL", fileName, functionName, message, lineNumber);

    public void LogError(string fileName, string functionName, string message, uint lineNumber)
        => WriteLog("ERROR", fileName, functionName, message, lineNumber);

    public void LogWarning(string fileName, string functionName, string message, uint lineNumber)
        => WriteLog("WARNING", fileName, functionName, message, lineNumber);

    public void LogInfo(string fileName, string functionName, string message, uint lineNumber)
        => WriteLog("INFO", fileName, functionName, message, lineNumber);

    public void LogVerbose(string fileName, string functionName, string message, uint lineNumber)
        => WriteLog("VERBOSE", fileName, functionName, message, lineNumber);

    public void LogAOL(string fileName, string functionName, string message, uint lineNumber)
        => WriteLog("AOL", fileName, functionName, message, lineNumber);

    private void WriteLog(string level, string fileName, string functionName, string message, uint lineNumber)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // When fileName is null or empty, the line number is dropped as well, because both only
        // appear together as "file:line".
        string location = !string.IsNullOrEmpty(fileName) ? $"{fileName}:{lineNumber}" : "";
        string func = !string.IsNullOrEmpty(functionName) ? $"[{functionName}]" : "";
        // Empty parts are not removed, so a message with no function or file reads "[timestamp]
        // [INFO] [GacsClientService]   - message", with the spaces left in.
        string line = $"[{timestamp}] [{level}] [{loggerName}] {func} {location} - {message}";

        // An ordinal string comparison against the literal tags passed in by the level methods
        // above.
        if (level == "FATAL" || level == "ERROR")
            Console.Error.WriteLine(line);
        else
            Console.WriteLine(line);
    }

    /// <summary>
    /// Nothing is held that needs releasing, because each line is written straight to the console.
    /// </summary>
    public void Dispose() { }
}
