/*
 * Resolves typed settings for a client handle by asking the RPC client whether a category allows
 * user overrides and, when it does and override storage holds a value, returning that stored value
 * instead of the RPC value. Every get and set first resolves its options through GetFinalOptions
 * and runs the overridability check with them. The attribute getters look for an override under a
 * combined category-and-key path. Otherwise they fetch the whole setting through GetJsonSetting
 * and pull one top-level property out of the parsed JSON. Setters write to storage only after the
 * check succeeds and reports true, while removal and clearing go straight to storage. Failures
 * come back through result objects or ref error values, not exceptions, apart from null
 * constructor arguments and exceptions other than JsonException.
 */
using System.Text.Json;
using CtxGacs.CLI;
using CtxUtils.CLI;

namespace LibGacsClientService.Net;

/// <summary>
/// Implements GACS settings logic on top of libctxgacsWinCLI setting methods.
/// If a category is overridable (AreSettingsOverridableForCategory), get calls return stored user override values when present instead of standard GACS values.
/// </summary>
public sealed class GacsClientSettingsService : IGacsClientSettingsService
{
    /// <summary>
    /// Source of both the overridability flag and the standard setting values. Every get method
    /// consults it at least once, and the attribute getters consult it more often because
    /// GetJsonSetting repeats the check.
    /// </summary>
    private readonly IGacsRpcClientCLI rpcClient;
    /// <summary>
    /// Holds user override values keyed by category and key. Attribute overrides reuse the same
    /// store, with the category and key joined by a backslash as the category and the attribute
    /// name as the key.
    /// </summary>
    private readonly IGacsUserOverrideStorage userOverrideStorage;
    private readonly ICtxUtilsLoggerDelegateCLI logger;

    /// <summary>
    /// Internal, so only code in this assembly or one granted friend access can construct it. A
    /// null dependency throws here, which lets every method below use the fields without null
    /// checks.
    /// </summary>
    internal GacsClientSettingsService(
        IGacsRpcClientCLI rpcClient,
        IGacsUserOverrideStorage userOverrideStorage,
        ICtxUtilsLoggerDelegateCLI logger)
    {
        this.rpcClient = rpcClient ?? throw new ArgumentNullException(nameof(rpcClient));
        this.userOverrideStorage = userOverrideStorage ?? throw new ArgumentNullException(nameof(userOverrideStorage));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Null options are replaced by the factory's ReturnExpiredOnExpiry option for the Document
    /// type. Non-null options pass through unchanged, so the caller's object is used for both the
    /// overridability check and the value fetch.
    /// </summary>
    private IGacsGetSettingOptionsCLI GetFinalOptions(IGacsGetSettingOptionsCLI? options)
    {
        return options ?? GacsGetSettingOptionsFactoryCLI.ReturnExpiredOnExpiryOption(GacsGetSettingDocumentTypeCLI.Document);
    }

    public GacsGetSettingResultCLI<bool> GetBoolSetting(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        IGacsGetSettingOptionsCLI? options)
    {
        // The options are resolved once and reused, so the overridability check and the fallback
        // fetch see the same settings.
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        // The override branch is taken only when the check returned a result, succeeded, carried a
        // value, and that value is true. A failed check and a false flag both fall through to the
        // RPC value rather than producing an error.
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            ICtxErrorCLI? overrideError = null;
            // A false return from storage falls through to the RPC fetch, whether the key is
            // absent or the read failed. The error collected in overrideError is not returned to
            // the caller.
            if (userOverrideStorage.GetBoolOverride(category, key, out var overrideVal, ref overrideError))
            {
                // Override values are reported as not expired, not a cache hit and of Document
                // type, whatever the options asked for.
                var overrideValue = new GacsSettingValueCLI<bool>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<bool>.CreateSuccess(overrideValue);
            }
        }
        // Reached when the check failed, the category is not overridable, or no override is stored
        // for this category and key.
        return rpcClient.GetBoolSetting(handle, category, key, finalOptions);
    }

