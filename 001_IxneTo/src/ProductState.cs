using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace IxneTo;

/// <summary>
/// The installed product as its registration records it: the key the Toolset plugin reads
/// (HKLM\Software\Legends\NWN2 Script Compiler, InstallPath) with Setup's values beside it, and
/// the payload this Setup installs.
/// </summary>
internal static class ProductState
{
    internal const string KeyPath = @"Software\Legends\NWN2 Script Compiler";
    internal const string PayloadManifest = "payload.json";

    internal static Version CandidateVersion { get; } = Version.Parse(Legends.ProductVersion.Value);

    internal static InstalledProduct? Read()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(KeyPath, false);
        if (key?.GetValue("InstallPath") is not string product) return null;
        string Value(string name) => key.GetValue(name) as string
            ?? throw new InvalidDataException("The product registration is incomplete: " + name);
        return new InstalledProduct(Version.Parse(Value("Version")), product, Value("GameRoot"), Value("AdapterHash"),
            Value("ProductCode"), key.GetValue("IncludeVisualStudioCode") is 1);
    }

    /// <summary>Fully qualified paths compare ignoring case and trailing separators.</summary>
    internal static bool SamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) ||
            !Path.IsPathFullyQualified(left) || !Path.IsPathFullyQualified(right)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'), Path.GetFullPath(right).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or IOException) { return false; }
    }

    /// <summary>The Toolset plugin inside a game installation.</summary>
    internal static string Adapter(string gameRoot) => Path.Combine(gameRoot, "nwn2toolset", "Plugins64", "leg_compiler.dll");

    /// <summary>
    /// Payload key (product/… or toolset/…) to the upper-case SHA-256 of the file this Setup
    /// installs, from the payload manifest beside Setup.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ExpectedPayload()
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, PayloadManifest);
        var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifest))
            ?? throw new InvalidDataException("The Setup payload manifest is empty.");
        return payload.ToDictionary(pair => pair.Key, pair => pair.Value.ToUpperInvariant(), StringComparer.Ordinal);
    }

    /// <summary>Upper-case SHA-256 of a file, or null when it does not exist.</summary>
    internal static string? Hash(string path)
    {
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>True when the machine PATH holds the product folder.</summary>
    internal static bool PathEntry(string productPath) =>
        (Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "")
            .Split(';').Any(entry => SamePath(entry.Trim().Trim('"'), productPath));

    internal static string ActualPath(string key, string product, string game)
    {
        if (key.StartsWith("product/", StringComparison.Ordinal))
            return Path.Combine([product, .. key["product/".Length..].Split('/')]);
        if (key.StartsWith("toolset/", StringComparison.Ordinal))
            return Path.Combine([game, "nwn2toolset", "Plugins64", .. key["toolset/".Length..].Split('/')]);
        throw new InvalidDataException("Unknown payload location: " + key);
    }

    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoW", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint length);

    /// <summary>One Windows Installer property of an installed product, such as PackageCode.</summary>
    internal static string Info(string productCode, string property)
    {
        var length = 1024u;
        var value = new StringBuilder((int)length);
        if (MsiGetProductInfo(productCode, property, value, ref length) != 0)
            throw new InvalidDataException("The installed product's " + property + " is unavailable.");
        return value.ToString();
    }

    /// <summary>Before an update runs, the product must still be exactly the one captured.</summary>
    internal static void Check(ServicingRequest request)
    {
        if (request.Previous is null || Read() != request.Previous)
            throw new InvalidDataException("The installed product changed after Setup started. No update was started.");
    }

    /// <summary>
    /// After servicing: an uninstall leaves no registration; any other mode leaves this version
    /// registered at the request's folders, with every payload file and the Toolset plugin as this
    /// Setup installs them.
    /// </summary>
    internal static void Verify(ServicingRequest request, bool includeCode)
    {
        var installed = Read();
        if (request.Mode == ServicingMode.Uninstall)
        {
            if (installed is not null) throw new InvalidDataException("The product is still registered after uninstall.");
            return;
        }
        if (installed is null || installed.Version != CandidateVersion ||
            !SamePath(installed.ProductPath, request.ProductPath) || !SamePath(installed.GameRoot, request.GameRoot))
            throw new InvalidDataException("The product registration does not match the completed operation.");
        foreach (var (key, hash) in ExpectedPayload())
        {
            if (!includeCode && key.StartsWith("product/vscode/", StringComparison.Ordinal)) continue;
            if (Hash(ActualPath(key, request.ProductPath, request.GameRoot)) != hash)
                throw new InvalidDataException("Installed file did not verify: " + key);
        }
        if (Hash(Adapter(request.GameRoot)) != installed.AdapterHash)
            throw new InvalidDataException("The Toolset integration did not verify.");
    }
}

