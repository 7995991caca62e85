/*
 * Reads, writes and deletes per-user override values under HKEY_CURRENT_USER, using the category
 * as one subkey below a fixed base path and the key as the value name. Each per-value method first
 * validates category and key, then opens or creates the category subkey and reports any failure as
 * a false return plus a ref error, instead of throwing. Readers convert loosely: booleans accept
 * DWORDs and bool-like or numeric strings, and integers go through Convert.ToInt32. Writers store
 * bools and ints as DWORD and strings as REG_SZ, while ClearAll removes the whole base tree. No
 * state is kept between calls.
 */
using System;
using CtxUtils.CLI;
using Microsoft.Win32;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Pure .NET Registry-based implementation of the user override storage.
    /// Stores override settings at HKCU\SOFTWARE\Obrotro\GACS\UserOverrides\[Category]\[Key].
    /// Operations are performed via pure .NET (Microsoft.Win32.Registry).
    /// </summary>
    internal sealed class RegistryUserOverrideStorage : IGacsUserOverrideStorage
    {
        /// <summary>
        /// The category is appended as a single subkey segment, e.g. category "Ui" with key "Theme"
        /// reads or writes the value "Theme" under ...\UserOverrides\Ui.
        /// </summary>
        private const string RegistryBasePath = @"Software\Obrotro\GACS\UserOverrides";

        /// <summary>
        /// Validates category and key names for security.
        /// </summary>
        private static bool ValidateInputs(string category, string key, ref ICtxErrorCLI error)
        {
            // Null, empty or whitespace-only names are rejected before any registry access; all
            // three checks report the same invalid-parameter code, so a caller cannot tell which
            // one failed.
            if (string.IsNullOrWhiteSpace(category))
            {
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideInvalidParameter);
                return false;
            }
            if (string.IsNullOrWhiteSpace(key))
            {
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideInvalidParameter);
                return false;
            }
            // Check for invalid registry path characters
            if (category.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0 ||
                key.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                // Because the path is built by string formatting, rejecting the backslash keeps
                // category to one subkey level; "a\b" would otherwise open UserOverrides\a\b.
                error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideInvalidParameter);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps .NET exceptions to CtxErrorCLI codes for registry operations.
        /// </summary>
        private static void HandleRegistryException(Exception ex, ref ICtxErrorCLI error)
        {
            // Anything not recognized falls back to the generic registry error. FormatException,
            // OverflowException and InvalidCastException are not ArgumentExceptions, so a failed
            // Convert.ToInt32 in the getters is reported as a registry error, not as an invalid
            // parameter or value.
            int errorCode = GacsClientServiceError.UserOverrideRegistryError;
            if (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
            {
                errorCode = GacsClientServiceError.UserOverrideAccessDenied;
            }
            else if (ex is ArgumentException)
            {
                errorCode = GacsClientServiceError.UserOverrideInvalidParameter;
            }
            error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, errorCode);
        }

        /// <summary>
        /// Retrieves a Boolean override.
        /// </summary>
        public bool GetBoolOverride(string category, string key, out bool value, ref ICtxErrorCLI error)
        {
            // The out value is set to false up front so it is defined on every failure path;
            // callers must check the return value, not the out value.
            value = false;
            if (!ValidateInputs(category, key, ref error))
                return false;

            try
            {
                // Opened read-only. A missing category subkey and a missing value both report not
                // found.
                using (RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(@$"{RegistryBasePath}\{category}", false))
                {
                    if (registryKey == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideNotFound);
                        return false;
                    }

                    object? rawValue = registryKey.GetValue(key);
                    if (rawValue == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideNotFound);
                        return false;
                    }

                    // Handle both DWORD and string representations
                    switch (rawValue)
                    {
                        case bool boolVal:
                            value = boolVal;
                            return true;
                        // DWORD values come back as int, and any non-zero value counts as true,
                        // e.g. 2 gives true.
                        case int intVal:
                            value = intVal != 0;
                            return true;
                        // Strings are tried first as "true"/"false" in any case, then as integers,
                        // so "1" gives true and "0" false; text such as "yes" fails both and is
                        // reported as an invalid value.
                        case string strVal:
                            if (bool.TryParse(strVal, out bool parsedBool))
                            {
                                value = parsedBool;
                                return true;
                            }
                            if (int.TryParse(strVal, out int parsedInt))
                            {
                                value = parsedInt != 0;
                                return true;
                            }
                            error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideInvalidValue);
                            return false;
                        // Other types, such as a QWORD long or binary data, go through
                        // Convert.ToInt32. A long outside the int range or a byte array throws,
                        // and that is mapped by HandleRegistryException.
                        default:
                            try
                            {
                                value = Convert.ToInt32(rawValue) != 0;
                            }
                            catch (Exception ex)
                            {
                                HandleRegistryException(ex, ref error);
                                return false;
                            }
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }

        /// <summary>
        /// Retrieves an Integer override.
        /// </summary>
        public bool GetIntOverride(string category, string key, out int value, ref ICtxErrorCLI error)
        {
            value = 0;
            if (!ValidateInputs(category, key, ref error))
                return false;

            try
            {
                using (RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(@$"{RegistryBasePath}\{category}", false))
                {
                    if (registryKey == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideNotFound);
                        return false;
                    }

                    object? rawValue = registryKey.GetValue(key);
                    if (rawValue == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideNotFound);
                        return false;
                    }

                    try
                    {
                        // Convert.ToInt32 accepts DWORD ints and numeric strings such as "42". A
                        // non-numeric string, binary data or an out-of-range QWORD throws and is
                        // reported through HandleRegistryException.
                        value = Convert.ToInt32(rawValue);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        HandleRegistryException(ex, ref error);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }

        /// <summary>
        /// Retrieves a String override.
        /// </summary>
        public bool GetStringOverride(string category, string key, out string? value, ref ICtxErrorCLI error)
        {
            value = null;
            if (!ValidateInputs(category, key, ref error))
                return false;

            try
            {
                using (RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(@$"{RegistryBasePath}\{category}", false))
                {
                    if (registryKey == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideNotFound);
                        return false;
                    }

                    object? rawValue = registryKey.GetValue(key);
                    if (rawValue == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideNotFound);
                        return false;
                    }

                    // Any stored type is returned as its ToString text, so a DWORD 5 reads back as
                    // "5", while a multi-string value yields its .NET type name rather than its
                    // contents.
                    value = rawValue.ToString();
                    return true;
                }
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }

        /// <summary>
        /// Sets a Boolean override.
        /// </summary>
        public bool SetBoolOverride(string category, string key, bool value, ref ICtxErrorCLI error)
        {
            if (!ValidateInputs(category, key, ref error))
                return false;

            try
            {
                // CreateSubKey opens or creates the category key, and the base path above it, with
                // write access, so a setter works for a category that has never been written.
                using (RegistryKey? registryKey = Registry.CurrentUser.CreateSubKey(@$"{RegistryBasePath}\{category}"))
                {
                    if (registryKey == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideAccessDenied);
                        return false;
                    }
                    // Stored as DWORD 1 or 0, which GetBoolOverride reads back through its int
                    // case.
                    registryKey.SetValue(key, value ? 1 : 0, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }

        /// <summary>
        /// Sets an Integer override.
        /// </summary>
        public bool SetIntOverride(string category, string key, int value, ref ICtxErrorCLI error)
        {
            if (!ValidateInputs(category, key, ref error))
                return false;

            try
            {
                using (RegistryKey? registryKey = Registry.CurrentUser.CreateSubKey(@$"{RegistryBasePath}\{category}"))
                {
                    if (registryKey == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideAccessDenied);
                        return false;
                    }
                    // Stored as a DWORD, which GetIntOverride reads back through Convert.ToInt32.
                    registryKey.SetValue(key, value, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }

        /// <summary>
        /// Sets a String override.
        /// </summary>
        public bool SetStringOverride(string category, string key, string? value, ref ICtxErrorCLI error)
        {
            if (!ValidateInputs(category, key, ref error))
                return false;

            // Null is written as an empty string, so a later GetStringOverride returns "" rather
            // than not found.
            if (value == null)
            {
                value = string.Empty;
            }

            try
            {
                using (RegistryKey? registryKey = Registry.CurrentUser.CreateSubKey(@$"{RegistryBasePath}\{category}"))
                {
                    if (registryKey == null)
                    {
                        error = new CtxErrorCLI(GacsClientServiceError.ErrorDomainUserOverrideStorage, GacsClientServiceError.UserOverrideAccessDenied);
                        return false;
                    }
                    registryKey.SetValue(key, value, RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }

        /// <summary>
        /// Removes a specific override.
        /// </summary>
        public bool RemoveOverride(string category, string key, ref ICtxErrorCLI error)
        {
            if (!ValidateInputs(category, key, ref error))
                return false;

            try
            {
                // Opened writable because DeleteValue needs write access; a category that does not
                // exist counts as already removed.
                using (RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(@$"{RegistryBasePath}\{category}", true))
                {
                    if (registryKey == null)
                    {
                        return true; // GACS_SUCCESS: already removed
                    }

                    // Passing false keeps removal idempotent: deleting an absent value still
                    // returns true. The category subkey stays even after its last value is
                    // deleted.
                    registryKey.DeleteValue(key, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }

        /// <summary>
        /// Clears all overrides.
        /// </summary>
        public bool ClearAll(ref ICtxErrorCLI error)
        {
            try
            {
                // Deletes the base key and every category beneath it. Passing false means a
                // missing tree is not an error, so repeated calls return true. ClearAll does no
                // input validation and touches error only on failure.
                Registry.CurrentUser.DeleteSubKeyTree(RegistryBasePath, false);
                return true;
            }
            catch (Exception ex)
            {
                HandleRegistryException(ex, ref error);
                return false;
            }
        }
    }
}