    public GacsGetSettingResultCLI<int> GetIntSetting(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        IGacsGetSettingOptionsCLI? options)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            ICtxErrorCLI? overrideError = null;
            // Same flow as GetBoolSetting against the int store. For example, if the category is
            // overridable and storage holds 5 for this key, the result is a success with 5 and no
            // RPC value fetch is made.
            if (userOverrideStorage.GetIntOverride(category, key, out var overrideVal, ref overrideError))
            {
                var overrideValue = new GacsSettingValueCLI<int>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<int>.CreateSuccess(overrideValue);
            }
        }
        return rpcClient.GetIntSetting(handle, category, key, finalOptions);
    }

    public GacsGetSettingResultCLI<string> GetStringSetting(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        IGacsGetSettingOptionsCLI? options)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            ICtxErrorCLI? overrideError = null;
            // Reads the string store. GetJsonSetting reads the same store, so one stored string
            // serves both getters for the same category and key.
            if (userOverrideStorage.GetStringOverride(category, key, out var overrideVal, ref overrideError))
            {
                var overrideValue = new GacsSettingValueCLI<string>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<string>.CreateSuccess(overrideValue);
            }
        }
        return rpcClient.GetStringSetting(handle, category, key, finalOptions);
    }

    public GacsGetSettingResultCLI<string> GetJsonSetting(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        IGacsGetSettingOptionsCLI? options)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            ICtxErrorCLI? overrideError = null;
            // JSON settings have no store of their own. A string override set with
            // SetUserOverrideString for this category and key is returned here as stored, with no
            // parsing at this point.
            if (userOverrideStorage.GetStringOverride(category, key, out var overrideVal, ref overrideError))
            {
                var overrideValue = new GacsSettingValueCLI<string>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<string>.CreateSuccess(overrideValue);
            }
        }
        // The attribute getters below call this method, so its override handling also decides what
        // JSON text they parse.
        return rpcClient.GetJsonSetting(handle, category, key, finalOptions);
    }

    public GacsAreSettingsOverridableResultCLI AreSettingsOverridableForCategory(
        IGacsClientHandleCLI handle,
        string category,
        IGacsGetSettingOptionsCLI? options)
    {
        // Passes straight through to the RPC client with resolved options. No override storage is
        // consulted.
        return rpcClient.AreSettingsOverridableForCategory(handle, category, GetFinalOptions(options));
    }

    public bool SetUserOverrideBool(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        bool value,
        IGacsGetSettingOptionsCLI? options,
        ref ICtxErrorCLI? error)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        // A missing result, a failed call, or a missing value all count as a failed check. The RPC
        // error is passed on when there is one; otherwise a service OverridabilityCheckFailed
        // error is created.
        if (overridableResult == null || !overridableResult.IsSuccess || overridableResult.SettingValue == null)
        {
            error = overridableResult?.Error ?? new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.OverridabilityCheckFailed);
            return false;
        }

        // A successful check that reports false is a separate failure, SettingsNotOverridable, so
        // callers can tell a refusal from a check that could not run.
        if (!overridableResult.SettingValue.Value)
        {
            error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.SettingsNotOverridable);
            return false;
        }

        // Storage is written only at this point, and its own success flag and error become the
        // result.
        return userOverrideStorage.SetBoolOverride(category, key, value, ref error);
    }

    public bool SetUserOverrideInt(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        int value,
        IGacsGetSettingOptionsCLI? options,
        ref ICtxErrorCLI? error)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        // Same gate as SetUserOverrideBool: check failure first, then a false flag, then the int
        // store write.
        if (overridableResult == null || !overridableResult.IsSuccess || overridableResult.SettingValue == null)
        {
            error = overridableResult?.Error ?? new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.OverridabilityCheckFailed);
            return false;
        }

        if (!overridableResult.SettingValue.Value)
        {
            error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.SettingsNotOverridable);
            return false;
        }

        return userOverrideStorage.SetIntOverride(category, key, value, ref error);
    }

    public bool SetUserOverrideString(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        string value,
        IGacsGetSettingOptionsCLI? options,
        ref ICtxErrorCLI? error)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult == null || !overridableResult.IsSuccess || overridableResult.SettingValue == null)
        {
            error = overridableResult?.Error ?? new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.OverridabilityCheckFailed);
            return false;
        }

        if (!overridableResult.SettingValue.Value)
        {
            error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.SettingsNotOverridable);
            return false;
        }

        // Writes to the string store, which is also where GetJsonSetting and
        // GetJsonSettingAttribute look for overrides.
        return userOverrideStorage.SetStringOverride(category, key, value, ref error);
    }

    public bool RemoveUserOverride(string category, string key, ref ICtxErrorCLI? error)
    {
        // Unlike the setters, removal does not check overridability, so an override can be removed
        // even when its category no longer allows overrides.
        return userOverrideStorage.RemoveOverride(category, key, ref error);
    }

    public bool ClearAllUserOverrides(ref ICtxErrorCLI? error)
    {
        // Clears every stored override in one storage call, with no handle and no per-category
        // check.
        return userOverrideStorage.ClearAll(ref error);
    }

    public GacsGetSettingResultCLI<bool> GetBoolSettingAttribute(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        string attribute,
        IGacsGetSettingOptionsCLI? options)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            // Attribute overrides live one level down. For category Net, key Proxy and attribute
            // Enabled, storage is asked for category Net\Proxy and key Enabled.
            var fullKeyPath = category + "\\" + key;
            ICtxErrorCLI? overrideError = null;
            if (userOverrideStorage.GetBoolOverride(fullKeyPath, attribute, out var overrideVal, ref overrideError))
            {
                var overrideValue = new GacsSettingValueCLI<bool>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<bool>.CreateSuccess(overrideValue);
            }
        }

        // Without an attribute override, the whole setting is fetched through GetJsonSetting. A
        // whole-setting string override stored under category and key is therefore what gets
        // parsed here, and the overridability check runs a second time.
        var jsonResult = GetJsonSetting(handle, category, key, finalOptions);
        if (!jsonResult.IsSuccess)
        {
            // An error from the JSON fetch is forwarded unchanged inside a bool-typed result.
            return GacsGetSettingResultCLI<bool>.CreateError(jsonResult.Error);
        }

        var jsonStr = jsonResult.SettingValue?.Value;
        // Null or empty text is rejected before parsing. Whitespace-only text passes this test and
        // ends in JsonParseError from the catch below.
        if (string.IsNullOrEmpty(jsonStr))
        {
            return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonEmptyValue));
        }

        try
        {
            // The document is disposed when the try block ends, so the boolean is read out of the
            // element before returning.
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;
            // 5002 means the JSON parsed but its root is not an object or has no property with
            // this exact attribute name at the top level.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(attribute, out var prop))
            {
                return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonAttributeNotFound));
            }

            // Only JSON true and false literals are accepted. The string "true" or the number 1
            // gives JsonAttributeTypeMismatch.
            if (prop.ValueKind != JsonValueKind.True && prop.ValueKind != JsonValueKind.False)
            {
                return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonAttributeTypeMismatch));
            }

            // SettingValue is non-null here because the empty check above would otherwise have
            // returned. Expiry, cache-hit and document type are copied from the JSON fetch, so the
            // caller sees how the whole setting was obtained.
            var val = new GacsSettingValueCLI<bool>(prop.GetBoolean(), jsonResult.SettingValue!.IsExpired, jsonResult.SettingValue.IsCacheHit, jsonResult.SettingValue.DocumentType);
            return GacsGetSettingResultCLI<bool>.CreateSuccess(val);
        }
        catch (JsonException)
        {
            // Malformed JSON from JsonDocument.Parse lands here; other exception types are not
            // caught.
            return GacsGetSettingResultCLI<bool>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonParseError));
        }
    }

    public GacsGetSettingResultCLI<int> GetIntSettingAttribute(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        string attribute,
        IGacsGetSettingOptionsCLI? options)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            var fullKeyPath = category + "\\" + key;
            ICtxErrorCLI? overrideError = null;
            // Uses the int store under the same joined category and key path.
            if (userOverrideStorage.GetIntOverride(fullKeyPath, attribute, out var overrideVal, ref overrideError))
            {
                var overrideValue = new GacsSettingValueCLI<int>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<int>.CreateSuccess(overrideValue);
            }
        }

        var jsonResult = GetJsonSetting(handle, category, key, finalOptions);
        if (!jsonResult.IsSuccess)
        {
            // A failed JSON fetch passes its error through.
            return GacsGetSettingResultCLI<int>.CreateError(jsonResult.Error);
        }

        var jsonStr = jsonResult.SettingValue?.Value;
        if (string.IsNullOrEmpty(jsonStr))
        {
            return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonEmptyValue));
        }

        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(attribute, out var prop))
            {
                return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonAttributeNotFound));
            }

            // The value must be a JSON number that fits Int32. 42 passes, while 4.5 and 3000000000
            // both fail TryGetInt32 and give JsonAttributeTypeMismatch.
            if (prop.ValueKind != JsonValueKind.Number || !prop.TryGetInt32(out int val))
            {
                return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonAttributeTypeMismatch));
            }

            // Metadata is copied from the JSON fetch, as in the bool getter.
            var returnVal = new GacsSettingValueCLI<int>(val, jsonResult.SettingValue!.IsExpired, jsonResult.SettingValue.IsCacheHit, jsonResult.SettingValue.DocumentType);
            return GacsGetSettingResultCLI<int>.CreateSuccess(returnVal);
        }
        catch (JsonException)
        {
            return GacsGetSettingResultCLI<int>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonParseError));
        }
    }

    public GacsGetSettingResultCLI<string> GetStringSettingAttribute(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        string attribute,
        IGacsGetSettingOptionsCLI? options)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            var fullKeyPath = category + "\\" + key;
            ICtxErrorCLI? overrideError = null;
            // Reads the string store under the joined path, the same entry GetJsonSettingAttribute
            // would read for this attribute.
            if (userOverrideStorage.GetStringOverride(fullKeyPath, attribute, out var overrideVal, ref overrideError))
            {
                var overrideValue = new GacsSettingValueCLI<string>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<string>.CreateSuccess(overrideValue);
            }
        }

        var jsonResult = GetJsonSetting(handle, category, key, finalOptions);
        if (!jsonResult.IsSuccess)
        {
            return GacsGetSettingResultCLI<string>.CreateError(jsonResult.Error);
        }

        var jsonStr = jsonResult.SettingValue?.Value;
        if (string.IsNullOrEmpty(jsonStr))
        {
            return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonEmptyValue));
        }

        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(attribute, out var prop))
            {
                return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonAttributeNotFound));
            }

            // Only JSON strings are accepted. A number such as 7 or a JSON null gives a type
            // mismatch rather than being turned into text.
            if (prop.ValueKind != JsonValueKind.String)
            {
                return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonAttributeTypeMismatch));
            }

            // GetString yields the unescaped content without surrounding quotes. The
            // null-forgiving operator holds because the kind was checked to be String.
            var val = new GacsSettingValueCLI<string>(prop.GetString()!, jsonResult.SettingValue!.IsExpired, jsonResult.SettingValue.IsCacheHit, jsonResult.SettingValue.DocumentType);
            return GacsGetSettingResultCLI<string>.CreateSuccess(val);
        }
        catch (JsonException)
        {
            return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonParseError));
        }
    }

    public GacsGetSettingResultCLI<string> GetJsonSettingAttribute(
        IGacsClientHandleCLI handle,
        string category,
        string key,
        string attribute,
        IGacsGetSettingOptionsCLI? options)
    {
        var finalOptions = GetFinalOptions(options);
        var overridableResult = rpcClient.AreSettingsOverridableForCategory(handle, category, finalOptions);
        if (overridableResult != null && overridableResult.IsSuccess && overridableResult.SettingValue != null && overridableResult.SettingValue.Value)
        {
            var fullKeyPath = category + "\\" + key;
            ICtxErrorCLI? overrideError = null;
            // Shares the string store, so an attribute override is returned as stored text and is
            // not checked to be JSON.
            if (userOverrideStorage.GetStringOverride(fullKeyPath, attribute, out var overrideVal, ref overrideError))
            {
                var overrideValue = new GacsSettingValueCLI<string>(overrideVal, false, false, GacsGetSettingDocumentTypeCLI.Document);
                return GacsGetSettingResultCLI<string>.CreateSuccess(overrideValue);
            }
        }

        var jsonResult = GetJsonSetting(handle, category, key, finalOptions);
        if (!jsonResult.IsSuccess)
        {
            return GacsGetSettingResultCLI<string>.CreateError(jsonResult.Error);
        }

        var jsonStr = jsonResult.SettingValue?.Value;
        if (string.IsNullOrEmpty(jsonStr))
        {
            return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonEmptyValue));
        }

        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;
            // The raw-text branch below accepts any value kind, so a missing property is the only
            // attribute-level failure here.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(attribute, out var prop))
            {
                return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonAttributeNotFound));
            }

            // Return raw JSON serialization of the attribute
            var val = new GacsSettingValueCLI<string>(prop.GetRawText(), jsonResult.SettingValue!.IsExpired, jsonResult.SettingValue.IsCacheHit, jsonResult.SettingValue.DocumentType);
            // GetRawText keeps the JSON form. A string attribute comes back with its quotes, for
            // example "x" rather than x, and a nested object or array comes back as its JSON text.
            return GacsGetSettingResultCLI<string>.CreateSuccess(val);
        }
        catch (JsonException)
        {
            // Parse failures map to the same JsonParseError code as the typed attribute getters.
            return GacsGetSettingResultCLI<string>.CreateError(new CtxErrorCLI(GacsClientServiceError.ErrorDomainService, GacsClientServiceError.JsonParseError));
        }
    }
}
