// Stand-in for the GACS daemon and its cloud service, reached through CtxGacs.CLI's RPC client
// (GacsRpcFactoryCLI.CreateClient). It runs in-process: the daemon's state is process-wide and per
// user. The cloud service is a folder of JSON documents, $GACS_SERVICE_DIR (default
// <LocalApplicationData>/Obrotro/GacsService): <host>.json is the public document of the store whose
// URL has that host, <host>.private.json the optional private settings. Registering a configuration
// copies its documents to <LocalApplicationData>/Obrotro/GacsRpc/<user>/<configuration>/.
using System.Text.Json;
using CtxIPC.CLI;
using CtxNetworking.CLI;
using CtxUtils.CLI;
using static CtxGacs.CLI.CwaGacsCommonErrorCodes;

namespace CtxGacs.CLI
{
    public interface IGacsRpcClientCLI
    {
        void AsyncAddConfigurationAndGetHandle(IGacsConfigurationCLI configuration, GacsConfigurationCallbackCLI callback);
        void AsyncAddHybridConfigurationFromJsonAndGetHandle(string jsonPayload, IGacsUserCLI user, GacsChannelCLI channel, GacsEnvironmentCLI environment, Dictionary<string, string> httpHeaders, GacsConfigurationCallbackCLI callback);
        void AsyncFetchDiscoveryDocument(string userInput, GacsEnvironmentCLI environment, Dictionary<string, string> httpHeaders, GacsFetchDiscoveryDocumentCallbackCLI callback);
        void AsyncFetchPublicDocument(IGacsClientHandleCLI handle, IGacsStoreCLI store, GacsChannelCLI channel, Dictionary<string, string> httpHeaders, GacsFetchPublicDocumentCallbackCLI callback);
        void AsyncFinalizeConfigurationAndGetHandle(IGacsClientHandleCLI handle, IGacsStoreCLI store, IGacsUserCLI user, GacsConfigurationCallbackCLI callback);
        GacsGetHandleResultCLI GetHandleForConfiguration(IGacsConfigurationCLI configuration);
        bool RemoveGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);
        bool RemoveAndDeleteGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);
        GacsGetSettingResultCLI<bool> GetBoolSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);
        GacsGetSettingResultCLI<int> GetIntSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);
        GacsGetSettingResultCLI<string> GetStringSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);
        GacsGetSettingResultCLI<string> GetJsonSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options);
        GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(IGacsClientHandleCLI handle, string category, IGacsGetSettingOptionsCLI options);
        GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI> GetDiscoveryDocument(IGacsClientHandleCLI handle);
        GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> GetPublicDocument(IGacsClientHandleCLI handle);
        bool IsPublicSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);
        bool IsPrivateSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);
        bool IsPublicSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);
        bool IsPrivateSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error);
        void AsyncSyncDocuments(IGacsClientHandleCLI handle, GacsDocumentsSyncTypeCLI syncType, GacsSyncDocumentsCallbackCLI callback);
        bool AddSyncObserver(IGacsClientHandleCLI handle, IGacsSyncObserverCLI observer, ref ICtxErrorCLI error);
        bool RemoveSyncObserver(IGacsClientHandleCLI handle, IGacsSyncObserverCLI observer, ref ICtxErrorCLI error);
    }

    public static class GacsRpcFactoryCLI
    {
        /// <summary>Connects an in-process client to the daemon for that user, if the delegate allows it.</summary>
        public static IGacsRpcClientCLI CreateClient(string pipeName, string userName, ICtxUtilsLoggerDelegateCLI logger, IGacsRpcClientDelegateCLI clientDelegate, int connectTimeoutMs, int readTimeoutMs)
        {
            if (clientDelegate != null && !clientDelegate.shouldConnectToServer(new ConnectionInfoCLI(pipeName, userName)))
            {
                throw new InvalidOperationException($"Connection to '{pipeName}' refused by the client delegate.");
            }
            return new GacsDaemon.Client(GacsDaemon.ForUser(userName ?? string.Empty));
        }
    }

    internal sealed class GacsDaemon
    {
        private static readonly Dictionary<string, GacsDaemon> daemons = new Dictionary<string, GacsDaemon>(StringComparer.OrdinalIgnoreCase);

        private readonly object stateLock = new object();
        private readonly Dictionary<string, Registration> registrations = new Dictionary<string, Registration>(StringComparer.OrdinalIgnoreCase);
        private readonly string storageRoot;

        private GacsDaemon(string userName)
        {
            storageRoot = Path.Combine(LocalAppData(), "Obrotro", "GacsRpc", SafeName(userName));
        }

        internal static GacsDaemon ForUser(string userName)
        {
            lock (daemons)
            {
                if (!daemons.TryGetValue(userName, out var daemon))
                {
                    daemons[userName] = daemon = new GacsDaemon(userName);
                }
                return daemon;
            }
        }

        private static string LocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        private static string ServiceDir()
        {
            var configured = Environment.GetEnvironmentVariable("GACS_SERVICE_DIR");
            return string.IsNullOrEmpty(configured) ? Path.Combine(LocalAppData(), "Obrotro", "GacsService") : configured;
        }

        private static string SafeName(string name) =>
            new string(name.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());

        private static string ReadServiceDocument(string host, string suffix)
        {
            var path = Path.Combine(ServiceDir(), host + suffix);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>A registered configuration with its documents; a handle stays valid while its registration is the current one.</summary>
        private sealed class Registration
        {
            public string Name;
            public string Domain;
            public string Folder;
            public Handle Handle;
            public PublicDocument Public;
            public Dictionary<string, JsonElement> PrivateSettings;
            public bool FromPayload;
            public readonly List<IGacsSyncObserverCLI> Observers = new List<IGacsSyncObserverCLI>();
        }

        private sealed class Handle : IGacsClientHandleCLI
        {
            public Handle(GacsDaemon daemon, string name, Registration registration, string domain, GacsEnvironmentCLI environment)
            {
                Daemon = daemon;
                HandleString = name;
                Registration = registration;
                Domain = domain;
                Environment = environment;
            }

            public readonly GacsDaemon Daemon;
            public readonly Registration Registration;
            public readonly string Domain;
            public readonly GacsEnvironmentCLI Environment;
            public GacsChannelCLI Channel = GacsChannelCLI.Current;

            public string HandleString { get; }
            public bool IsValid => Registration != null && Daemon.Current(Registration);
        }

        private sealed class PublicDocument : IGacsPublicDocumentResponseCLI
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public UrlComponentsCLI Url { get; set; }
            public bool UseForAppConfig { get; set; }
            public GacsMigrationUrlInfoCLI MigrationUrlInfo { get; } = new GacsMigrationUrlInfoCLI();
            public Dictionary<string, JsonElement> Settings = new Dictionary<string, JsonElement>();
            public string Json;

            /// <summary>Parses a public document; null with an error for bad JSON or no store URL.</summary>
            public static PublicDocument Parse(string json, out ICtxErrorCLI error)
            {
                error = null;
                try
                {
                    using var parsed = JsonDocument.Parse(json);
                    var root = parsed.RootElement.Clone();
                    UrlComponentsCLI url = null;
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("url", out var urlText) || urlText.ValueKind != JsonValueKind.String
                        || UrlComponentsCLI.GetUrlComponentsFromUrlString(urlText.GetString(), ref url) != UrlParseStatusCLI.kUrlParseStatusOK)
                    {
                        error = Error(CommonErrorCode.kInvalidParameters, "The document names no store URL.");
                        return null;
                    }
                    var document = new PublicDocument
                    {
                        Name = Text(root, "name"),
                        Description = Text(root, "description"),
                        Url = url,
                        UseForAppConfig = root.TryGetProperty("useForAppConfig", out var use) && use.ValueKind == JsonValueKind.True,
                        Settings = ReadSettings(root),
                        Json = json
                    };
                    if (root.TryGetProperty("migrationUrls", out var migrationUrls) && migrationUrls.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var migrationUrl in migrationUrls.EnumerateArray())
                            document.MigrationUrlInfo.MigrationUrls.Add(new GacsMigrationUrlCLI { Url = migrationUrl.GetString() });
                    }
                    return document;
                }
                catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
                {
                    error = Error(CommonErrorCode.kParseError, "The document is not valid JSON: " + ex.Message);
                    return null;
                }
            }

            private static string Text(JsonElement root, string name) =>
                root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : string.Empty;
        }

        private sealed class DiscoveryDocument : IGacsDiscoveryDocumentResponseCLI
        {
            public List<IGacsStoreCLI> Stores { get; } = new List<IGacsStoreCLI>();
        }

        private static Dictionary<string, JsonElement> ReadSettings(JsonElement root)
        {
            var settings = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            if (root.TryGetProperty("settings", out var categories) && categories.ValueKind == JsonValueKind.Object)
            {
                foreach (var category in categories.EnumerateObject())
                    settings[category.Name] = category.Value.Clone();
            }
            return settings;
        }

        private bool Current(Registration registration)
        {
            lock (stateLock)
            {
                return registrations.TryGetValue(registration.Name, out var current) && ReferenceEquals(current, registration);
            }
        }

        private static string ConfigurationName(string host, GacsEnvironmentCLI environment, GacsChannelCLI channel, string userId) =>
            SafeName($"{host}_{environment}_{channel}_{userId}");

        /// <summary>Registers (or returns the registered) configuration; a payload stands in for the service's public document.</summary>
        private GacsGetHandleResultCLI Register(string host, string domain, GacsEnvironmentCLI environment, GacsChannelCLI channel, string userId, string payload)
        {
            var name = ConfigurationName(host, environment, channel, userId);
            lock (stateLock)
            {
                if (registrations.TryGetValue(name, out var existing))
                    return GacsGetHandleResultCLI.CreateSuccess(existing.Handle);
            }

            var registration = new Registration { Name = name, Domain = domain, Folder = Path.Combine(storageRoot, name), FromPayload = payload != null };
            var error = Load(registration, host, payload);
            if (error != null)
                return GacsGetHandleResultCLI.CreateError(error);

            lock (stateLock)
            {
                if (registrations.TryGetValue(name, out var raced))
                    return GacsGetHandleResultCLI.CreateSuccess(raced.Handle);
                registration.Handle = new Handle(this, name, registration, domain, environment) { Channel = channel };
                registrations[name] = registration;
            }
            return GacsGetHandleResultCLI.CreateSuccess(registration.Handle);
        }

        /// <summary>Reads the documents of the store into the registration and its stored copy.</summary>
        private static ICtxErrorCLI Load(Registration registration, string host, string payload)
        {
            var publicJson = payload ?? ReadServiceDocument(host, ".json");
            if (publicJson == null)
                return Error(CommonErrorCode.kNotFound, $"The service has no document for store '{host}'.");
            var document = PublicDocument.Parse(publicJson, out var error);
            if (document == null)
                return error;

            var privateJson = ReadServiceDocument(host, ".private.json");
            Dictionary<string, JsonElement> privateSettings = null;
            if (privateJson != null)
            {
                try
                {
                    using var parsed = JsonDocument.Parse(privateJson);
                    privateSettings = ReadSettings(parsed.RootElement);
                }
                catch (JsonException ex)
                {
                    return Error(CommonErrorCode.kParseError, "The private document is not valid JSON: " + ex.Message);
                }
            }

            Directory.CreateDirectory(registration.Folder);
            File.WriteAllText(Path.Combine(registration.Folder, "public.json"), publicJson);
            var privatePath = Path.Combine(registration.Folder, "private.json");
            if (privateJson != null)
                File.WriteAllText(privatePath, privateJson);
            else if (File.Exists(privatePath))
                File.Delete(privatePath);

            registration.Public = document;
            registration.PrivateSettings = privateSettings;
            return null;
        }

        private Registration Find(IGacsClientHandleCLI handle, out ICtxErrorCLI error)
        {
            error = null;
            if (handle is Handle own && own.Registration != null && Current(own.Registration))
                return own.Registration;
            error = handle == null
                ? Error(CommonErrorCode.kInvalidParameters, "No handle was given.")
                : Error(CommonErrorCode.kContextNotFound, $"No configuration is registered for handle '{handle.HandleString}'.");
            return null;
        }

        private bool Unregister(IGacsClientHandleCLI handle, bool delete, ref ICtxErrorCLI error)
        {
            var registration = Find(handle, out var findError);
            if (registration == null)
            {
                error = findError;
                return false;
            }
            lock (stateLock)
            {
                registrations.Remove(registration.Name);
            }
            if (delete && Directory.Exists(registration.Folder))
                Directory.Delete(registration.Folder, true);
            return true;
        }

        /// <summary>The category's JSON, the private document's winning over the public one's.</summary>
        private static bool TryGetCategory(Registration registration, string category, out JsonElement value)
        {
            value = default;
            return category != null
                && ((registration.PrivateSettings != null && registration.PrivateSettings.TryGetValue(category, out value))
                    || registration.Public.Settings.TryGetValue(category, out value));
        }

        /// <summary>The setting's value, the private document's winning over the public one's.</summary>
        private static bool TryGetValue(Registration registration, string category, string key, out JsonElement value)
        {
            value = default;
            return key != null
                && ((registration.PrivateSettings != null && TryGetValue(registration.PrivateSettings, category ?? string.Empty, key, out value))
                    || TryGetValue(registration.Public.Settings, category ?? string.Empty, key, out value));
        }

        private static bool TryGetValue(Dictionary<string, JsonElement> settings, string category, string key, out JsonElement value)
        {
            value = default;
            return settings.TryGetValue(category, out var categoryJson)
                && categoryJson.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object
                && values.TryGetProperty(key, out value);
        }

        private GacsGetSettingResultCLI<T> GetSetting<T>(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options, Func<JsonElement, (bool ok, T value)> convert)
        {
            var registration = Find(handle, out var error);
            if (registration == null)
                return GacsGetSettingResultCLI<T>.CreateError(error);
            if (!TryGetValue(registration, category, key, out var raw))
                return GacsGetSettingResultCLI<T>.CreateError(Error(CommonErrorCode.kNotFound, $"No setting '{category}/{key}'."));
            var (ok, value) = convert(raw);
            if (!ok)
                return GacsGetSettingResultCLI<T>.CreateError(Error(CommonErrorCode.kWrongType, $"Setting '{category}/{key}' is a {raw.ValueKind}."));
            var documentType = options?.DocumentType ?? GacsGetSettingDocumentTypeCLI.Document;
            return GacsGetSettingResultCLI<T>.CreateSuccess(new GacsSettingValueCLI<T>(value, false, false, documentType));
        }

        private static void Post(Action callback) => ThreadPool.QueueUserWorkItem(_ => callback());

        /// <summary>The host of a URL, or the domain of an e-mail address.</summary>
        private static string DomainOf(string userInput)
        {
            if (string.IsNullOrWhiteSpace(userInput))
                return null;
            var at = userInput.LastIndexOf('@');
            if (at >= 0)
                return userInput.Substring(at + 1).Trim().ToLowerInvariant();
            return Uri.TryCreate(userInput.Contains("://") ? userInput : "https://" + userInput, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : null;
        }

        /// <summary>The stores whose document host is the domain or ends with "." + domain.</summary>
        private static DiscoveryDocument Discover(string domain)
        {
            var discovery = new DiscoveryDocument();
            if (domain == null || !Directory.Exists(ServiceDir()))
                return discovery;
            foreach (var path in Directory.GetFiles(ServiceDir(), "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                var host = Path.GetFileNameWithoutExtension(path);
                if (host.EndsWith(".private", StringComparison.OrdinalIgnoreCase)
                    || !(string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var document = PublicDocument.Parse(File.ReadAllText(path), out _);
                if (document != null)
                    discovery.Stores.Add(GacsStoreFactoryCLI.CreateStore(GacsStoreTypeCLI.Explicit, document.Url, null, null));
            }
            return discovery;
        }

        /// <summary>One user's connection to the daemon.</summary>
        internal sealed class Client : IGacsRpcClientCLI
        {
            private readonly GacsDaemon daemon;

            public Client(GacsDaemon daemon)
            {
                this.daemon = daemon;
            }

            public void AsyncAddConfigurationAndGetHandle(IGacsConfigurationCLI configuration, GacsConfigurationCallbackCLI callback)
            {
                var host = configuration?.StoreDetails?.StoreUrlComponents?.Host;
                var result = host == null
                    ? GacsGetHandleResultCLI.CreateError(Error(CommonErrorCode.kInvalidParameters, "The configuration has no store URL."))
                    : daemon.Register(host, host, configuration.Environment, configuration.GacsChannel, configuration.User?.UserDisambiguationId ?? string.Empty, null);
                Post(() => callback?.Invoke(result));
            }

            public void AsyncAddHybridConfigurationFromJsonAndGetHandle(string jsonPayload, IGacsUserCLI user, GacsChannelCLI channel, GacsEnvironmentCLI environment, Dictionary<string, string> httpHeaders, GacsConfigurationCallbackCLI callback)
            {
                var document = PublicDocument.Parse(jsonPayload ?? string.Empty, out var error);
                var result = document == null
                    ? GacsGetHandleResultCLI.CreateError(error)
                    : daemon.Register(document.Url.Host, document.Url.Host, environment, channel, user?.UserDisambiguationId ?? string.Empty, jsonPayload);
                Post(() => callback?.Invoke(result));
            }

            public void AsyncFetchDiscoveryDocument(string userInput, GacsEnvironmentCLI environment, Dictionary<string, string> httpHeaders, GacsFetchDiscoveryDocumentCallbackCLI callback)
            {
                var domain = DomainOf(userInput);
                var discovery = Discover(domain);
                var result = discovery.Stores.Count == 0
                    ? new GacsFetchDiscoveryDocumentResultCLI(null, null, Error(CommonErrorCode.kNotFound, $"No store found for '{userInput}'."))
                    : new GacsFetchDiscoveryDocumentResultCLI(new Handle(daemon, "provisional:" + domain, null, domain, environment), discovery, null);
                Post(() => callback?.Invoke(result));
            }

            public void AsyncFetchPublicDocument(IGacsClientHandleCLI handle, IGacsStoreCLI store, GacsChannelCLI channel, Dictionary<string, string> httpHeaders, GacsFetchPublicDocumentCallbackCLI callback)
            {
                GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> result;
                var host = store?.StoreUrlComponents?.Host;
                var json = host == null || !(handle is Handle) ? null : ReadServiceDocument(host, ".json");
                if (json == null)
                {
                    result = GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI>.CreateError(Error(CommonErrorCode.kNotFound, "No public document for that handle and store."));
                }
                else
                {
                    ((Handle)handle).Channel = channel;
                    var document = PublicDocument.Parse(json, out var error);
                    result = document == null
                        ? GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI>.CreateError(error)
                        : GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI>.CreateSuccess(document);
                }
                Post(() => callback?.Invoke(result));
            }

            public void AsyncFinalizeConfigurationAndGetHandle(IGacsClientHandleCLI handle, IGacsStoreCLI store, IGacsUserCLI user, GacsConfigurationCallbackCLI callback)
            {
                var host = store?.StoreUrlComponents?.Host;
                var result = !(handle is Handle provisional) || host == null
                    ? GacsGetHandleResultCLI.CreateError(Error(CommonErrorCode.kInvalidParameters, "A discovery handle and a store are needed."))
                    : daemon.Register(host, provisional.Domain, provisional.Environment, provisional.Channel, user?.UserDisambiguationId ?? string.Empty, null);
                Post(() => callback?.Invoke(result));
            }

            public GacsGetHandleResultCLI GetHandleForConfiguration(IGacsConfigurationCLI configuration)
            {
                var host = configuration?.StoreDetails?.StoreUrlComponents?.Host;
                var name = host == null ? null : ConfigurationName(host, configuration.Environment, configuration.GacsChannel, configuration.User?.UserDisambiguationId ?? string.Empty);
                lock (daemon.stateLock)
                {
                    if (name != null && daemon.registrations.TryGetValue(name, out var registration))
                        return GacsGetHandleResultCLI.CreateSuccess(registration.Handle);
                }
                return GacsGetHandleResultCLI.CreateError(Error(CommonErrorCode.kNotFound, "That configuration is not registered."));
            }

            public bool RemoveGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI error) => daemon.Unregister(handle, false, ref error);

            public bool RemoveAndDeleteGacsConfiguration(IGacsClientHandleCLI handle, ref ICtxErrorCLI error) => daemon.Unregister(handle, true, ref error);

            public GacsGetSettingResultCLI<bool> GetBoolSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options) =>
                daemon.GetSetting(handle, category, key, options, raw => (raw.ValueKind == JsonValueKind.True || raw.ValueKind == JsonValueKind.False, raw.ValueKind == JsonValueKind.True));

            public GacsGetSettingResultCLI<int> GetIntSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options) =>
                daemon.GetSetting(handle, category, key, options, raw => raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out var value) ? (true, value) : (false, 0));

            public GacsGetSettingResultCLI<string> GetStringSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options) =>
                daemon.GetSetting(handle, category, key, options, raw => raw.ValueKind == JsonValueKind.String ? (true, raw.GetString()) : (false, null));

            public GacsGetSettingResultCLI<string> GetJsonSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options) =>
                daemon.GetSetting(handle, category, key, options, raw => (true, raw.GetRawText()));

            public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(IGacsClientHandleCLI handle, string category, IGacsGetSettingOptionsCLI options)
            {
                var registration = daemon.Find(handle, out var error);
                if (registration == null)
                    return GacsAreSettingsOverridableResultCLI.CreateError(error);
                if (!TryGetCategory(registration, category, out var categoryJson))
                    return GacsAreSettingsOverridableResultCLI.CreateError(Error(CommonErrorCode.kNotFound, $"No category '{category}'."));
                var overridable = categoryJson.ValueKind == JsonValueKind.Object && categoryJson.TryGetProperty("overridable", out var flag) && flag.ValueKind == JsonValueKind.True;
                return GacsAreSettingsOverridableResultCLI.CreateSuccess(new GacsSettingValueCLI<bool>(overridable, false, false, options?.DocumentType ?? GacsGetSettingDocumentTypeCLI.Document));
            }

            public GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI> GetDiscoveryDocument(IGacsClientHandleCLI handle)
            {
                var registration = daemon.Find(handle, out var error);
                return registration == null
                    ? GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI>.CreateError(error)
                    : GacsGetDocumentResultCLI<IGacsDiscoveryDocumentResponseCLI>.CreateSuccess(Discover(registration.Domain));
            }

            public GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI> GetPublicDocument(IGacsClientHandleCLI handle)
            {
                var registration = daemon.Find(handle, out var error);
                return registration == null
                    ? GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI>.CreateError(error)
                    : GacsGetDocumentResultCLI<IGacsPublicDocumentResponseCLI>.CreateSuccess(registration.Public);
            }

            public bool IsPublicSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error) => Stored(handle, "public.json", false, ref error);

            public bool IsPrivateSettingsConfigured(IGacsClientHandleCLI handle, ref ICtxErrorCLI error) => Stored(handle, "private.json", false, ref error);

            public bool IsPublicSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error) => Stored(handle, "public.json", true, ref error);

            public bool IsPrivateSettingsAvailable(IGacsClientHandleCLI handle, ref ICtxErrorCLI error) => Stored(handle, "private.json", true, ref error);

            /// <summary>Whether the stored copy is on disk or, with inMemory, loaded.</summary>
            private bool Stored(IGacsClientHandleCLI handle, string file, bool inMemory, ref ICtxErrorCLI error)
            {
                var registration = daemon.Find(handle, out var findError);
                if (registration == null)
                {
                    error = findError;
                    return false;
                }
                var loaded = file == "public.json" ? registration.Public != null : registration.PrivateSettings != null;
                return (inMemory && loaded) || File.Exists(Path.Combine(registration.Folder, file));
            }

            public void AsyncSyncDocuments(IGacsClientHandleCLI handle, GacsDocumentsSyncTypeCLI syncType, GacsSyncDocumentsCallbackCLI callback)
            {
                var registration = daemon.Find(handle, out var error);
                if (registration != null)
                {
                    var host = registration.Public.Url.Host;
                    // A configuration added from a hybrid payload keeps that payload unless the service has its own document.
                    var payload = registration.FromPayload && ReadServiceDocument(host, ".json") == null ? registration.Public.Json : null;
                    error = Load(registration, host, payload);
                }
                var result = error == null ? GacsGetHandleResultCLI.CreateSuccess(handle) : GacsGetHandleResultCLI.CreateError(error);
                List<IGacsSyncObserverCLI> observers;
                lock (daemon.stateLock)
                {
                    observers = error == null ? new List<IGacsSyncObserverCLI>(registration.Observers) : new List<IGacsSyncObserverCLI>();
                }
                Post(() =>
                {
                    callback?.Invoke(result);
                    foreach (var observer in observers)
                        observer.OnDocumentsSynced(handle);
                });
            }

            public bool AddSyncObserver(IGacsClientHandleCLI handle, IGacsSyncObserverCLI observer, ref ICtxErrorCLI error)
            {
                var registration = daemon.Find(handle, out var findError);
                if (registration == null || observer == null)
                {
                    error = findError ?? Error(CommonErrorCode.kInvalidParameters, "No observer was given.");
                    return false;
                }
                lock (daemon.stateLock)
                {
                    if (!registration.Observers.Contains(observer))
                        registration.Observers.Add(observer);
                }
                return true;
            }

            public bool RemoveSyncObserver(IGacsClientHandleCLI handle, IGacsSyncObserverCLI observer, ref ICtxErrorCLI error)
            {
                var registration = daemon.Find(handle, out var findError);
                if (registration == null)
                {
                    error = findError;
                    return false;
                }
                lock (daemon.stateLock)
                {
                    if (registration.Observers.Remove(observer))
                        return true;
                }
                error = Error(CommonErrorCode.kNotFound, "That observer is not added for this handle.");
                return false;
            }
        }
    }
}
