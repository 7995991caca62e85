/*
 * Checks the arguments, starts GacsClientService with a logger and the program's base directory,
 * and prints which flow is on. It then asks the shared service for the setting, or for one
 * attribute of it when a third argument is given. It prints the value or the error and exits with
 * 2 for bad usage, 0 for a value and 1 for an error.
 */
using CtxGacs.CLI;
using LibGacsClientService.Net;

// Reads one JSON setting (or one attribute of it) the way an app does:
// GacsExample <category> <key> [<attribute>]
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: GacsExample <category> <key> [<attribute>]");
    return 2;
}

GacsClientService.Init(new GacsDefaultLoggerDelegate("GacsExample"), AppDomain.CurrentDomain.BaseDirectory);
try
{
    Console.WriteLine("Flow: " + (GacsClientService.IsCommonGacsLibraryFlowEnabled ? "Common" : "Legacy"));
    var service = GacsClientService.SharedService();
    GacsGetSettingResultCLI<string> result = args.Length > 2
        ? service.GetJsonSettingAttribute(args[0], args[1], args[2], null)
        : service.GetJsonSetting(args[0], args[1], null);
    if (result.IsSuccess)
    {
        Console.WriteLine("Value: " + result.SettingValue.Value);
        return 0;
    }
    Console.WriteLine($"Error: {result.Error.Domain} {result.Error.Code}: {result.Error.Description}");
    return 1;
}
finally
{
    // Runs after Init on both returns and on any exception, so the service is always shut down.
    GacsClientService.Shutdown();
}
