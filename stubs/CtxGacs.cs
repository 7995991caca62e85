// Stand-in for the maker's CtxGacs.CLI assembly: the data types, enums, results, callbacks and
// factories of the GACS client. The RPC client itself (the daemon stand-in) is in GacsDaemon.cs.
using CtxNetworking.CLI;
using CtxUtils.CLI;

namespace CtxGacs.CLI
{
    public enum GacsEnvironmentCLI { Prod, Test, USGov, TestUSGov }

    public enum GacsChannelCLI { Current, Test }

    public enum GacsStoreTypeCLI { Explicit, CustomPortal, CloudLogin }

    public enum GacsGetSettingDocumentTypeCLI { Document, ADMX_DICTIONARY }

    public enum GacsDocumentsSyncTypeCLI { Public, Private, All }

    /// <summary>JSON attribute status codes, numbered like GacsClientServiceError's 5001 to 5004.</summary>
    public enum StatusCodesCLI
    {
        JSON_PARSE_FAILED = 5001,
        ATTRIBUTE_NOT_FOUND = 5002,
        ATTRIBUTE_WRONG_TYPE = 5003,
        JSON_VALUE_INVALID = 5004
    }

    public static class CwaGacsCommonErrorCodes
    {
        public const string Domain = "CtxGacs";

        public enum CommonErrorCode
        {
            kInvalidParameters = 1,
            kInternalError = 2,
            kContextNotFound = 3,
            kNotFound = 4,
            kWrongType = 5,
            kParseError = 6
        }

        internal static CtxErrorCLI Error(CommonErrorCode code, string reason) =>
            new CtxErrorCLI(Domain, (int)code, new Dictionary<string, string> { { "Reason", reason } });
    }

    public interface IGacsClientHandleCLI
    {
        string HandleString { get; }
        bool IsValid { get; }
    }

    public interface IGacsUserCLI
    {
        string UserDisambiguationId { get; }
    }

    public interface IGacsStoreCLI
    {
        GacsStoreTypeCLI StoreType { get; }
        UrlComponentsCLI StoreUrlComponents { get; }
        UrlComponentsCLI GatewayUrlComponents { get; }
    }

    public interface IGacsConfigurationCLI
    {
        GacsEnvironmentCLI Environment { get; }
        GacsChannelCLI GacsChannel { get; }
        bool HasStoreDetails { get; }
        IGacsStoreCLI StoreDetails { get; }
        bool HasUser { get; }
        IGacsUserCLI User { get; }
    }

    public interface IGacsGetSettingOptionsCLI
    {
        GacsGetSettingDocumentTypeCLI DocumentType { get; }
    }

    /// <summary>Called after AsyncSyncDocuments has refreshed the documents of a handle it was added for.</summary>
    public interface IGacsSyncObserverCLI
    {
        void OnDocumentsSynced(IGacsClientHandleCLI handle);
    }

    public interface IGacsRpcClientDelegateCLI
    {
        bool shouldConnectToServer(CtxIPC.CLI.ConnectionInfoCLI connectionInfo);
        void onDisconnected(string reason);
    }

    public sealed class GacsMigrationUrlCLI
    {
        public string Url { get; set; }
    }

    public sealed class GacsMigrationUrlInfoCLI
    {
        public List<GacsMigrationUrlCLI> MigrationUrls { get; } = new List<GacsMigrationUrlCLI>();
    }

    public interface IGacsPublicDocumentResponseCLI
    {
        string Name { get; }
        string Description { get; }
        UrlComponentsCLI Url { get; }
        bool UseForAppConfig { get; }
        GacsMigrationUrlInfoCLI MigrationUrlInfo { get; }
    }

    public interface IGacsDiscoveryDocumentResponseCLI
    {
        List<IGacsStoreCLI> Stores { get; }
    }

    public sealed class GacsSettingValueCLI<T>
    {
        public GacsSettingValueCLI(T value, bool isExpired, bool isCacheHit, GacsGetSettingDocumentTypeCLI documentType)
        {
            Value = value;
            IsExpired = isExpired;
            IsCacheHit = isCacheHit;
            DocumentType = documentType;
        }

        public T Value { get; }
        public bool IsExpired { get; }
        public bool IsCacheHit { get; }
        public GacsGetSettingDocumentTypeCLI DocumentType { get; }
    }

    public class GacsGetSettingResultCLI<T>
    {
        protected GacsGetSettingResultCLI(GacsSettingValueCLI<T> value, ICtxErrorCLI error)
        {
            SettingValue = value;
            Error = error;
        }

        public bool IsSuccess => Error == null;
        public GacsSettingValueCLI<T> SettingValue { get; }
        public ICtxErrorCLI Error { get; }

        public static GacsGetSettingResultCLI<T> CreateSuccess(GacsSettingValueCLI<T> value) => new GacsGetSettingResultCLI<T>(value, null);
        public static GacsGetSettingResultCLI<T> CreateError(ICtxErrorCLI error) => new GacsGetSettingResultCLI<T>(null, error);
    }

    public sealed class GacsAreSettingsOverridableResultCLI : GacsGetSettingResultCLI<bool>
    {
        private GacsAreSettingsOverridableResultCLI(GacsSettingValueCLI<bool> value, ICtxErrorCLI error) : base(value, error) { }

