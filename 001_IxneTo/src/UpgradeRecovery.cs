/*
 * Checks before an upgrade that the previous release is an intact baseline, and holds its bundle
 * and MSI open until disposed. The constructor compares recorded Setup variables with the
 * installed product, retains both files and hashes each recorded payload file; any mismatch
 * disposes the handles and throws. Afterwards, VerifyRestored confirms a rollback brought the
 * prior registration back. VerifyRetired confirms that no registry entry, cached bundle or MSI
 * product of the prior release remains.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace IxneTo;

/// <summary>
/// Retains the previous bundle and exact registered package source for
/// recovery of the previous release.
/// </summary>
internal sealed class UpgradeRecovery : IDisposable
{
    private const int InstallStateUnknown = -1;
    private const uint MachineContext = 4;
    private const uint ErrorSuccess = 0;

    private readonly InstalledProduct previous;
    private readonly string priorBundlePath;
    private readonly List<FileStream> retained = [];

    [DllImport("msi.dll", EntryPoint = "MsiQueryProductState", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string product);

    [DllImport("msi.dll", EntryPoint = "MsiSourceListGetInfo", CharSet = CharSet.Unicode)]
    private static extern uint MsiSourceListGetInfo(
        string product,
        string? sid,
        uint context,
        uint options,
        string property,
        System.Text.StringBuilder value,
        ref uint count);

    internal string BundleId { get; }

    internal UpgradeRecovery(
        string bundleId,
        InstalledProduct previous,
        Func<string, string> variable)
        : this(bundleId, previous, variable, new CaptureSource(
            BundlePath,
            CachedMsi,
            ProductState.ExpectedPayload,
            ProductState.Hash,
            ProductState.PathEntry))
    { }

    internal sealed record CaptureSource(
        Func<string, string> BundlePath,
        Func<string, string> CachedMsi,
        Func<IReadOnlyDictionary<string, string>> Payload,
        Func<string, string> Hash,
        Func<string, bool> PathEntry);

    internal UpgradeRecovery(
        string bundleId,
        InstalledProduct previous,
        Func<string, string> variable,
        CaptureSource capture)
    {
        BundleId = bundleId;
        this.previous = previous;
        try
        {
            // The recovery record must use protocol "1" and name the same product code, folders
            // and Visual Studio Code choice as the installed product. Otherwise the upgrade stops
            // before anything is retained.
            if (variable("RecoveryProtocol") != "1" ||
                variable("RecoveryProductCode") != previous.ProductCode ||
                !ProductState.SamePath(variable("ProductFolder"), previous.ProductPath) ||
                !ProductState.SamePath(variable("GameFolder"), previous.GameRoot) ||
                variable("RecoveryIncludeCode") != (previous.IncludeVisualStudioCode ? "1" : "0"))
                throw new InvalidDataException(
                    "The previous release has no compatible registered recovery record. No upgrade was started.");
            priorBundlePath = capture.BundlePath(bundleId);
            Retain(priorBundlePath, null);
            var msi = capture.CachedMsi(previous.ProductCode);
            if (!ProductState.SamePath(msi, variable("RecoveryMsiPath")))
                throw new InvalidDataException("The previous release's registered package source changed.");
            Retain(msi, variable("RecoveryMsiHash"));
            // The recorded payload must list exactly the files the prior version's layout expects,
            // compared as sorted key sets. For example, a 1.0.1 record without product/LICENSE
            // fails even if every listed hash matches.
            var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(variable("RecoveryPayload"));
            if (payload is null) throw new InvalidDataException("Missing prior payload identities.");
            if (!payload.Keys.Order().SequenceEqual(
                UpgradePayloadLayout.For(previous.Version, capture.Payload().Keys).Order()))
                throw new InvalidDataException("The prior release's payload layout is not supported by this upgrade.");
            foreach (var (file, hash) in payload)
            {
                // Visual Studio Code files are skipped when the previous install left them out.
                // Every other recorded hash must be 64 characters long and equal the hash of the
                // file at its installed location.
                if (!previous.IncludeVisualStudioCode &&
                    file.StartsWith("product/vscode/", StringComparison.Ordinal))
                    continue;
                if (hash.Length != 64 ||
                    capture.Hash(ProductState.ActualPath(
                        file, previous.ProductPath, previous.GameRoot)) != hash)
                    throw new InvalidDataException(
                        "Repair the previous installation before upgrading: " + file);
            }
            if (!capture.PathEntry(previous.ProductPath) ||
                capture.Hash(ProductState.Adapter(previous.GameRoot)) != previous.AdapterHash)
                throw new InvalidDataException(
                    "The previous installation is not a verified recovery baseline.");
        }
        catch
        {
            // Releases any handles retained before the failure; because the list is then cleared,
            // a later Dispose finds nothing to close.
            Dispose();
            throw;
        }
    }

    private void Retain(string path, string? expectedHash)
    {
        // Only local, fully qualified paths are accepted. The loop then checks the file and each
        // ancestor folder up to the root for a reparse point.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("Recovery requires an available local registered cache.");
        for (FileSystemInfo? item = new FileInfo(path); item is not null;
            item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent)
            if (item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Recovery cache is redirected.");
        // The stream joins retained before validation so a throw still leaves it for Dispose. An
        // expected hash must equal the uppercase hex that Convert.ToHexString produces, so a
        // lowercase record fails.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        retained.Add(stream);
        if (stream.Length == 0 ||
            expectedHash is not null && (expectedHash.Length != 64 ||
            Convert.ToHexString(SHA256.HashData(stream)) != expectedHash))
            throw new InvalidDataException("The registered recovery source is missing or changed.");
    }

    internal void VerifyRestored()
    {
        // A rollback counts as exact only when the product state read now equals the captured one
        // and the prior bundle's registered cache file exists.
        if (ProductState.Read() != previous ||
            !File.Exists(BundlePath(BundleId)))
            throw new InvalidDataException("Prior MSI/bundle registration was not restored exactly.");
    }

    internal void VerifyRetired()
    {
        // Both registry views are searched for three keys: the bundle's uninstall entry, its
        // dependency key, and the product-code dependency key with its version suffix, such as
        // "_v1.0.1" for version 1.0.1.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var bundle = root.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + BundleId))
        using (var dependency = root.OpenSubKey(
            @"Software\Classes\Installer\Dependencies\" + BundleId))
        using (var version = root.OpenSubKey(
            @"Software\Classes\Installer\Dependencies\" + previous.ProductCode + "_v" + previous.Version))
            if (bundle is not null || dependency is not null || version is not null)
                throw new InvalidDataException(
                    "The previous release still has Setup or dependency registration.");
        // Any MSI state other than InstallStateUnknown (-1) means the prior product is still
        // advertised or installed.
        if (File.Exists(priorBundlePath) ||
            MsiQueryProductState(previous.ProductCode) != InstallStateUnknown)
            throw new InvalidDataException(
                "The previous release still has an installed product or cached Setup.");
    }

    private static string BundlePath(string id)
    {
        // The id must parse as a GUID before it is joined into a registry path. The 64-bit view is
        // tried first, and the first non-empty BundleCachePath is returned.
        if (!Guid.TryParse(id, out _))
            throw new InvalidDataException("Invalid related bundle identity.");
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var bundle = root.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + id))
            if (bundle?.GetValue("BundleCachePath") is string path && path.Length > 0)
                return path;
        throw new InvalidDataException("The prior registered bundle cache is unavailable.");
    }

    internal static string CachedMsi(string product)
    {
        string Info(string property)
        {
            // Each query uses a 32767-character buffer in the per-machine context with no user
            // SID. Any non-zero return throws, naming the property.
            var needed = 32767u;
            var value = new System.Text.StringBuilder((int)needed);
            if (MsiSourceListGetInfo(
                product,
                null,
                MachineContext,
                0,
                property,
                value,
                ref needed) != ErrorSuccess)
                throw new InvalidDataException("Registered machine package source unavailable: " + property);
            return value.ToString();
        }
        // The last-used source type, the last-used source and the package name are combined by
        // RecoverySourcePath.Resolve into the cached package path.
        return RecoverySourcePath.Resolve(Info("LastUsedType"), Info("LastUsedSource"), Info("PackageName"));
    }

    public void Dispose()
    {
        foreach (var stream in retained) stream.Dispose();
        retained.Clear();
    }
}
