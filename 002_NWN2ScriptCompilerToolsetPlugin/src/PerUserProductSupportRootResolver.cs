/*
 * Works out the current user's per-user support folder by taking a LocalApplicationData path and
 * appending a publisher folder and a product folder. The path comes from an
 * ILocalApplicationDataLocator: one implementation asks the shell, and the other returns a path
 * given to its constructor. The resolver asks the locator, checks the answer and caches the
 * combined path under a lock. Every failure becomes an IdentityMismatch activation exception with
 * component SupportRootAnchor.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    /// <summary>
    /// Reads the invoking user's LocalApplicationData folder through the shell
    /// known-folder API.
    /// </summary>
    internal sealed class WindowsKnownFolderLocalApplicationDataLocator
        : ILocalApplicationDataLocator
    {
        /// <summary>Shell identity for the current-user LocalApplicationData folder.</summary>
        private static readonly Guid LocalApplicationDataFolderId =
            new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

        internal const string LocatorSourceIdentifier =
            "WindowsKnownFolder.LocalAppData";

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            ref Guid rfid,
            uint flags,
            IntPtr token,
            out IntPtr path);

        /// <summary>
        /// The shell allocates the returned string. The finally block frees it after it is copied
        /// into a managed string, and also on the failure path whenever a pointer was set.
        /// </summary>
        public string Resolve()
        {
            IntPtr raw = IntPtr.Zero;
            try
            {
                // KF_FLAG_DEFAULT returns the invoking user's LocalApplicationData path.
                Guid id = LocalApplicationDataFolderId;
                int result = SHGetKnownFolderPath(
                    ref id,
                    0,
                    IntPtr.Zero,
                    out raw);
                // A non-zero HRESULT becomes a managed exception, which the resolver wraps as
                // ResolutionFailed.
                if (result != 0)
                {
                    Marshal.ThrowExceptionForHR(result);
                }
                return Marshal.PtrToStringUni(raw);
            }
            finally
            {
                if (raw != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(raw);
                }
            }
        }

        public string SourceIdentifier
        {
            get { return LocatorSourceIdentifier; }
        }
    }

    internal sealed class FixedLocalApplicationDataLocator
        : ILocalApplicationDataLocator
    {
        private readonly string _path;

        /// <summary>
        /// The path is stored as given, null included, and the resolver validates it on use.
        /// </summary>
        internal FixedLocalApplicationDataLocator(string path)
        {
            _path = path;
        }

        public string Resolve()
        {
            return _path;
        }

        public string SourceIdentifier
        {
            get { return "InjectedLocalApplicationData"; }
        }
    }

    internal sealed class PerUserProductSupportRootResolver
        : IPluginSupportRootResolver
    {
        internal const string ResolverPathClassification =
            "PerUserProductSupportRoot";
        internal const string ProductDirectoryName = "NWN2ScriptCompiler";
        internal const string PublisherDirectoryName = "Legends";

        private readonly object _sync = new object();
        private readonly ILocalApplicationDataLocator _localApplicationDataLocator;
        private string _resolvedRoot;
        private int _resolutionCount;

        internal PerUserProductSupportRootResolver()
            : this(
                new WindowsKnownFolderLocalApplicationDataLocator())
        {
        }

        /// <summary>
        /// Lets a caller supply the LocalApplicationData root directly instead of asking the shell.
        /// </summary>
        internal PerUserProductSupportRootResolver(string localApplicationDataRoot)
            : this(new FixedLocalApplicationDataLocator(localApplicationDataRoot))
        {
        }

        internal PerUserProductSupportRootResolver(
            ILocalApplicationDataLocator localApplicationDataLocator)
        {
            _localApplicationDataLocator = localApplicationDataLocator ??
                throw new ArgumentNullException(nameof(localApplicationDataLocator));
        }

        /// <summary>
        /// The first successful call fixes the result, and later calls return the cached path
        /// without calling the locator again. A failed call caches nothing, so the next call
        /// retries the locator.
        /// </summary>
        public string Resolve()
        {
            lock (_sync)
            {
                if (_resolvedRoot != null)
                {
                    return _resolvedRoot;
                }
                string localApplicationData;
                try
                {
                    localApplicationData = _localApplicationDataLocator.Resolve();
                }
                catch (Exception exception)
                {
                    throw new PluginActivationContractException(
                        PluginActivationContractFailureKind.IdentityMismatch,
                        "SupportRootAnchor",
                        "ResolutionFailed",
                        "The current-user LocalApplicationData anchor could not be resolved.",
                        exception);
                }
                // A blank or relative anchor is refused with failure class InvalidAnchor before
                // any path is built.
                if (string.IsNullOrWhiteSpace(localApplicationData) ||
                    !Path.IsPathRooted(localApplicationData))
                {
                    throw new PluginActivationContractException(
                        PluginActivationContractFailureKind.IdentityMismatch,
                        "SupportRootAnchor",
                        "InvalidAnchor",
                        "The current-user LocalApplicationData anchor is invalid.");
                }
                try
                {
                    // For anchor C:\Data\Local the root is that full path plus the publisher and
                    // product folder names. GetFullPath can throw on malformed text, and that is
                    // reported as InvalidAnchor.
                    _resolvedRoot = Path.Combine(
                        Path.GetFullPath(localApplicationData),
                        PublisherDirectoryName,
                        ProductDirectoryName);
                }
                catch (Exception exception)
                {
                    throw new PluginActivationContractException(
                        PluginActivationContractFailureKind.IdentityMismatch,
                        "SupportRootAnchor",
                        "InvalidAnchor",
                        "The current-user product support root could not be derived.",
                        exception);
                }
                // Counts successful resolutions. It reaches at most 1, because later calls return
                // the cache before this line.
                _resolutionCount++;
                return _resolvedRoot;
            }
        }

        /// <summary>
        /// Reports where the anchor came from, as given by the locator.
        /// </summary>
        public string SourceIdentifier
        {
            get { return _localApplicationDataLocator.SourceIdentifier; }
        }

        public string PathClassification
        {
            get { return ResolverPathClassification; }
        }

        internal int ResolutionCount
        {
            get { return _resolutionCount; }
        }
    }
}
