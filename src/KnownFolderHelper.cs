/*
 * Turns an optional Windows identity into a user's LocalAppData path through one shell call. A
 * null identity sends a zero token, so the shell resolves the folder for the current process
 * token. Otherwise the identity's access token is pinned for the duration of the call. Every
 * failure path logs and returns null. The finally block frees the shell-allocated string and drops
 * the handle reference on each exit.
 */
using CtxUtils.CLI;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace LibGacsClientService.Net
{
    /// <summary>
    /// Resolves the current Windows user's personal <c>%LOCALAPPDATA%</c> folder by
    /// calling <c>SHGetKnownFolderPath(FOLDERID_LocalAppData, flags, hToken, ...)</c>
    /// with an optional impersonation token handle.
    /// </summary>
    internal static class KnownFolderHelper
    {
        private const uint KF_FLAG_DONT_VERIFY = 0x00004000;

        // {F1B32785-6FBA-4FCF-9D55-7B8E7F157091}
        private static readonly System.Guid FOLDERID_LocalAppData =
            new System.Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

        /// <summary>
        /// The shell allocates the returned string, and the caller must free it with
        /// Marshal.FreeCoTaskMem. The int result is an HRESULT.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] System.Guid rfid,
            uint dwFlags,
            System.IntPtr hToken,
            out System.IntPtr pszPath);

        /// <summary>
        /// Retrieves the personal LocalAppData folder path for the given Windows identity using
        /// <c>SHGetKnownFolderPath</c>. When <paramref name="userIdentity"/> is <c>null</c>, the
        /// current process token is used. Returns <c>null</c> on any failure.
        /// </summary>
        public static string GetLocalAppData(WindowsIdentity userIdentity, ICtxUtilsLoggerDelegateCLI logger)
        {
            // This is captured before the try so the finally block can release it. It is null when
            // no identity is given.
            var safeHandle = userIdentity?.AccessToken;
            bool refTaken = false;
            System.IntPtr pszPath = System.IntPtr.Zero;

            try
            {
                // A zero token tells the shell to use the calling process's own token.
                System.IntPtr hToken = System.IntPtr.Zero;
                if (userIdentity != null)
                {
                    if (safeHandle == null || safeHandle.IsInvalid || safeHandle.IsClosed)
                    {
                        LogHelper.LogError(logger, "KnownFolderHelper.GetLocalAppData: provided WindowsIdentity has an invalid or closed access token.");
                        return null;
                    }
                    // This keeps the token handle from being closed while its raw value is in
                    // native use. refTaken becomes true only if the reference was actually added,
                    // so DangerousRelease in finally is balanced.
                    safeHandle.DangerousAddRef(ref refTaken);
                    hToken = safeHandle.DangerousGetHandle();
                }

                // Any nonzero HRESULT counts as failure here, not only negative error codes.
                int hr = SHGetKnownFolderPath(FOLDERID_LocalAppData, KF_FLAG_DONT_VERIFY, hToken, out pszPath);
                if (hr != 0)
                {
                    LogHelper.LogError(logger, $"KnownFolderHelper.GetLocalAppData: SHGetKnownFolderPath failed (hr=0x{hr:X8}).");
                    return null;
                }

                if (pszPath == System.IntPtr.Zero)
                {
                    LogHelper.LogError(logger, "KnownFolderHelper.GetLocalAppData: SHGetKnownFolderPath returned null path.");
                    return null;
                }

                string result = Marshal.PtrToStringUni(pszPath);
                if (string.IsNullOrEmpty(result))
                {
                    LogHelper.LogError(logger, "KnownFolderHelper.GetLocalAppData: SHGetKnownFolderPath returned empty path.");
                    return null;
                }
                return result;
            }
            catch (System.Exception e)
            {
                LogHelper.LogError(logger, "KnownFolderHelper.GetLocalAppData: unexpected exception: " + e.Message);
                return null;
            }
            finally
            {
                // This runs on every exit path, including when a path was returned but later
                // rejected as empty.
                if (pszPath != System.IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pszPath);
                if (refTaken)
                    safeHandle.DangerousRelease();
            }
        }
    }
}
