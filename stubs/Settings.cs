// Stand-in for the legacy settings library (Settings.CtxSettings). Settings live in the registry,
// one root per storage: policy HKLM\SOFTWARE\Policies\Obrotro\Settings, user HKCU\Software\Obrotro\Settings,
// machine HKLM\SOFTWARE\Obrotro\Settings; below a root, <category> holds values named by key.
// Reads look in policy, then user, then machine. Status 0 is success; the other codes are this stand-in's own.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CtxUtils.CLI;
using Microsoft.Win32;

namespace Settings
{
    public static class CtxSettingsConst
    {
        public enum SettingsFromStorage : uint
        {
            SETTINGS_FROM_ALL = 1
        }
    }

    public sealed class CtxSettings
    {
        public const int STATUS_SUCCESS = 0;
        public const int STATUS_NOT_FOUND = 1;
        public const int STATUS_INVALID_ARGUMENT = 2;
        public const int STATUS_WRONG_TYPE = 3;
        public const int STATUS_INVALID_STORAGE = 4;
        public const int STATUS_CERT_INVALID = 5;

        private const string PolicyRoot = @"SOFTWARE\Policies\Obrotro\Settings";
        private const string Root = @"Software\Obrotro\Settings";

        private static readonly CtxSettings instance = new CtxSettings();
        private static X509Certificate2 lastVerifiedLeaf;

        public static CtxSettings GetSettings() => instance;

        /// <summary>False when a non-empty sdkPath is not an existing folder.</summary>
        public bool Init(string sdkPath, uint entry)
        {
            return string.IsNullOrEmpty(sdkPath) || Directory.Exists(sdkPath);
        }

        public static int GetBoolean(uint entry, string category, string key, ref bool value, uint storage)
        {
            var status = Read(category, key, storage, out var raw);
            if (status != STATUS_SUCCESS)
                return status;
            if (raw is int number)
            {
                value = number != 0;
                return STATUS_SUCCESS;
            }
            if (bool.TryParse(raw as string, out var parsed))
            {
                value = parsed;
                return STATUS_SUCCESS;
            }
            if (int.TryParse(raw as string, out var parsedNumber))
            {
                value = parsedNumber != 0;
                return STATUS_SUCCESS;
            }
            return STATUS_WRONG_TYPE;
        }

        public static int GetNumeric(uint entry, string category, string key, ref int value, CtxSettingsConst.SettingsFromStorage storage)
        {
            var status = Read(category, key, (uint)storage, out var raw);
            if (status != STATUS_SUCCESS)
                return status;
            if (raw is int number)
            {
                value = number;
                return STATUS_SUCCESS;
            }
            if (int.TryParse(raw as string, out var parsed))
            {
                value = parsed;
                return STATUS_SUCCESS;
            }
            return STATUS_WRONG_TYPE;
        }

        public static int GetString(uint entry, string category, string key, out string value, CtxSettingsConst.SettingsFromStorage storage)
        {
            value = null;
            var status = Read(category, key, (uint)storage, out var raw);
            if (status != STATUS_SUCCESS)
                return status;
            if (!(raw is string) && !(raw is int))
                return STATUS_WRONG_TYPE;
            value = raw.ToString();
            return STATUS_SUCCESS;
        }

