using CtxGacs.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Describes which GACS store the workspace-app surface considers active at a given moment.
    /// At most one variant is populated.
    ///   - None: no default store configured.
    ///   - NativeConfig: <see cref="Config"/> holds the native store configuration.
    ///   - HybridJson: <see cref="HybridJson"/> holds the hybrid JSON store content.
    /// </summary>
    public sealed class ActiveCWAGacsConfiguration
    {
        /// <summary>
        /// Decides which of Config and HybridJson may be non-null; callers should switch on Kind
        /// rather than test the other properties for null.
        /// </summary>
        public SourceKind Kind { get; }
        public IGacsConfigurationCLI Config { get; }   // populated when Kind == NativeConfig
        public string HybridJson { get; }              // populated when Kind == HybridJson

        public enum SourceKind { None, NativeConfig, HybridJson }

        /// <summary>
        /// Private so the three factories are the only way in, which keeps every instance to at
        /// most one populated variant.
        /// </summary>
        private ActiveCWAGacsConfiguration(SourceKind kind, IGacsConfigurationCLI config, string hybridJson)
        {
            Kind = kind;
            Config = config;
            HybridJson = hybridJson;
        }

        /// <summary>
        /// Both payloads null; callers fall back to their own defaults.
        /// </summary>
        public static ActiveCWAGacsConfiguration None() =>
            new ActiveCWAGacsConfiguration(SourceKind.None, null, null);

        public static ActiveCWAGacsConfiguration FromConfig(IGacsConfigurationCLI config) =>
            new ActiveCWAGacsConfiguration(SourceKind.NativeConfig, config, null);

        /// <summary>
        /// The JSON is stored as given and never parsed here.
        /// </summary>
        public static ActiveCWAGacsConfiguration FromHybridJson(string json) =>
            new ActiveCWAGacsConfiguration(SourceKind.HybridJson, null, json);
    }
}