        public static new GacsAreSettingsOverridableResultCLI CreateSuccess(GacsSettingValueCLI<bool> value) => new GacsAreSettingsOverridableResultCLI(value, null);
        public static new GacsAreSettingsOverridableResultCLI CreateError(ICtxErrorCLI error) => new GacsAreSettingsOverridableResultCLI(null, error);
    }

    public sealed class GacsGetHandleResultCLI
    {
        private GacsGetHandleResultCLI(IGacsClientHandleCLI handle, ICtxErrorCLI error)
        {
            Handle = handle;
            Error = error;
        }

        public bool IsSuccess => Error == null;
        public IGacsClientHandleCLI Handle { get; }
        public ICtxErrorCLI Error { get; }

        public static GacsGetHandleResultCLI CreateSuccess(IGacsClientHandleCLI handle) => new GacsGetHandleResultCLI(handle, null);
        public static GacsGetHandleResultCLI CreateError(ICtxErrorCLI error) => new GacsGetHandleResultCLI(null, error);
    }

    public sealed class GacsGetDocumentResultCLI<T> where T : class
    {
        private GacsGetDocumentResultCLI(T document, ICtxErrorCLI error)
        {
            Document = document;
            Error = error;
        }

        public bool IsSuccess => Error == null;
        public T Document { get; }
        public ICtxErrorCLI Error { get; }

        public static GacsGetDocumentResultCLI<T> CreateSuccess(T document) => new GacsGetDocumentResultCLI<T>(document, null);
        public static GacsGetDocumentResultCLI<T> CreateError(ICtxErrorCLI error) => new GacsGetDocumentResultCLI<T>(null, error);
    }

    /// <summary>What first-time discovery answers: a provisional handle and the discovery document.</summary>
    public sealed class GacsFetchDiscoveryDocumentResultCLI
    {
        internal GacsFetchDiscoveryDocumentResultCLI(IGacsClientHandleCLI handle, IGacsDiscoveryDocumentResponseCLI document, ICtxErrorCLI error)
        {
            Handle = handle;
            Document = document;
            Error = error;
        }

        public bool IsSuccess => Error == null;
        public IGacsClientHandleCLI Handle { get; }
        public IGacsDiscoveryDocumentResponseCLI Document { get; }
        public ICtxErrorCLI Error { get; }
    }

    public delegate void GacsConfigurationCallbackCLI(GacsGetHandleResultCLI result);
    public delegate void GacsFetchDiscoveryDocumentCallbackCLI(GacsFetchDiscoveryDocumentResultCLI result);
    public delegate void GacsFetchPublicDocumentCallbackCLI(GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> result);
    public delegate void GacsSyncDocumentsCallbackCLI(GacsGetHandleResultCLI result);

    public static class GacsGetSettingOptionsFactoryCLI
    {
        /// <summary>Options that ask for the given document type; the stand-in never expires a value.</summary>
        public static IGacsGetSettingOptionsCLI ReturnExpiredOnExpiryOption(GacsGetSettingDocumentTypeCLI documentType) => new Options(documentType);

        private sealed class Options : IGacsGetSettingOptionsCLI
        {
            public Options(GacsGetSettingDocumentTypeCLI documentType)
            {
                DocumentType = documentType;
            }

            public GacsGetSettingDocumentTypeCLI DocumentType { get; }
        }
    }

    public static class GacsStoreFactoryCLI
    {
        public static IGacsStoreCLI CreateStore(GacsStoreTypeCLI storeType, UrlComponentsCLI storeUrl, UrlComponentsCLI gatewayUrl, string cookieUrlString) =>
            new Store(storeType, storeUrl, gatewayUrl);

        internal sealed class Store : IGacsStoreCLI
        {
            public Store(GacsStoreTypeCLI storeType, UrlComponentsCLI storeUrl, UrlComponentsCLI gatewayUrl)
            {
                StoreType = storeType;
                StoreUrlComponents = storeUrl;
                GatewayUrlComponents = gatewayUrl;
            }

            public GacsStoreTypeCLI StoreType { get; }
            public UrlComponentsCLI StoreUrlComponents { get; }
            public UrlComponentsCLI GatewayUrlComponents { get; }
        }
    }

    public static class GacsUserFactoryCLI
    {
        public static IGacsUserCLI CreateUser(string userDisambiguationId) => new User(userDisambiguationId);

        private sealed class User : IGacsUserCLI
        {
            public User(string id)
            {
                UserDisambiguationId = id;
            }

            public string UserDisambiguationId { get; }
        }
    }

    public static class GacsConfigurationFactoryCLI
    {
        public static IGacsConfigurationCLI CreateConfiguration(GacsEnvironmentCLI environment, IGacsStoreCLI store, IGacsUserCLI user, GacsChannelCLI channel) =>
            new Configuration(environment, store, user, channel);

        private sealed class Configuration : IGacsConfigurationCLI
        {
            public Configuration(GacsEnvironmentCLI environment, IGacsStoreCLI store, IGacsUserCLI user, GacsChannelCLI channel)
            {
                Environment = environment;
                StoreDetails = store;
                User = user;
                GacsChannel = channel;
            }

            public GacsEnvironmentCLI Environment { get; }
            public GacsChannelCLI GacsChannel { get; }
            public bool HasStoreDetails => StoreDetails != null;
            public IGacsStoreCLI StoreDetails { get; }
            public bool HasUser => User != null;
            public IGacsUserCLI User { get; }
        }
    }
}
