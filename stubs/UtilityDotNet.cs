// Stand-in for the maker's UtilityDotNet assembly (CWAHelper, StoreInfo): reads the stores the
// app wrote under HKCU\Software\Obrotro\Dazzle\Sites, as src/ImpersonatedGacsConfigurationReader.cs does.
using Microsoft.Win32;

namespace UtilityDotNet
{
    public sealed class StoreInfo
    {
        public string StoreId { get; set; }
        public string serviceRecordId { get; set; }
        public string configUrl { get; set; }
        public string gatewayUrl { get; set; }
        public string StoreType { get; set; }
        public string userName { get; set; }
        public string IsPrimary { get; set; }
        public string FtuUrl { get; set; }
        public bool isCustomPortal { get; set; }
        public bool isCloudAccount { get; set; }
    }

    public sealed class CWAHelper
    {
        private const string DazzlePath = @"Software\Obrotro\Dazzle";
        private const string SitesPath = DazzlePath + @"\Sites";
        private const string FtuUrlPath = @"Software\Obrotro\Receiver\SR\FtuUrl";

        public List<StoreInfo> GetAllStoreInfo()
        {
            var stores = new List<StoreInfo>();
            using (var sites = Registry.CurrentUser.OpenSubKey(SitesPath))
            {
                if (sites == null)
                {
                    return stores;
                }
                foreach (var storeId in sites.GetSubKeyNames().OrderBy(n => n, StringComparer.Ordinal))
                {
                    using (var site = sites.OpenSubKey(storeId))
                    {
                        if (site != null)
                        {
                            stores.Add(ReadStore(storeId, site));
                        }
                    }
                }
            }
            return stores;
        }

        /// <summary>The store whose serviceRecordId is Dazzle\GACSConfiguredStoreSRID, else null.</summary>
        public StoreInfo GetGacsStoreInfo()
        {
            string srid;
            using (var dazzle = Registry.CurrentUser.OpenSubKey(DazzlePath))
            {
                srid = dazzle?.GetValue("GACSConfiguredStoreSRID") as string;
            }
            if (string.IsNullOrWhiteSpace(srid))
            {
                return null;
            }
            return GetAllStoreInfo().FirstOrDefault(s => string.Equals(s.serviceRecordId, srid, StringComparison.OrdinalIgnoreCase));
        }

        private static StoreInfo ReadStore(string storeId, RegistryKey site)
        {
            var store = new StoreInfo();
            foreach (var prop in typeof(StoreInfo).GetProperties())
            {
                var raw = site.GetValue(prop.Name);
                if (prop.PropertyType == typeof(string))
                {
                    prop.SetValue(store, raw as string);
                }
                else if (raw != null)
                {
                    prop.SetValue(store, raw is int flag ? flag != 0 : string.Equals(raw.ToString(), bool.TrueString, StringComparison.OrdinalIgnoreCase));
                }
            }
            store.StoreId = storeId;
            if (!string.IsNullOrEmpty(store.serviceRecordId))
            {
                using (var ftu = Registry.CurrentUser.OpenSubKey(FtuUrlPath + @"\" + store.serviceRecordId))
                {
                    store.FtuUrl = ftu?.GetValue("Addr") as string;
                }
            }
            return store;
        }
    }
}
