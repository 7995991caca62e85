/*
 * Finds the per-user JSON metadata file under the user's local application data folder and returns
 * its raw text, or null if the folder can't be resolved, the file is missing or empty, or the read
 * fails. The content is not parsed or checked.
 */
using System;
using System.IO;
using System.Security.Principal;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    public static class GacsHybridConfigurationHelper
    {
        private const string HYBRID_GACS_FILE_NAME = "cwa_gacs_metadata.json";

        /// <summary>
        /// Reads the hybrid GACS store JSON written by CWA to LOCALAPPDATA.
        /// </summary>
        public static string? ReadHybridGacsStoreJson(WindowsIdentity userIdentity, ICtxUtilsLoggerDelegateCLI logger)
        {
            var localAppData = KnownFolderHelper.GetLocalAppData(userIdentity, logger);
            if (string.IsNullOrEmpty(localAppData))
            {
                LogHelper.LogError(logger, "ReadHybridGacsStoreJson: failed to resolve LOCALAPPDATA.");
                return null;
            }

            // For example, this gives
            // <LocalAppData>\Obrotro\Receiver\Storage\cwa_gacs_metadata.json, the same folder and
            // file name that HybridGacsFileMonitor watches.
            var filePath = Path.Combine(localAppData, "Obrotro", "Receiver", "Storage", HYBRID_GACS_FILE_NAME);

            try
            {
                // A missing file is normal here, so it is logged as info and not as an error.
                if (!File.Exists(filePath))
                {
                    LogHelper.LogInfo(logger, $"ReadHybridGacsStoreJson: {HYBRID_GACS_FILE_NAME} not found.");
                    return null;
                }

                // The read runs in the caller's own security context, because only the folder
                // lookup is given the identity.
                var json = File.ReadAllText(filePath);
                // Text that holds only whitespace is still returned, because only null or empty
                // text counts as empty.
                if (string.IsNullOrEmpty(json))
                {
                    LogHelper.LogInfo(logger, $"ReadHybridGacsStoreJson: {HYBRID_GACS_FILE_NAME} is empty.");
                    return null;
                }

                LogHelper.LogInfo(logger, $"ReadHybridGacsStoreJson: successfully read {json.Length} chars from {HYBRID_GACS_FILE_NAME}.");
                return json;
            }
            catch (Exception ex)
            {
                // Any I/O or access failure also gives null, so callers can't tell it apart from a
                // missing file except through the log.
                LogHelper.LogError(logger, $"ReadHybridGacsStoreJson: error reading {HYBRID_GACS_FILE_NAME}: {ex.Message}");
                return null;
            }
        }
    }
}