internal static class FolderValidation
{
    /// <summary>Null when the folder can hold the product; otherwise the reason it cannot.</summary>
    internal static string? Validate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Please choose an installation folder.";
        if (!Path.IsPathFullyQualified(value) || value.StartsWith(@"\\", StringComparison.Ordinal))
            return "Enter the full path of a folder on this computer.";
        if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || value.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0)
            return "The installation folder contains characters that are not allowed.";
        string full;
        try { full = Path.GetFullPath(value); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { return "The installation folder path is not valid."; }
        if (Path.GetPathRoot(full) is { } root && string.Equals(full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return "Choose a folder, not the root of a drive.";
        if (File.Exists(full)) return "The installation folder path names an existing file.";
        return null;
    }
}

/// <summary>
/// The identity of the MSI this Setup carries. Loading touches neither the engine nor the disk,
/// so it is safe in a field initializer; Validate checks it against the installed product.
/// </summary>
internal sealed class CandidateMsiIdentity
{
    private CandidateMsiIdentity(string productCode, Version version)
    {
        ProductCode = productCode;
        Version = version;
    }

    internal string ProductCode { get; }
    internal Version Version { get; }

    internal static CandidateMsiIdentity Load() =>
        new(Legends.ProductVersion.MsiProductCode, Version.Parse(Legends.ProductVersion.Value));

    /// <summary>
    /// The same version must be the same MSI product; another version must be another product,
    /// and the installed package must have a readable package code.
    /// </summary>
    internal void Validate(InstalledProduct? previous, string? packageCode)
    {
        if (previous is null) return;
        if (!Guid.TryParse(packageCode, out _))
            throw new InvalidDataException("The installed package identity is unavailable.");
        var sameProduct = string.Equals(previous.ProductCode, ProductCode, StringComparison.OrdinalIgnoreCase);
        if (sameProduct != (previous.Version == Version))
            throw new InvalidDataException(sameProduct
                ? "The installed product code belongs to another release."
                : "The installed product code does not match this release.");
    }
}

/// <summary>
/// A compiler plugin that Setup does not own, captured before a change replaces it: its path,
/// SHA-256, file identity and the id of the recovery journal that keeps it.
/// </summary>
public sealed class AdapterDisposition
{
    private AdapterDisposition(string target, string hash, string identity, string recoveryId)
    {
        Target = target;
        Hash = hash;
        Identity = identity;
        RecoveryId = recoveryId;
    }

    public string Target { get; }
    public string Hash { get; }
    public string Identity { get; }
    public string RecoveryId { get; }

    public static AdapterDisposition Capture(string gameRoot)
    {
        var target = ProductState.Adapter(gameRoot);
        var hash = ProductState.Hash(target) ?? throw new FileNotFoundException("The existing plugin is unavailable.", target);
        return new(target, hash, Identify(target), Guid.NewGuid().ToString("B").ToUpperInvariant());
    }

    /// <summary>The change must target this plugin, unchanged since it was confirmed.</summary>
    public void Validate(ServicingRequest request)
    {
        if (!ProductState.SamePath(Target, ProductState.Adapter(request.GameRoot)) ||
            ProductState.Hash(Target) != Hash || Identify(Target) != Identity)
            throw new InvalidDataException("The existing plugin changed after it was confirmed.");
    }

    private static string Identify(string path)
    {
        var file = new FileInfo(path);
        return $"{file.Length}:{file.LastWriteTimeUtc:O}";
    }
}
