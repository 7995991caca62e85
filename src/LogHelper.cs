/*
 * Lets library code log through an ICtxUtilsLoggerDelegateCLI by passing only the logger and a
 * message. The compiler fills the optional caller parameters at each call site, which is why they
 * have defaults and come last. Each method forwards to the delegate method of the same level.
 */
using System.Runtime.CompilerServices;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Hands a log line to the logger delegate with the caller's file, member and line. A null
    /// logger logs nothing.
    /// </summary>
    internal static class LogHelper
    {
        /// <summary>
        /// Passing fileName, functionName or line explicitly replaces the call-site values. A
        /// source line is positive, so the uint cast keeps it unchanged, and the default 0 stays 0.
        /// </summary>
        public static void LogInfo(ICtxUtilsLoggerDelegateCLI logger, string message, [CallerFilePath] string fileName = "", [CallerMemberName] string functionName = "", [CallerLineNumber] int line = 0)
            => logger?.LogInfo(fileName, functionName, message, (uint)line);

        public static void LogWarning(ICtxUtilsLoggerDelegateCLI logger, string message, [CallerFilePath] string fileName = "", [CallerMemberName] string functionName = "", [CallerLineNumber] int line = 0)
            => logger?.LogWarning(fileName, functionName, message, (uint)line);

        public static void LogError(ICtxUtilsLoggerDelegateCLI logger, string message, [CallerFilePath] string fileName = "", [CallerMemberName] string functionName = "", [CallerLineNumber] int line = 0)
            => logger?.LogError(fileName, functionName, message, (uint)line);

        public static void LogVerbose(ICtxUtilsLoggerDelegateCLI logger, string message, [CallerFilePath] string fileName = "", [CallerMemberName] string functionName = "", [CallerLineNumber] int line = 0)
            => logger?.LogVerbose(fileName, functionName, message, (uint)line);
    }
}
