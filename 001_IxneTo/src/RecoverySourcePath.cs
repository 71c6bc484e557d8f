namespace IxneTo;

// The embedded update adapter supports only a fully local, bundle-relative MSI
// source during recovery. It must never download/copy a missing executable over
// the preserved original source.
public static class RecoverySourcePath
{
    /// <summary>
    /// For example, source C:\Cache\B with package leg.msi yields C:\Cache\B\leg.msi. UNC sources,
    /// names with separators or a colon, empty names and non-.msi names throw.
    /// </summary>
    public static string Resolve(string type, string source, string package)
    {
        // "n" is Burn's absolute/local-network source type. BitsDownload and
        // Container are both intentionally refused for this recovery transaction.
        if (type != "n" ||
            !Path.IsPathFullyQualified(source) ||
            source.StartsWith(@"\\", StringComparison.Ordinal) ||
            package.Length == 0 ||
            package != Path.GetFileName(package) ||
            package.Contains(':') ||
            !package.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A complete local MSI recovery source is required; URL, network and removable-media fallback are not used.");

        return Path.GetFullPath(Path.Combine(source, package));
    }
}
