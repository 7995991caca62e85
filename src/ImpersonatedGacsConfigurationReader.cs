using CtxUtils.CLI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using UtilityDotNet;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Reads the GACS store configuration directly from the impersonated user's HKCU registry hive,
    /// bypassing StoreManager fields that may not be populated when accessed from the SYSTEM context.
    /// </summary>
    internal static class ImpersonatedGacsConfigurationReader
    {
        private const string DazzleRegistryPath      = @"SOFTWARE\Obrotro\Dazzle";
        private const string DazzleSitesPath         = @"SOFTWARE\Obrotro\Dazzle\Sites";
        private const string GacsStoreSrIdValue      = "GACSConfiguredStoreSRID";
        private const string ServiceRecordIdValue    = "serviceRecordId";
        private const string FtuUrlRegistryPath      = @"SOFTWARE\Obrotro\Receiver\SR\FtuUrl";
        private const string FtuUrlAddrValue         = "Addr";

        /// <summary>
        /// Reads the GACS store info for the given Windows identity.
        /// When identity is <c>null</c> the current process identity is used, which already
        /// represents the correct user. When a non-null identity is supplied the method uses
        /// <see cref="WindowsIdentity.RunImpersonated{T}"/> so registry access goes through
        /// the impersonated user's HKCU hive.
        /// </summary>
        public static StoreInfo ReadGacsStoreInfo(WindowsIdentity identity, ICtxUtilsLoggerDelegateCLI logger)
        {
            try
            {
                if (identity != null)
                {
                    // The whole read runs under the user's token, so the current-user hive opened
                    // inside resolves to that user rather than to the service account.
                    return WindowsIdentity.RunImpersonated(
                        identity.AccessToken,
                        () => ReadGacsStoreInfoCore(logger));
                }
                // With no identity the read uses whatever account the process runs as.
                return ReadGacsStoreInfoCore(logger);
            }
            catch (Exception e)
            {
                LogHelper.LogError(logger, "ImpersonatedGacsConfigurationReader: unexpected exception: " + e.Message);
                return null;
            }
        }

        private static StoreInfo ReadGacsStoreInfoCore(ICtxUtilsLoggerDelegateCLI logger)
        {
            // The hive is opened through the helper and disposed here, so every subkey below is
            // read from this one handle.
            using (RegistryKey hkcu = RegistryUtils.OpenCurrentUserHive(logger, nameof(ImpersonatedGacsConfigurationReader)))
            {
                if (hkcu == null)
                {
                    LogHelper.LogError(logger, "ImpersonatedGacsConfigurationReader: failed to open current-user hive.");
                    return null;
                }

                string gacsSrId;
                using (RegistryKey dazzle = hkcu.OpenSubKey(DazzleRegistryPath))
                {
                    if (dazzle == null)
                    {
                        LogHelper.LogVerbose(logger, "ImpersonatedGacsConfigurationReader: Dazzle key not found.");
                        return null;
                    }
                    gacsSrId = dazzle.GetValue(GacsStoreSrIdValue) as string;
                }

                // A blank or whitespace SRID is treated the same as a missing value, and no site
                // lookup is attempted.
                if (string.IsNullOrWhiteSpace(gacsSrId))
                {
                    LogHelper.LogVerbose(logger, "ImpersonatedGacsConfigurationReader: GACSConfiguredStoreSRID not set.");
                    return null;
                }

                return ReadStoreInfoForServiceRecordId(hkcu, gacsSrId, logger);
            }
        }

        private static StoreInfo ReadStoreInfoForServiceRecordId(RegistryKey hkcu, string serviceRecordId, ICtxUtilsLoggerDelegateCLI logger)
        {
            using (RegistryKey sitesKey = hkcu.OpenSubKey(DazzleSitesPath))
            {
                if (sitesKey == null)
                {
                    LogHelper.LogVerbose(logger, "ImpersonatedGacsConfigurationReader: Dazzle\\Sites key not found.");
                    return null;
                }

                // Enumerate only the string-typed properties so we can map registry values directly.
                List<System.Reflection.PropertyInfo> stringProps = typeof(StoreInfo)
                    .GetProperties()
                    .Where(p => p.CanWrite && p.PropertyType == typeof(string))
                    .ToList();

                // The first site whose serviceRecordId matches, ignoring case, wins, so duplicate
                // entries after it are never read.
                foreach (string subKeyName in sitesKey.GetSubKeyNames())
                {
                    using (RegistryKey storeKey = sitesKey.OpenSubKey(subKeyName))
                    {
                        // A subkey that cannot be opened, for example one removed during
                        // enumeration, is skipped rather than ending the search.
                        if (storeKey == null) continue;

                        if (!serviceRecordId.Equals(
                                storeKey.GetValue(ServiceRecordIdValue) as string,
                                StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Build a StoreInfo using reflection so every string property of the
                        // type is populated automatically — no hardcoded per-field reads.
                        var storeInfo = new StoreInfo();
                        foreach (System.Reflection.PropertyInfo prop in stringProps)
                        {
                            // A missing value or one that is not a string leaves that property
                            // null instead of failing the read.
                            prop.SetValue(storeInfo, storeKey.GetValue(prop.Name) as string);
                        }

                        // StoreId and FtuUrl are populated from the registry key name and the
                        // FtuUrl hive respectively, so they are handled outside the generic loop.
                        storeInfo.StoreId = subKeyName;
                        // StoreId and FtuUrl are written after the loop, so any same-named values
                        // under the site key are overwritten here.
                        storeInfo.FtuUrl  = ReadFtuUrl(hkcu, serviceRecordId);

                        LogHelper.LogInfo(logger,
                            $"ImpersonatedGacsConfigurationReader: resolved GACS store '{subKeyName}' (configUrl='{storeInfo.configUrl}').");
                        return storeInfo;
                    }
                }

                LogHelper.LogWarning(logger, "ImpersonatedGacsConfigurationReader: no Dazzle\\Sites entry matched the GACS SRID.");
                return null;
            }
        }

        private static string ReadFtuUrl(RegistryKey hkcu, string serviceRecordId)
        {
            // The FtuUrl key is keyed by the SRID from the Dazzle key, so the Addr value is read
            // from the FtuUrl subkey named after that SRID.
            using (RegistryKey ftuKey = hkcu.OpenSubKey(FtuUrlRegistryPath + @"\" + serviceRecordId))
            {
                // A missing FtuUrl key or Addr value yields null without failing the whole store
                // lookup.
                return ftuKey?.GetValue(FtuUrlAddrValue) as string;
            }
        }
    }
}
