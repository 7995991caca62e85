/*
 * Tests the settings API of GacsClientService in the Common flow. Getters without a handle go
 * through a default handle, which is built from the registry's configured store and reused until a
 * refresh, SetDefaultHandle or its loss. Getters with a handle check the value kind and report
 * either GACS library codes or the service's own codes. User overrides are kept in the current
 * user's registry and apply only while a category is overridable. Legacy APIs throw
 * NotSupportedException in this flow.
 */
using CtxGacs.CLI;
using CtxUtils.CLI;
using Microsoft.Win32;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class CommonFlowTests : CommonFlowTest
    {
        [Fact]
        public void DefaultHandleComesFromTheConfiguredStoreAndServesTheGetters()
        {
            var service = InitCommon();

            Assert.True(GacsClientService.IsCommonGacsLibraryFlowEnabled);
            Assert.True(service.GetBoolSetting("App", "Flag", null).SettingValue.Value);
            Assert.Equal(7, service.GetIntSetting("App", "Count", null).SettingValue.Value);
            Assert.Equal("store", service.GetStringSetting("App", "Name", null).SettingValue.Value);
            Assert.Equal("{\"on\":true,\"n\":42,\"s\":\"x\",\"o\":{\"a\":[1]}}", service.GetJsonSetting("App", "Doc", null).SettingValue.Value);
            // The attribute getter pulls n out of the Doc JSON, giving 42.
            Assert.Equal(42, service.GetIntSettingAttribute("App", "Doc", "n", null).SettingValue.Value);

            var handle = service.GetOrCreateDefaultHandle();
            Assert.True(handle.IsValid);
            // The default handle is cached, so a second call returns the same instance.
            Assert.Same(handle, service.GetOrCreateDefaultHandle());

            // An explicitly set handle serves the getters until a refresh rebuilds it from the registry.
            var otherHost = "other-" + Host;
            WriteDocument(otherHost, "{\"App\":{\"values\":{\"Name\":\"other\"}}}");
            var other = Add(service, $"https://{otherHost}/");
            service.SetDefaultHandle(other);
            Assert.Equal("other", service.GetStringSetting("App", "Name", null).SettingValue.Value);
            // A registry-triggered refresh goes back to the configured store. Because that store's
            // configuration still exists, it returns the original handle object rather than a new
            // one.
            service.RefreshDefaultHandle(GacsClientService.RefreshTrigger.RegistryChange, false);
            Assert.Same(handle, service.GetOrCreateDefaultHandle());
        }

        [Fact]
        public void AReadOnAHandleNoLongerRegisteredIsRetriedOnANewHandle()
        {
            var service = InitCommon();
            var handle = service.GetOrCreateDefaultHandle();
            ICtxErrorCLI error = null;
            // Removing the configuration invalidates the handle, so reads through it give
            // kContextNotFound instead of a value.
            Assert.True(service.RemoveGacsConfiguration(handle, ref error));
            Assert.False(handle.IsValid);
            Assert.Equal((int)CwaGacsCommonErrorCodes.CommonErrorCode.kContextNotFound, service.GetStringSetting(handle, "App", "Name", null).Error.Code);

            // A default read that meets the lost handle rebuilds the default handle and retries,
            // so it still returns the store's value.
            Assert.Equal("store", service.GetStringSetting("App", "Name", null).SettingValue.Value);
            var renewed = service.GetOrCreateDefaultHandle();
            Assert.NotSame(handle, renewed);
            Assert.True(renewed.IsValid);
        }

        [Fact]
        public void TwoStepInitReadsOnlyAfterSwitchUserContext()
        {
            SetCommonFlow(true);
            ConfigurationHelperTests.AddStore("Store1", "SR-1", StoreUrl, configured: true);
            WriteDocument(Host);
            // With initUserContext set to false, start-up is split in two: no default handle
            // exists until SwitchUserContext is called.
            GacsClientService.Init(Logger, SdkPath, initUserContext: false);
            var service = GacsClientService.SharedService();

            var early = service.GetStringSetting("App", "Name", null);
            // Before the switch, the default getter returns DefaultHandleNotAvailable as an error
            // result, while passing a null handle explicitly throws.
            Assert.Equal(GacsClientServiceError.DefaultHandleNotAvailable, early.Error.Code);
            Assert.Throws<InvalidOperationException>(() => service.GetStringSetting(null, "App", "Name", null));

            service.SwitchUserContext();
            Assert.Equal("store", service.GetStringSetting("App", "Name", null).SettingValue.Value);
        }

        [Fact]
        public void WithoutAStoreTheDefaultGettersReportNoDefaultHandle()
        {
            SetCommonFlow(true);
            var service = InitShared();
            ICtxErrorCLI error = null;

            // No store is registered, so no default handle can be built and null comes back.
            Assert.Null(service.GetOrCreateDefaultHandle());
            var result = service.GetBoolSetting("App", "Flag", null);
            // The failure is reported in the Configuration domain, and the override setters report
            // the same code through their ref error.
            Assert.Equal("Configuration", result.Error.Domain);
            Assert.Equal(GacsClientServiceError.DefaultHandleNotAvailable, result.Error.Code);
            Assert.False(service.SetUserOverrideBool("App", "Flag", true, null, ref error));
            Assert.Equal(GacsClientServiceError.DefaultHandleNotAvailable, error.Code);
        }

        [Fact]
        public void ExplicitHandleGettersCheckTheValueKind()
        {
            var service = InitCommon();
            var handle = Add(service, StoreUrl);

            Assert.True(service.GetBoolSetting(handle, "App", "Flag", null).SettingValue.Value);
            Assert.Equal(7, service.GetIntSetting(handle, "App", "Count", null).SettingValue.Value);
            Assert.Equal("store", service.GetStringSetting(handle, "App", "Name", null).SettingValue.Value);
            // The JSON getter accepts any kind of value: a string setting comes back as its JSON
            // text, quotes included.
            Assert.Equal("\"store\"", service.GetJsonSetting(handle, "App", "Name", null).SettingValue.Value);
            Assert.True(service.GetBoolSettingAttribute(handle, "App", "Doc", "on", null).SettingValue.Value);
            Assert.Equal("x", service.GetStringSettingAttribute(handle, "App", "Doc", "s", null).SettingValue.Value);
            // An object attribute comes back serialized as compact JSON.
            Assert.Equal("{\"a\":[1]}", service.GetJsonSettingAttribute(handle, "App", "Doc", "o", null).SettingValue.Value);

            // GACS library codes are compared as the int of their enum value.
            Assert.Equal((int)CwaGacsCommonErrorCodes.CommonErrorCode.kWrongType, service.GetIntSetting(handle, "App", "Name", null).Error.Code);
            Assert.Equal((int)CwaGacsCommonErrorCodes.CommonErrorCode.kNotFound, service.GetBoolSetting(handle, "Nope", "Flag", null).Error.Code);
            Assert.Equal(GacsClientServiceError.JsonAttributeNotFound, service.GetIntSettingAttribute(handle, "App", "Doc", "missing", null).Error.Code);
            Assert.Equal(GacsClientServiceError.JsonAttributeTypeMismatch, service.GetBoolSettingAttribute(handle, "App", "Doc", "n", null).Error.Code);
            // Count holds a number rather than a JSON object, so asking it for an attribute
            // reports not found, not a type mismatch.
            Assert.Equal(GacsClientServiceError.JsonAttributeNotFound, service.GetBoolSettingAttribute(handle, "App", "Count", "on", null).Error.Code);
            // A setting missing from the document reports the library's error in the CtxGacs
            // domain rather than a JSON code.
            Assert.Equal("CtxGacs", service.GetStringSettingAttribute(handle, "App", "Missing", "s", null).Error.Domain);
        }

        [Fact]
        public void UserOverridesApplyOnlyWhileTheCategoryIsOverridable()
        {
            var service = InitCommon();
            ICtxErrorCLI error = null;

            Assert.True(service.AreSettingsOverridableForCategory("App", null).SettingValue.Value);
            Assert.True(service.SetUserOverrideBool("App", "Flag", false, null, ref error));
            Assert.True(service.SetUserOverrideInt("App", "Count", 9, null, ref error));
            Assert.True(service.SetUserOverrideString("App", "Name", "mine", null, ref error));
            Assert.False(service.GetBoolSetting("App", "Flag", null).SettingValue.Value);
            Assert.Equal(9, service.GetIntSetting("App", "Count", null).SettingValue.Value);
            Assert.Equal("mine", service.GetStringSetting("App", "Name", null).SettingValue.Value);
            // Overrides are stored under HKCU\Software\Obrotro\GACS\UserOverrides\<category>. The
            // int override is stored as a number, so GetValue returns the int 9.
            using (var stored = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\GACS\UserOverrides\App"))
                Assert.Equal(9, stored.GetValue("Count"));

            // A JSON setting's string override is parsed by the attribute getters.
            Assert.True(service.SetUserOverrideString("App", "Doc", "{not json", null, ref error));
            // The attribute getters parse the override text, so malformed JSON gives
            // JsonParseError and an empty string gives JsonEmptyValue.
            Assert.Equal(GacsClientServiceError.JsonParseError, service.GetBoolSettingAttribute("App", "Doc", "on", null).Error.Code);
            Assert.True(service.SetUserOverrideString("App", "Doc", "", null, ref error));
            Assert.Equal(GacsClientServiceError.JsonEmptyValue, service.GetIntSettingAttribute("App", "Doc", "n", null).Error.Code);

            Assert.True(service.RemoveUserOverride("App", "Name", ref error));
            Assert.Equal("store", service.GetStringSetting("App", "Name", null).SettingValue.Value);
            // Clearing all overrides deletes the whole UserOverrides key, not just its values.
            Assert.True(service.ClearAllUserOverrides(ref error));
            Assert.Equal(7, service.GetIntSetting("App", "Count", null).SettingValue.Value);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\GACS\UserOverrides"));
            // The test expects every successful call above to leave error null.
            Assert.Null(error);
        }

        [Fact]
        public void OverridesAreRefusedWhenNotOverridableOrUnknown()
        {
            var service = InitCommon();
            ICtxErrorCLI error = null;

            Assert.False(service.AreSettingsOverridableForCategory("Locked", null).SettingValue.Value);
            Assert.False(service.SetUserOverrideString("Locked", "Name", "mine", null, ref error));
            Assert.Equal(GacsClientServiceError.SettingsNotOverridable, error.Code);

            // A value stored anyway is ignored while the category is not overridable.
            Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\GACS\UserOverrides\Locked").SetValue("Name", "mine");
            Assert.Equal("locked", service.GetStringSetting("Locked", "Name", null).SettingValue.Value);

            // Cleared so that the assertion below checks only what this call reports.
            error = null;
            Assert.False(service.SetUserOverrideInt("Unknown", "Count", 1, null, ref error));
            // An unknown category fails with the GACS library's error rather than one of the
            // service's own codes.
            Assert.Equal("CtxGacs", error.Domain);
            // A backslash in the setting name makes the parameters invalid.
            Assert.False(service.SetUserOverrideBool("App", "Bad\\Key", true, null, ref error));
            Assert.Equal(GacsClientServiceError.UserOverrideInvalidParameter, error.Code);
        }

        [Fact]
        public void LegacyApisAreNotSupportedInTheCommonFlow()
        {
            var service = InitCommon();

            // Each of these belongs to the legacy flow and throws here instead of returning an
            // error result.
            Assert.Throws<NotSupportedException>(() => service.RemoveBlocks(2, "https://store.example.com/"));
            Assert.Throws<NotSupportedException>(() => service.ResetStorage(2));
            Assert.Throws<NotSupportedException>(() => service.VerifyCertChain("pem"));
            Assert.Throws<NotSupportedException>(() => service.VerifyCertChainV2("signature", "data"));
            Assert.Throws<NotSupportedException>(() => service.GetSubPathCount(1, "Stores"));
            Assert.Throws<NotSupportedException>(() => service.GetSubPath(1, "Stores", 0));
            Assert.Throws<NotSupportedException>(() => service.GetString(1, "App", "Name"));
            Assert.Throws<NotSupportedException>(() => service.GetFeatureFlag("Flag"));
            Assert.Throws<NotSupportedException>(() => service.GetFeatureFlagWithoutLD("Flag"));
        }
    }
}