        /// <summary>Overridable unless the policy root holds the category.</summary>
        public static int GetPermission(uint entry, string category, ref bool overridable)
        {
            if (string.IsNullOrEmpty(category))
                return STATUS_INVALID_ARGUMENT;
            using (var policy = Registry.LocalMachine.OpenSubKey(PolicyRoot + @"\" + category))
            {
                overridable = policy == null;
            }
            return STATUS_SUCCESS;
        }

        public static int SetBoolean(uint storage, uint entry, string category, string key, bool value) =>
            Write(storage, category, key, value ? 1 : 0, RegistryValueKind.DWord);

        public static int SetNumeric(uint storage, uint entry, string category, string key, int value) =>
            Write(storage, category, key, value, RegistryValueKind.DWord);

        public static int SetString(uint storage, uint entry, string category, string key, string value) =>
            Write(storage, category, key, value ?? string.Empty, RegistryValueKind.String);

        public static int RemoveString(uint storage, uint entry, string category, string key)
        {
            if (storage != (uint)EntryFrom.USER)
                return STATUS_INVALID_STORAGE;
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(key))
                return STATUS_INVALID_ARGUMENT;
            using (var user = Registry.CurrentUser.OpenSubKey(Root + @"\" + category, true))
            {
                user?.DeleteValue(key, false);
            }
            return STATUS_SUCCESS;
        }

        public static int ResetStorage(uint storage)
        {
            if (storage != (uint)EntryFrom.USER)
                return STATUS_INVALID_STORAGE;
            Registry.CurrentUser.DeleteSubKeyTree(Root, false);
            return STATUS_SUCCESS;
        }

        /// <summary>Removes the key Blocks\&lt;url made a key name&gt; of the user storage.</summary>
        public static int RemoveBlocks(uint storage, string url)
        {
            if (storage != (uint)EntryFrom.USER)
                return STATUS_INVALID_STORAGE;
            if (string.IsNullOrEmpty(url))
                return STATUS_INVALID_ARGUMENT;
            var name = new string(url.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
            using (var blocks = Registry.CurrentUser.OpenSubKey(Root + @"\Blocks", true))
            {
                if (blocks == null || !blocks.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                    return STATUS_NOT_FOUND;
                blocks.DeleteSubKeyTree(name);
            }
            return STATUS_SUCCESS;
        }

        public static int GetSubPathCount(uint entry, string path, ref int count)
        {
            var subPaths = SubPaths(path);
            if (subPaths == null)
                return STATUS_NOT_FOUND;
            count = subPaths.Count;
            return STATUS_SUCCESS;
        }

        public static int GetSubPath(uint entry, string path, int index, out string subPath)
        {
            subPath = null;
            var subPaths = SubPaths(path);
            if (subPaths == null)
                return STATUS_NOT_FOUND;
            if (index < 0 || index >= subPaths.Count)
                return STATUS_INVALID_ARGUMENT;
            subPath = subPaths[index];
            return STATUS_SUCCESS;
        }

        /// <summary>The feature-flag service's value when it has the flag, else the settings value.</summary>
        public static int GetFeatureFlag(string name, ref bool enabled)
        {
            if (Obrotro.FeatureFlagsWrapper.FeatureFlagHelper.TryGetFlag(name, out var value))
            {
                enabled = value;
                return STATUS_SUCCESS;
            }
            return GetFeatureFlagWithoutLD(name, ref enabled);
        }

        public static int GetFeatureFlagWithoutLD(string name, ref bool enabled) =>
            GetBoolean((uint)EntryFrom.JS, "FeatureFlags", name, ref enabled, (uint)CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL);

        /// <summary>0 when the PEM's certificates form a chain, each signed by the next, ending in a self-signed root.</summary>
        public static int VerifyCertChain(string publicKeyPem)
        {
            try
            {
                var chain = ReadPem(publicKeyPem ?? string.Empty);
                if (chain.Count == 0)
                    return STATUS_CERT_INVALID;
                for (int i = 0; i < chain.Count; i++)
                {
                    var issuer = chain[Math.Min(i + 1, chain.Count - 1)];
                    if (chain[i].IssuerName.Name != issuer.SubjectName.Name || !IsSignedBy(chain[i], issuer))
                        return STATUS_CERT_INVALID;
                }
                lastVerifiedLeaf = chain[0];
                return STATUS_SUCCESS;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return STATUS_CERT_INVALID;
            }
        }

        /// <summary>0 when the base64 signature verifies the UTF-8 data (SHA-256) with the last accepted chain's leaf.</summary>
        public static int VerifyCertChainV2(string signature, string data)
        {
            var leaf = lastVerifiedLeaf;
            if (leaf == null || signature == null || data == null)
                return STATUS_CERT_INVALID;
            try
            {
                using (var rsa = leaf.GetRSAPublicKey())
                {
                    var ok = rsa != null && rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    return ok ? STATUS_SUCCESS : STATUS_CERT_INVALID;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return STATUS_CERT_INVALID;
            }
        }

        private static int Read(string category, string key, uint storage, out object raw)
        {
            raw = null;
            if (storage != (uint)CtxSettingsConst.SettingsFromStorage.SETTINGS_FROM_ALL)
                return STATUS_INVALID_STORAGE;
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(key))
                return STATUS_INVALID_ARGUMENT;
            foreach (var (hive, root) in Roots())
            {
                using (var settings = hive.OpenSubKey(root + @"\" + category))
                {
                    raw = settings?.GetValue(key);
                }
                if (raw != null)
                    return STATUS_SUCCESS;
            }
            return STATUS_NOT_FOUND;
        }

        private static int Write(uint storage, string category, string key, object value, RegistryValueKind kind)
        {
            if (storage != (uint)EntryFrom.USER)
                return STATUS_INVALID_STORAGE;
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(key))
                return STATUS_INVALID_ARGUMENT;
            using (var user = Registry.CurrentUser.CreateSubKey(Root + @"\" + category))
            {
                user.SetValue(key, value, kind);
            }
            return STATUS_SUCCESS;
        }

        private static IEnumerable<(RegistryKey hive, string root)> Roots()
        {
            yield return (Registry.LocalMachine, PolicyRoot);
            yield return (Registry.CurrentUser, Root);
            yield return (Registry.LocalMachine, Root);
        }

        /// <summary>The sub-keys of path over all storages, ordered; null when no storage has path.</summary>
        private static List<string> SubPaths(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            List<string> names = null;
            foreach (var (hive, root) in Roots())
            {
                using (var key = hive.OpenSubKey(root + @"\" + path))
                {
                    if (key != null)
                        (names ??= new List<string>()).AddRange(key.GetSubKeyNames());
                }
            }
            return names?.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<X509Certificate2> ReadPem(string pem)
        {
            const string begin = "-----BEGIN CERTIFICATE-----";
            const string end = "-----END CERTIFICATE-----";
            var certificates = new List<X509Certificate2>();
            for (int start = pem.IndexOf(begin, StringComparison.Ordinal); start >= 0; start = pem.IndexOf(begin, start, StringComparison.Ordinal))
            {
                start += begin.Length;
                int stop = pem.IndexOf(end, start, StringComparison.Ordinal);
                if (stop < 0)
                    throw new FormatException("Unterminated PEM certificate.");
                certificates.Add(new X509Certificate2(Convert.FromBase64String(pem.Substring(start, stop - start))));
                start = stop + end.Length;
            }
            return certificates;
        }

        /// <summary>Checks the certificate's RSA signature over its to-be-signed part with the issuer's key.</summary>
        private static bool IsSignedBy(X509Certificate2 certificate, X509Certificate2 issuer)
        {
            var der = certificate.RawData;
            int offset = 0;
            ReadHeader(der, ref offset, out _);                    // Certificate SEQUENCE
            int tbsStart = offset;
            ReadHeader(der, ref offset, out var tbsLength);        // tbsCertificate
            offset += tbsLength;
            var tbs = new byte[offset - tbsStart];
            Array.Copy(der, tbsStart, tbs, 0, tbs.Length);
            ReadHeader(der, ref offset, out var algorithmLength);  // signatureAlgorithm
            offset += algorithmLength;
            ReadHeader(der, ref offset, out var signatureLength);  // signatureValue BIT STRING
            var signature = new byte[signatureLength - 1];         // skip the unused-bits byte
            Array.Copy(der, offset + 1, signature, 0, signature.Length);

            var hash = certificate.SignatureAlgorithm.Value switch
            {
                "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
                "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
                "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
                _ => throw new CryptographicException("Unsupported signature algorithm " + certificate.SignatureAlgorithm.Value)
            };
            using (var rsa = issuer.GetRSAPublicKey())
            {
                return rsa != null && rsa.VerifyData(tbs, signature, hash, RSASignaturePadding.Pkcs1);
            }
        }

        private static void ReadHeader(byte[] der, ref int offset, out int length)
        {
            offset++; // tag
            int first = der[offset++];
            if (first < 0x80)
            {
                length = first;
                return;
            }
            length = 0;
            for (int i = 0; i < (first & 0x7f); i++)
                length = (length << 8) | der[offset++];
        }
    }
}
