/*
 * An RPC client delegate that agrees to every connection and logs each connect check and each
 * disconnect reason.
 */
using CtxIPC.CLI;
using CtxUtils.CLI;
using CtxGacs.CLI;
using CwaWindowsCommonLogger;

namespace LibGacsClientService.Net;
internal sealed class GacsRpcClientDelegateImpl : IGacsRpcClientDelegateCLI
{
    private readonly ICtxUtilsLoggerDelegateCLI _logger;

    public GacsRpcClientDelegateImpl(ICtxUtilsLoggerDelegateCLI? logger)
    {
        // When no logger is given, the shared GacsLoggerDelegate instance is used.
        _logger = logger ?? GacsLoggerDelegate.Instance;
    }
    public bool shouldConnectToServer(ConnectionInfoCLI connectionInfo)
    {
        LogHelper.LogInfo(_logger, "RPC delegate: shouldConnectToServer called");
        // Always true, because connectionInfo is not checked.
        return true;
    }

    public void onDisconnected(string reason)
    {
        LogHelper.LogInfo(_logger, "RPC delegate: onDisconnected - " + reason);
    }
}
