/*
 * Tests the legacy flow, where the shared service reads settings straight from Obrotro registry
 * keys: typed getters, JSON attribute getters, user overrides, the older storage and feature-flag
 * calls, and certificate checks. Each test writes its keys first and only then calls InitShared,
 * and RegistryTest removes those keys before and after every test.
 */
using System.Text;
using CtxGacs.CLI;
using CtxUtils.CLI;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace LibGacsClientService.Net.Tests
{
    public sealed class LegacyFlowTests : RegistryTest
    {
        /// <summary>
        /// Per-user settings live under HKCU; PolicySettings is used with HKLM, where a value takes
        /// precedence over the same one in user storage.
        /// </summary>
        private const string UserSettings = @"Software\Obrotro\Settings";
        private const string PolicySettings = @"SOFTWARE\Policies\Obrotro\Settings";

        [Fact]
        public void SettingsAreReadFromTheLegacyStoragesPolicyFirst()
        {
            Set(Registry.CurrentUser, UserSettings + @"\App", "Enabled", 1);
            Set(Registry.CurrentUser, UserSettings + @"\App", "Count", 7);
            Set(Registry.CurrentUser, UserSettings + @"\App", "Name", "user");
            // Name exists both for the user and in policy; the getter is expected to return the
            // policy text.
            Set(Registry.LocalMachine, PolicySettings + @"\App", "Name", "policy");
            // Json exists only in the non-policy machine branch, which the getters read as well.
            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\Settings\App", "Json", "{\"a\":1}");
            var service = InitShared();

            Assert.True(service.GetBoolSetting("App", "Enabled", null).SettingValue.Value);
            Assert.Equal(7, service.GetIntSetting("App", "Count", null).SettingValue.Value);
            Assert.Equal("policy", service.GetStringSetting("App", "Name", null).SettingValue.Value);
            Assert.Equal("{\"a\":1}", service.GetJsonSetting("App", "Json", null).SettingValue.Value);
            // In this flow no default handle is created; the call returns null.
            Assert.Null(service.GetOrCreateDefaultHandle());

            var missing = service.GetStringSetting("App", "Missing", null);
            Assert.False(missing.IsSuccess);
            Assert.Equal("LibGacsClientService.Net.Legacy", missing.Error.Domain);
            Assert.NotEqual(0, missing.Error.Code);
            // An empty category is rejected with code 3001 by a getter and by the overridable
            // check alike.
            Assert.Equal(3001, service.GetIntSetting("", "Count", null).Error.Code);
            Assert.Equal(3001, service.AreSettingsOverridableForCategory("", null).Error.Code);
        }

        [Fact]
        public void AttributeGettersReadOneTopLevelAttributeOrReportTheJsonError()
        {
            // Doc holds one value of each JSON kind at the top level; the attribute getters read
            // only these direct members.
            Set(Registry.CurrentUser, UserSettings + @"\App", "Doc", "{\"on\":true,\"n\":42,\"s\":\"x\",\"o\":{\"a\":[1]}}");
            Set(Registry.CurrentUser, UserSettings + @"\App", "Bad", "{not json");
            Set(Registry.CurrentUser, UserSettings + @"\App", "Empty", "");
            Set(Registry.CurrentUser, UserSettings + @"\App", "List", "[1]");
            var service = InitShared();

            Assert.True(service.GetBoolSettingAttribute("App", "Doc", "on", null).SettingValue.Value);
            Assert.Equal(42, service.GetIntSettingAttribute("App", "Doc", "n", null).SettingValue.Value);
            Assert.Equal("x", service.GetStringSettingAttribute("App", "Doc", "s", null).SettingValue.Value);
            // An object attribute comes back as compact JSON text, not as a typed value.
            Assert.Equal("{\"a\":[1]}", service.GetJsonSettingAttribute("App", "Doc", "o", null).SettingValue.Value);

            Assert.Equal((int)StatusCodesCLI.ATTRIBUTE_NOT_FOUND, service.GetBoolSettingAttribute("App", "Doc", "missing", null).Error.Code);
            // List is an array, so it has no named attributes and n is reported as not found
            // rather than as a type error.
            Assert.Equal((int)StatusCodesCLI.ATTRIBUTE_NOT_FOUND, service.GetIntSettingAttribute("App", "List", "n", null).Error.Code);
            // s is a string, so asking for it as an int fails with the wrong-type code.
            Assert.Equal((int)StatusCodesCLI.ATTRIBUTE_WRONG_TYPE, service.GetIntSettingAttribute("App", "Doc", "s", null).Error.Code);
            Assert.Equal((int)StatusCodesCLI.JSON_PARSE_FAILED, service.GetStringSettingAttribute("App", "Bad", "s", null).Error.Code);
            // An empty value is not treated as a parse failure but as an invalid JSON value.
            Assert.Equal((int)StatusCodesCLI.JSON_VALUE_INVALID, service.GetJsonSettingAttribute("App", "Empty", "s", null).Error.Code);
            // A missing setting fails before any attribute lookup, with the legacy domain like the
            // plain getters.
            Assert.Equal("LibGacsClientService.Net.Legacy", service.GetBoolSettingAttribute("App", "Missing", "on", null).Error.Domain);
        }

        [Fact]
        public void UserOverridesAreWrittenToTheUserStorageAndRemoved()
        {
            // A policy value under Locked makes that category non-overridable; Open has no policy
            // key at all.
            Set(Registry.LocalMachine, PolicySettings + @"\Locked", "Value", 1);
            var service = InitShared();
            ICtxErrorCLI error = null;

            Assert.True(service.AreSettingsOverridableForCategory("Open", null).SettingValue.Value);
            Assert.False(service.AreSettingsOverridableForCategory("Locked", null).SettingValue.Value);

            Assert.True(service.SetUserOverrideBool("Open", "Flag", true, null, ref error));
            Assert.True(service.SetUserOverrideInt("Open", "Number", 5, null, ref error));
            Assert.True(service.SetUserOverrideString("Open", "Text", "mine", null, ref error));
            Assert.True(service.GetBoolSetting("Open", "Flag", null).SettingValue.Value);
            Assert.Equal(5, service.GetIntSetting("Open", "Number", null).SettingValue.Value);
            Assert.Equal("mine", service.GetStringSetting("Open", "Text", null).SettingValue.Value);

            // Removing one override leaves the others; clearing then drops Number too, and every
            // call leaves error null.
            Assert.True(service.RemoveUserOverride("Open", "Text", ref error));
            Assert.False(service.GetStringSetting("Open", "Text", null).IsSuccess);
            Assert.True(service.ClearAllUserOverrides(ref error));
            Assert.False(service.GetIntSetting("Open", "Number", null).IsSuccess);
            Assert.Null(error);
        }

        [Fact]
        public void LegacyStorageApisActOnTheUserStorage()
        {
            Set(Registry.CurrentUser, UserSettings + @"\Blocks\store.example.com", "Blocked", 1);
            Set(Registry.CurrentUser, UserSettings + @"\Stores\b", "Name", "B");
            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\Settings\Stores\a", "Name", "A");
            Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\Settings\FeatureFlags", "Machine", 1);
            Set(Registry.CurrentUser, @"Software\Obrotro\FeatureFlags", "Remote", 0);
            Set(Registry.CurrentUser, UserSettings + @"\FeatureFlags", "Remote", 1);
            var service = InitShared();
            uint user = (uint)EntryFrom.USER;

            // Stores counts two subkeys: b from the user branch and a from the machine branch.
            Assert.Equal((0, 2), service.GetSubPathCount((uint)EntryFrom.JS, "Stores"));
            Assert.Equal((0, "b"), service.GetSubPath((uint)EntryFrom.JS, "Stores", 1));
            // Index 2 is past the count of two, so it fails with a nonzero status.
            Assert.NotEqual(0, service.GetSubPath((uint)EntryFrom.JS, "Stores", 2).Item1);
            Assert.Equal((0, "B"), service.GetString((uint)EntryFrom.JS, @"Stores\b", "Name"));

            Assert.Equal((0, true), service.GetFeatureFlag("Machine"));
            // The feature-flag service's value wins over the settings value.
            Assert.Equal((0, false), service.GetFeatureFlag("Remote"));
            // Without the feature-flag service the settings value 1 is returned for Remote.
            Assert.Equal((0, true), service.GetFeatureFlagWithoutLD("Remote"));
            Assert.NotEqual(0, service.GetFeatureFlagWithoutLD("Unknown").Item1);

            // The first removal deletes the block for the host; the second finds nothing and
            // fails.
            Assert.Equal(0, service.RemoveBlocks(user, "store.example.com"));
            Assert.NotEqual(0, service.RemoveBlocks(user, "store.example.com"));
            Assert.Equal(0, service.ResetStorage(user));
            // Resetting user storage drops b, leaving only the machine store a.
            Assert.Equal((0, 1), service.GetSubPathCount((uint)EntryFrom.JS, "Stores"));
        }

        [Fact]
        public void CertificateChainsAndSignaturesAreVerified()
        {
            var rootKey = NewKey();
            var leafKey = NewKey();
            // Root is self-signed; leaf has its own key but is signed with the root's private key;
            // stranger copies the root's name but signs itself with the leaf key.
            var root = Issue("CN=Test Root", rootKey.Public, "CN=Test Root", rootKey.Private);
            var leaf = Issue("CN=Test Leaf", leafKey.Public, "CN=Test Root", rootKey.Private);
            var stranger = Issue("CN=Test Root", leafKey.Public, "CN=Test Root", leafKey.Private);
            var signer = SignerUtilities.GetSigner("SHA256WITHRSA");
            signer.Init(true, leafKey.Private);
            var data = Encoding.UTF8.GetBytes("payload");
            signer.BlockUpdate(data, 0, data.Length);
            // The signature covers the UTF-8 bytes of payload and is made with the leaf's private
            // key, so only the leaf's public key verifies it.
            var signature = Convert.ToBase64String(signer.GenerateSignature());
            var service = InitShared();

            Assert.Equal(0, service.VerifyCertChain(Pem(leaf) + Pem(root)));
            // VerifyCertChainV2 receives no certificate; it is called on the same service after
            // the chain check and accepts only the unchanged text.
            Assert.Equal(0, service.VerifyCertChainV2(signature, "payload"));
            Assert.NotEqual(0, service.VerifyCertChainV2(signature, "tampered"));

            // The leaf was not signed by a root of the same name but another key.
            Assert.NotEqual(0, service.VerifyCertChain(Pem(leaf) + Pem(stranger)));
            Assert.NotEqual(0, service.VerifyCertChain("no certificate"));
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            // Each call returns a fresh 2048-bit RSA key pair.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        private static X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, string issuer, AsymmetricKeyParameter signingKey)
        {
            var generator = new X509V3CertificateGenerator();
            // Every certificate gets serial 1; they are told apart by name and key. The one-day
            // margin either side of now keeps them valid when checked.
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(publicKey);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey));
        }

        /// <summary>
        /// Base64 of the DER encoding on one unwrapped line between the PEM markers; chains are
        /// passed as PEM blocks joined end to end.
        /// </summary>
        private static string Pem(X509Certificate certificate) =>
            "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.GetEncoded()) + "\n-----END CERTIFICATE-----\n";
    }
}
