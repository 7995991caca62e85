/*
 * Serves settings reads and user-override writes by calling the static Settings.CtxSettings API
 * and turning its integer status codes and exceptions into result objects or error values. A
 * static flag guarded by a static lock lets the native settings Init succeed at most once per
 * process, whether it is reached from the constructor, InitSettingsOrder or the static
 * EnsureSettingsOrderInitialized. The typed getters check category and key, read through the JS
 * entry value from all storages, and wrap a zero status as success. The attribute getters reuse
 * the string read, parse the text as JSON and pull out one top-level property. The write, remove
 * and reset methods target user storage and report failure through a ref error, while the last
 * group hands native return codes back as plain ints or tuples.
 */
using CtxGacs.CLI;
using CtxUtils.CLI;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Legacy Obrotro context settings service implementation using the original Settings.CtxSettings API.
    /// This implementation preserves the original behavior but returns structured results instead of exceptions.
    /// 
    /// Use this when you need the original settings behavior without the client handle convert
    /// </summary>
    public sealed class LegacyCtxSettingsService : IGacsClientSettingsService,
        ILegacySettingAPIs
    {
        /// <summary>
        /// Never null after construction, because the constructor replaces a null argument with the
        /// shared common logger instance, so instance methods log through it without further
        /// checks.
        /// </summary>
        private readonly ICtxUtilsLoggerDelegateCLI logger;
        /// <summary>
        /// Kept so that InitSettingsOrder can run deferred initialization with the same path given
        /// to the constructor; it is stored without any null or empty check.
        /// </summary>
        private readonly string sharedConfigSdkPath;

        /// <summary>
        /// Static, so a single lock serializes initialization across every instance and the static
        /// EnsureSettingsOrderInitialized entry point.
        /// </summary>
        static readonly object initLock = new object();
        /// <summary>
        /// Becomes true only after native Init reports success, so a failed Init leaves it false
        /// and the next caller tries again. Because it is static, the SDK path of the first
        /// successful call holds for the whole process. If one instance initializes with path X, a
        /// later instance built with path Y skips Init entirely.
        /// </summary>
        static bool initialized = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="LegacyCtxSettingsService"/> class with optional settings initialization.
        /// </summary>
        /// <param name="logger">Optional logger delegate that supports the GACS logger interface. If null, the CWA Windows logger is used.</param>
        /// <param name="sharedConfigSdkPath">Path to the SDK where settings should be initialized</param>
        /// <param name="shouldInitSettings">When false, this instance will not initialize settings order.</param>
        public LegacyCtxSettingsService(
            ICtxUtilsLoggerDelegateCLI logger,
            string sharedConfigSdkPath,
            bool shouldInitSettings = true)
        {
            // This fallback gives later log calls a target even when the caller passes no logger.
            this.logger = logger ?? CwaWindowsCommonLogger.GacsLoggerDelegate.Instance;
            this.sharedConfigSdkPath = sharedConfigSdkPath;

            // With the default true, initialization runs immediately and the early return skips
            // the deferred-mode message. With false, native settings are not touched until
            // InitSettingsOrder or EnsureSettingsOrderInitialized runs.
            if (shouldInitSettings)
            {
                LogHelper.LogInfo(this.logger, "Initializing CtxSettingsInterface with settings order");
                InitializeCtxSettings(sharedConfigSdkPath, this.logger);
                return;
            }

            LogHelper.LogInfo(logger, "Initializing CtxSettingsInterface without settings order (caller must call InitSettingsOrder later)");
        }

        /// <summary>
        /// Initialize the settings order explicitly.
        /// Call this after construction to set up the settings order configuration.
        /// </summary>
        public void InitSettingsOrder()
        {
            LogHelper.LogInfo(this.logger, "Initializing settings order for CtxSettingsInterface");
            // Uses the path stored at construction. Once any instance or the static entry point
            // has initialized successfully, this call does nothing beyond writing the log line.
            InitializeCtxSettings(this.sharedConfigSdkPath, this.logger);
        }

        /// <summary>
        /// Ensures the CtxSettings settings-order is initialized exactly once per process,
        /// using the supplied SDK path. Safe to call repeatedly across calls/instances.
        /// </summary>
        /// <param name="sdkPath">Path to the SDK where settings should be initialized.</param>
        /// <param name="logger">Optional logger delegate; falls back to the CWA Windows logger.</param>
        public static void EnsureSettingsOrderInitialized(string sdkPath, ICtxUtilsLoggerDelegateCLI logger)
        {
            var log = logger ?? CwaWindowsCommonLogger.GacsLoggerDelegate.Instance;
            LogHelper.LogInfo(log, "Ensuring legacy settings order is initialized (eager, once)");
            // Goes through the same static flag and lock as the instance paths. It can therefore
            // run before any instance exists, and later constructors then skip Init.
            InitializeCtxSettings(sdkPath, log);
        }

        public void SetStoragePath(string storagePath)
        {
            // A null or empty path is logged as a warning and ignored rather than reported as an
            // error; the method has no return value either way.
            if (string.IsNullOrEmpty(storagePath))
            {
                LogHelper.LogWarning(this.logger, "SetStoragePath called with empty path, ignoring.");
                return;
            }

            LogHelper.LogInfo(this.logger, $"Setting storage path: {storagePath}");

            try
            {
                // The legacy implementation used to call native method but that should not be required, since it is set from app.config
                LogHelper.LogInfo(this.logger, "Storage path set successfully.");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(this.logger, $"Failed to set storage path: {ex.Message}");
            }
        }

        private static void InitializeCtxSettings(string sharedConfigSdkPath, ICtxUtilsLoggerDelegateCLI logger)
        {
            // The fallback is repeated here because this method is also reached from the static
            // entry point with a possibly null logger.
            logger = logger ?? CwaWindowsCommonLogger.GacsLoggerDelegate.Instance;

            // Double-checked test. The outer read avoids taking the lock once initialization has
            // succeeded. The inner read stops a thread that was waiting on the lock from calling
            // Init a second time after another thread succeeded.
            if (!initialized)
            {
                lock (initLock)
                {
                    if (!initialized)
                    {
                        // Init receives the SDK path and the JS entry value, and its boolean
                        // result alone decides whether the flag is set.
                        var initStatus = Settings.CtxSettings.GetSettings().Init(sharedConfigSdkPath, (uint)EntryFrom.JS);

                        // On failure only an error is logged and no exception is thrown, so
                        // constructors and InitSettingsOrder return normally and a later call will
                        // retry.
                        if (!initStatus)
                        {
                            LogHelper.LogError(logger, "CtxSettingsInterface not available - Init failed");
                            return;
                        }

                        // Set only after a successful Init, so the flag never marks a failed
                        // attempt as done.
                        initialized = true;
                    }
                }
            }
        }

        // Helper methods using original CtxSettings API with structured results
        public GacsGetSettingResultCLI<bool> GetBoolSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            // Every failure, including an exception from the native call, comes back as an error
            // result, so callers need no try block of their own.
            try
            {
                // These checks run first so that the native layer never sees a null or empty
                // category or key. Both failures use the generic LegacySettingsError code and
                // differ only in their Reason text.
                if (string.IsNullOrEmpty(category))
                    return CreateErrorResultFromLegacyCode<bool>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", "Category cannot be null or empty" } });

                if (string.IsNullOrEmpty(key))
                    return CreateErrorResultFromLegacyCode<bool>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", "Key cannot be null or empty" } });

                // Preset to false because the native call fills it by reference. On a non-zero
                // status the value is logged and then discarded.
                bool boolValue = false;
                LogHelper.LogInfo(this.logger, $"Calling CtxSettings.GetBoolean with category={category}, key={key}");
                // The boolean read takes its storage selector as a uint.
                int result = Settings.CtxSettings.GetBoolean((uint)EntryFrom.JS, category, key, ref boolValue, (uint)Settings.CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL);
                LogHelper.LogInfo(this.logger, $"CtxSettings.GetBoolean returned result={result}, value={boolValue}");

                // Zero is the native success status, and any other value is passed through
                // unchanged as the error code. For example, a return of 5 becomes a legacy-domain
                // error with code 5 and Reason "CtxSettings.GetBoolean returned 5".
                if (result == 0)
                {
                    return CreateSuccessResult(boolValue);
                }

                return CreateErrorResultFromLegacyCode<bool>(result, new Dictionary<string, string> { { "Reason", $"CtxSettings.GetBoolean returned {result}" } });
            }
            catch (Exception ex)
            {
                // The exception message goes into the Reason entry, paired with the generic legacy
                // error code.
                return CreateErrorResultFromLegacyCode<bool>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
            }
        }

        /// <summary>
        /// Follows the same flow and status mapping as GetBoolSetting, but uses the numeric native
        /// read with a value that starts at 0.
        /// </summary>
        public GacsGetSettingResultCLI<int> GetIntSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            try
            {
                if (string.IsNullOrEmpty(category))
                    return CreateErrorResultFromLegacyCode<int>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", "Category cannot be null or empty" } });

                if (string.IsNullOrEmpty(key))
                    return CreateErrorResultFromLegacyCode<int>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", "Key cannot be null or empty" } });

                int intValue = 0;
                LogHelper.LogInfo(this.logger, $"Calling CtxSettings.GetNumeric with category={category}, key={key}");
                // Unlike the boolean read, this call passes the storage selector as the enum value
                // itself.
                int result = Settings.CtxSettings.GetNumeric((uint)EntryFrom.JS, category, key, ref intValue, Settings.CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL);
                LogHelper.LogInfo(this.logger, $"CtxSettings.GetNumeric returned result={result}, value={intValue}");

                if (result == 0)
                {
                    return CreateSuccessResult(intValue);
                }

                return CreateErrorResultFromLegacyCode<int>(result, new Dictionary<string, string> { { "Reason", $"CtxSettings.GetNumeric returned {result}" } });
            }
            catch (Exception ex)
            {
                return CreateErrorResultFromLegacyCode<int>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
            }
        }

        /// <summary>
        /// Uses the same validation and status mapping as the other typed getters. The string
        /// arrives through an out parameter and is wrapped unchanged; nothing checks it for
        /// emptiness at this point.
        /// </summary>
        public GacsGetSettingResultCLI<string> GetStringSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            try
            {
                if (string.IsNullOrEmpty(category))
                    return CreateErrorResultFromLegacyCode<string>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", "Category cannot be null or empty" } });

                if (string.IsNullOrEmpty(key))
                    return CreateErrorResultFromLegacyCode<string>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", "Key cannot be null or empty" } });

                // Unlike the boolean and numeric reads, no log entries are written around this
                // call.
                int result = Settings.CtxSettings.GetString((uint)EntryFrom.JS, category, key, out string stringValue, Settings.CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL);

                if (result == 0)
                {
                    return CreateSuccessResult(stringValue);
                }

                return CreateErrorResultFromLegacyCode<string>(result, new Dictionary<string, string> { { "Reason", $"CtxSettings.GetString returned {result}" } });
            }
            catch (Exception ex)
            {
                return CreateErrorResultFromLegacyCode<string>(GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
            }
        }

        /// <summary>
        /// JSON settings are read as plain strings, so this simply delegates without parsing or
        /// validating anything. All four attribute getters build on this call.
        /// </summary>
        public GacsGetSettingResultCLI<string> GetJsonSetting(IGacsClientHandleCLI handle, string category, string key, IGacsGetSettingOptionsCLI options)
        {
            return GetStringSetting(handle, category, key, options);
        }

        /// <summary>
        /// Reads the setting as JSON text, looks up one top-level property and accepts it only if
        /// it is a JSON boolean. Failures are reported as service-domain status codes.
        /// </summary>
        public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            var jsonResult = GetJsonSetting(handle, category, key, options);
            // Errors from the string read, such as an empty category or key or a non-zero native
            // status, are passed through with their original domain and code.
            if (!jsonResult.IsSuccess)
                return GacsGetSettingResultCLI<bool>.CreateError(jsonResult.Error);

            // The null-conditional covers a success result that carries no value. Both null and
            // empty text map to JSON_VALUE_INVALID before any parsing happens.
            var jsonText = jsonResult.SettingValue?.Value;
            if (string.IsNullOrEmpty(jsonText))
                return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_VALUE_INVALID));

            try
            {
                // The using declaration disposes the parsed document when the try block ends. The
                // value handed to the result is copied out before that happens.
                using var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonText);
                // Property lookup is case-sensitive and searches only the top level of the root
                // object. Nested paths such as "a.b" are not resolved, and a root that is not an
                // object has no attributes.
                if (jsonDoc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object || !jsonDoc.RootElement.TryGetProperty(attribute, out var prop))
                    return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.ATTRIBUTE_NOT_FOUND));
                // Only JSON true and false are accepted. The string "true" or the number 1 gives
                // ATTRIBUTE_WRONG_TYPE.
                if (prop.ValueKind != System.Text.Json.JsonValueKind.True && prop.ValueKind != System.Text.Json.JsonValueKind.False)
                    return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.ATTRIBUTE_WRONG_TYPE));

                // The expiry flag, cache flag and document type come from the underlying string
                // result. CreateSuccessResult always builds that result as not expired, not a
                // cache hit and ADMX_DICTIONARY.
                return GacsGetSettingResultCLI<bool>.CreateSuccess(new GacsSettingValueCLI<bool>(
                    prop.GetBoolean(),
                    jsonResult.SettingValue.IsExpired,
                    jsonResult.SettingValue.IsCacheHit,
                    jsonResult.SettingValue.DocumentType));
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed JSON such as {a:1}, with an unquoted name, ends up here as
                // JSON_PARSE_FAILED in the service domain, not the legacy domain used by the
                // reads.
                return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_PARSE_FAILED));
            }
        }

        public GacsGetSettingResultCLI<int> GetIntSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            var jsonResult = GetJsonSetting(handle, category, key, options);
            if (!jsonResult.IsSuccess)
                return GacsGetSettingResultCLI<int>.CreateError(jsonResult.Error);

            var jsonText = jsonResult.SettingValue?.Value;
            if (string.IsNullOrEmpty(jsonText))
                return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_VALUE_INVALID));

            try
            {
                using var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonText);
                // Uses the same top-level, case-sensitive lookup as GetBoolSettingAttribute.
                if (jsonDoc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object || !jsonDoc.RootElement.TryGetProperty(attribute, out var prop))
                    return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.ATTRIBUTE_NOT_FOUND));
                // TryGetInt32 rejects numbers that are not whole or that do not fit in 32 bits. So
                // {"n":1.5} and {"n":3000000000} give ATTRIBUTE_WRONG_TYPE, just as {"n":"7"}
                // does, while {"n":7} yields 7.
                if (prop.ValueKind != System.Text.Json.JsonValueKind.Number || !prop.TryGetInt32(out int intValue))
                    return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.ATTRIBUTE_WRONG_TYPE));

                return GacsGetSettingResultCLI<int>.CreateSuccess(new GacsSettingValueCLI<int>(
                    intValue,
                    jsonResult.SettingValue.IsExpired,
                    jsonResult.SettingValue.IsCacheHit,
                    jsonResult.SettingValue.DocumentType));
            }
            catch (System.Text.Json.JsonException)
            {
                // Text that is not valid JSON is reported the same way as in the boolean variant.
                return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_PARSE_FAILED));
            }
        }

        public GacsGetSettingResultCLI<string> GetStringSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            var jsonResult = GetJsonSetting(handle, category, key, options);
            if (!jsonResult.IsSuccess)
                return GacsGetSettingResultCLI<string>.CreateError(jsonResult.Error);

            var jsonText = jsonResult.SettingValue?.Value;
            if (string.IsNullOrEmpty(jsonText))
                return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_VALUE_INVALID));

            try
            {
                using var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonText);
                if (jsonDoc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object || !jsonDoc.RootElement.TryGetProperty(attribute, out var prop))
                    return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.ATTRIBUTE_NOT_FOUND));
                // Only JSON strings are accepted. Numbers, booleans, null, objects and arrays all
                // give ATTRIBUTE_WRONG_TYPE.
                if (prop.ValueKind != System.Text.Json.JsonValueKind.String)
                    return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.ATTRIBUTE_WRONG_TYPE));

                // GetString returns the unescaped text without its surrounding quotes, so
                // {"s":"x"} yields x.
                return GacsGetSettingResultCLI<string>.CreateSuccess(new GacsSettingValueCLI<string>(
                    prop.GetString(),
                    jsonResult.SettingValue.IsExpired,
                    jsonResult.SettingValue.IsCacheHit,
                    jsonResult.SettingValue.DocumentType));
            }
            catch (System.Text.Json.JsonException)
            {
                return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_PARSE_FAILED));
            }
        }

        /// <summary>
        /// Returns a property of any JSON kind as its raw text, which is why no type check follows
        /// the lookup.
        /// </summary>
        public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(IGacsClientHandleCLI handle, string category, string key, string attribute, IGacsGetSettingOptionsCLI options)
        {
            var jsonResult = GetJsonSetting(handle, category, key, options);
            if (!jsonResult.IsSuccess)
                return GacsGetSettingResultCLI<string>.CreateError(jsonResult.Error);

            var jsonText = jsonResult.SettingValue?.Value;
            if (string.IsNullOrEmpty(jsonText))
                return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_VALUE_INVALID));

            try
            {
                using var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonText);
                if (jsonDoc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object || !jsonDoc.RootElement.TryGetProperty(attribute, out var prop))
                    return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.ATTRIBUTE_NOT_FOUND));

                // GetRawText keeps the original JSON spelling. For {"a":{"b":1},"s":"x"},
                // attribute a gives {"b":1} and attribute s gives "x" with its quotes, unlike
                // GetStringSettingAttribute.
                return GacsGetSettingResultCLI<string>.CreateSuccess(new GacsSettingValueCLI<string>(
                    prop.GetRawText(),
                    jsonResult.SettingValue.IsExpired,
                    jsonResult.SettingValue.IsCacheHit,
                    jsonResult.SettingValue.DocumentType));
            }
            catch (System.Text.Json.JsonException)
            {
                return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, (int)StatusCodesCLI.JSON_PARSE_FAILED));
            }
        }

        // Helper methods for structured result creation
        private static GacsGetSettingResultCLI<T> CreateSuccessResult<T>(T value)
        {
            // The native reads supply no expiry, cache or document metadata, so every success is
            // stamped as not expired, not a cache hit and ADMX_DICTIONARY. The attribute getters
            // inherit these flags.
            var settingValue = new GacsSettingValueCLI<T>(value, false, false, GacsGetSettingDocumentTypeCLI.ADMX_DICTIONARY);
            return GacsGetSettingResultCLI<T>.CreateSuccess(settingValue);
        }

        private static GacsGetSettingResultCLI<T> CreateErrorResultFromLegacyCode<T>(int statusCode, Dictionary<string, string> context = null)
        {
            // A missing context becomes an empty dictionary, so every error built here carries a
            // non-null context.
            context = context ?? new Dictionary<string, string>();

            // Every error built here uses the legacy domain, and statusCode is either a native
            // return code or LegacySettingsError.
            var ctxError = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, statusCode, context);
            return GacsGetSettingResultCLI<T>.CreateError(ctxError);
        }

        // ILegacySettingAPIs implementation - wrapping static methods in CtxSettings
        public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(IGacsClientHandleCLI handle, string category, IGacsGetSettingOptionsCLI options)
        {
            // Validation runs before the try block, so an empty category returns without any
            // native call. The error has the same shape as the getters' validation errors.
            if (string.IsNullOrEmpty(category))
                return GacsAreSettingsOverridableResultCLI.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", "Category cannot be null or empty" } }));

            try
            {
                bool bOverridable = false;
                // bOverridable is filled by reference. On success it is wrapped with the same
                // fixed flags and document type that CreateSuccessResult uses.
                int ret = Settings.CtxSettings.GetPermission((uint)EntryFrom.JS, category, ref bOverridable);
                if (ret == 0)
                    return GacsAreSettingsOverridableResultCLI.CreateSuccess(new GacsSettingValueCLI<bool>(bOverridable, false, false, GacsGetSettingDocumentTypeCLI.ADMX_DICTIONARY));
                else
                    return GacsAreSettingsOverridableResultCLI.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, ret, new Dictionary<string, string> { { "Reason", $"CtxSettings.GetPermission returned {ret}" } }));
            }
            catch (Exception ex)
            {
                // Exceptions become legacy-domain errors carrying the message as their Reason, so
                // nothing propagates to the caller.
                return GacsAreSettingsOverridableResultCLI.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } }));
            }
        }

        // User Override Methods - wrapping static methods in CtxSettings
        public bool SetUserOverrideBool(IGacsClientHandleCLI handle, string category, string key, bool value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            // error is assigned only on failure and keeps whatever the caller passed in on
            // success, so callers should test the bool return rather than the error.
            try
            {
                // The first argument selects user storage as the write target and the second is
                // the JS entry value the reads use. Category and key reach the native call without
                // the empty checks the getters perform.
                int ret = Settings.CtxSettings.SetBoolean((uint)EntryFrom.USER, (uint)EntryFrom.JS, category, key, value);
                if (ret == 0)
                    return true;

                // Native failures carry only the domain and code, with no Reason context, unlike
                // the exception path below.
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, ret);
                return false;
            }
            catch (Exception ex)
            {
                // The exception is both logged and turned into an error, so it never reaches the
                // caller.
                LogHelper.LogError(this.logger, $"Exception in SetUserOverrideBool: {ex.Message}");
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
                return false;
            }
        }

        public bool SetUserOverrideInt(IGacsClientHandleCLI handle, string category, string key, int value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            try
            {
                // Follows the same pattern as SetUserOverrideBool, but uses the numeric native
                // setter.
                int ret = Settings.CtxSettings.SetNumeric((uint)EntryFrom.USER, (uint)EntryFrom.JS, category, key, value);
                if (ret == 0)
                    return true;

                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, ret);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(this.logger, $"Exception in SetUserOverrideInt: {ex.Message}");
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
                return false;
            }
        }

        public bool SetUserOverrideString(IGacsClientHandleCLI handle, string category, string key, string value, IGacsGetSettingOptionsCLI options, ref ICtxErrorCLI error)
        {
            try
            {
                // Follows the same pattern as SetUserOverrideBool, but uses the string native
                // setter with the value passed exactly as given.
                int ret = Settings.CtxSettings.SetString((uint)EntryFrom.USER, (uint)EntryFrom.JS, category, key, value);
                if (ret == 0)
                    return true;

                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, ret);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(this.logger, $"Exception in SetUserOverrideString: {ex.Message}");
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
                return false;
            }
        }

        public bool RemoveUserOverride(string category, string key, ref ICtxErrorCLI error)
        {
            try
            {
                // Removes the key through the native RemoveString call with user storage and the
                // JS entry value. Unlike the setters, this method takes no handle or options.
                int ret = Settings.CtxSettings.RemoveString((uint)EntryFrom.USER, (uint)EntryFrom.JS, category, key);
                if (ret == 0)
                    return true;

                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, ret);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(this.logger, $"Exception in RemoveUserOverride: {ex.Message}");
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
                return false;
            }
        }

        public bool ClearAllUserOverrides(ref ICtxErrorCLI error)
        {
            try
            {
                // Resets all of user storage in one call; the ResetStorage wrapper below does the
                // same for whatever storage number the caller passes.
                int ret = Settings.CtxSettings.ResetStorage((uint)EntryFrom.USER);
                if (ret == 0)
                    return true;

                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, ret);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(this.logger, $"Exception in ClearAllUserOverrides: {ex.Message}");
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainLegacy, GacsClientServiceError.LegacySettingsError, new Dictionary<string, string> { { "Reason", ex.Message } });
                return false;
            }
        }

        // ILegacySettingAPIs - static method wrappers
        public int RemoveBlocks(uint storage, string url)
        {
            // These wrappers add no validation, logging or exception handling, so native return
            // codes and any exceptions reach the caller unchanged.
            return Settings.CtxSettings.RemoveBlocks(storage, url);
        }

        public int ResetStorage(uint storage)
        {
            return Settings.CtxSettings.ResetStorage(storage);
        }

        public int VerifyCertChain(string public_key_pem)
        {
            return Settings.CtxSettings.VerifyCertChain(public_key_pem);
        }

        public int VerifyCertChainV2(string Signature, string Data)
        {
            return Settings.CtxSettings.VerifyCertChainV2(Signature, Data);
        }

        public (int returnCode, int count) GetSubPathCount(uint category, string path)
        {
            int count = 0;
            // The count starts at 0 and is returned together with the status code, even when that
            // status is non-zero.
            int result = Settings.CtxSettings.GetSubPathCount(category, path, ref count);
            return (result, count);
        }

        public (int returnCode, string value) GetSubPath(uint category, string path, int index)
        {
            // The tuple pairs the native status with the out value, and the value is returned
            // whatever the status is.
            int result = Settings.CtxSettings.GetSubPath(category, path, index, out string subPath);
            return (result, subPath);
        }

        public (int returnCode, string value) GetString(uint category, string path, string name, Settings.CtxSettingsConst.SettingsFromStorage settingsStorage = Settings.CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL)
        {
            // The first argument is a caller-supplied uint, where the typed getters pass the JS
            // entry value. The storage selector can be narrowed and defaults to reading from all
            // storages.
            int result = Settings.CtxSettings.GetString(category, path, name, out string value, settingsStorage);
            return (result, value);
        }

        public (int returnCode, bool value) GetFeatureFlag(string name)
        {
            bool enabled = false;
            // enabled starts as false and is returned as it stands alongside the status code.
            int result = Settings.CtxSettings.GetFeatureFlag(name, ref enabled);
            return (result, enabled);
        }

        public (int returnCode, bool value) GetFeatureFlagWithoutLD(string name)
        {
            bool enabled = false;
            // Has the same shape as GetFeatureFlag, but goes through the native
            // GetFeatureFlagWithoutLD call.
            int result = Settings.CtxSettings.GetFeatureFlagWithoutLD(name, ref enabled);
            return (result, enabled);
        }
    }
}
