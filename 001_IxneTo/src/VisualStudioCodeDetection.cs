/*
 * Finds a usable Visual Studio Code installation, lists the components an installer reports as
 * ready, and removes an owned VS Code extension in a way that can be undone. Find checks candidate
 * Code.exe paths from install folders, the App Paths registry key and PATH, and returns the first
 * one that passes the version and launcher checks. OwnedExtensionUninstall backs up the receipt
 * and the VSIX, then removes the extension. It then either commits once the machine uninstall has
 * started or restores what it removed. Calls must go RemoveAsync, then BeginMachine, then Commit;
 * RestoreAsync or DisconnectedAsync undo the removal before BeginMachine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxneTo;

public static class VisualStudioCodeDetection
{
    public static bool IsAvailable()
        => Find() is not null;

    /// <summary>
    /// If ownedExecutable is given, only that path is checked. Otherwise candidates are produced
    /// lazily, so the first accepted path stops any further registry or PATH lookups.
    /// </summary>
    public static CodeInstallation? Find(string? ownedExecutable = null)
    {
        foreach (var path in ownedExecutable is null ? Candidates() : [ownedExecutable])
        {
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path)
                || !string.Equals(Path.GetFileName(path), "Code.exe", StringComparison.OrdinalIgnoreCase))
                continue;
            var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            var info = FileVersionInfo.GetVersionInfo(path);
            // The revision part is ignored, so 1.57.0 is accepted and 1.56.2 is rejected.
            var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            if (version < new Version(1, 57, 0)) continue;

            var launcherPath = Path.Combine(directory, "bin", "code.cmd");
            if (!File.Exists(launcherPath)) continue;
            // Launchers over 16 KB are skipped before the whole file is read into memory.
            if (new FileInfo(launcherPath).Length > 16 * 1024) continue;
            var launcher = File.ReadAllText(launcherPath);
            // This captures the cli.js path written relative to the install directory, from a
            // quoted "%~dp0..\" reference in the launcher.
            var match = System.Text.RegularExpressions.Regex.Match(
                launcher,
                "\"%~dp0\\.\\.\\\\([^\"]+cli\\.js)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            var cli = Path.GetFullPath(Path.Combine(directory, match.Groups[1].Value));
            // The resolved script must stay inside the install directory. A capture such as
            // "..\other\cli.js" resolves outside it, so that candidate is skipped.
            if (!cli.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(cli)) continue;
            return new CodeInstallation(path, cli, version);
        }
        return null;
    }

    /// <summary>
    /// This overload checks only the path shape, the file name and an injected existence test. It
    /// runs no version or launcher checks, so candidates can be tested without real files.
    /// </summary>
    public static bool IsAvailable(IEnumerable<string> candidates, Func<string, bool> fileExists)
        => candidates.Any(path => Path.IsPathFullyQualified(path)
            && string.Equals(Path.GetFileName(path), "Code.exe", StringComparison.OrdinalIgnoreCase)
            && fileExists(path));

    /// <summary>
    /// Candidates come in fixed order: the per-user and Program Files folders, then the registry,
    /// then PATH. Duplicates are not removed.
    /// </summary>
    private static IEnumerable<string> Candidates()
    {
        foreach (var root in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
            if (!string.IsNullOrEmpty(root)) yield return Path.Combine(root, "Microsoft VS Code", "Code.exe");

        // There are four reads, one for each hive and registry view. Quotes around a registered
        // path are trimmed.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                var value = ReadAppPath(hive, view);
                if (!string.IsNullOrWhiteSpace(value)) yield return value.Trim().Trim('"');
            }

        // Relative PATH entries are skipped. For an entry named bin, the parent folder is tried
        // too, so "C:\VS\bin\" yields C:\VS\bin\Code.exe and C:\VS\Code.exe.
        foreach (var entry in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            var directory = entry.Trim().Trim('"');
            if (!Path.IsPathFullyQualified(directory)) continue;
            yield return Path.Combine(directory, "Code.exe");
            if (string.Equals(Path.GetFileName(directory.TrimEnd('\\', '/')), "bin", StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(directory.TrimEnd('\\', '/')) is { } root)
                yield return Path.Combine(root, "Code.exe");
        }
    }

    private static string? ReadAppPath(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view)
    {
        try
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\Code.exe");
            // This reads the key's default value; a value that is not a string gives null.
            return key?.GetValue(null) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }
}

public static class ReadyComponentSummary
{
    /// <summary>
    /// The compiler and toolset entries are always present; the VS Code entry is added third only
    /// when requested.
    /// </summary>
    public static IReadOnlyList<CompletionComponent> Create(bool includeVisualStudioCode)
    {
        var components = new List<CompletionComponent>
        {
            new("CompilerIcon", "Standalone Compiler", "Compile NWScript from the command line."),
            new("ToolsetIcon", "NWN2 Toolset Integration", "Compile scripts from inside the Neverwinter Nights 2 EE 64 bit Toolset."),
        };
        if (includeVisualStudioCode) components.Add(new("CodeIcon", "Visual Studio Code Extension", "Edit and compile NWScript in Visual Studio Code."));
        return components;
    }
}

/// <summary>
/// This holds the state of one removal attempt, which is either committed after the machine
/// uninstall starts or compensated by reinstalling from the backup.
/// </summary>
sealed class OwnedExtensionUninstall(ExtensionServicing extension, CodeInstallation? code, string receiptPath, string vsix, string backupDirectory)
{
    private readonly ExtensionServicing extension = extension;
    private readonly CodeInstallation? code = code;
    private readonly string receiptPath = receiptPath, vsix = vsix, backupDirectory = backupDirectory;
    private ExtensionReceipt? prior;
    private string? receipt;
    private bool wasPresent, attempted, finished;

    internal bool MachineStarted { get; private set; }

    internal async Task RemoveAsync(CancellationToken token)
    {
        if (attempted) throw new InvalidOperationException("Uninstall removal already attempted.");
        // Without a receipt there is nothing to remove. Setting finished makes RestoreAsync a
        // no-op and makes BeginMachine reject.
        prior = extension.Read();
        if (prior is null) { finished = true; return; }
        if (code is null) throw new IOException("The owned VS Code installation is unavailable.");
        token.ThrowIfCancellationRequested();
        // The receipt is read before any change, so RestoreAsync can write it back.
        receipt = File.ReadAllText(receiptPath);
        wasPresent = await extension.PresentAsync(code, token);
        Directory.CreateDirectory(backupDirectory);
        File.WriteAllText(Path.Combine(backupDirectory, "receipt.json"), receipt);
        if (wasPresent)
        {
            using var source = new FileStream(vsix, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The payload must match the hash recorded in the receipt before it is kept as the
            // restore copy.
            var hash = Convert.ToHexString(SHA256.HashData(source));
            if (hash != prior.Sha256)
                throw new IOException("The owned extension's restore payload is unavailable or changed.");
            // The stream is rewound after hashing so the copy starts at byte zero.
            source.Position = 0;
            using var destination = new FileStream(
                Path.Combine(backupDirectory, "restore.vsix"), FileMode.CreateNew);
            await source.CopyToAsync(destination, token);
        }
        // attempted is set only after all backups are written. A failure before this point leaves
        // RestoreAsync with nothing to undo.
        attempted = true;
        try { await extension.RemoveAsync(code, token); }
        catch (Exception error)
        {
            // If removal fails, the extension is reinstalled. If that fails as well, both errors
            // are wrapped and the backup path is named; otherwise the removal error is rethrown.
            try { await RestoreAsync(); }
            catch (Exception restore) { throw new IOException("Extension removal and compensation failed; preserve " + backupDirectory, new AggregateException(error, restore)); }
            throw;
        }
    }

    internal void BeginMachine()
    {
        if (!attempted || finished) throw new InvalidOperationException("No verified extension removal precedes machine uninstall.");
        MachineStarted = true;
    }

    internal async Task RestoreAsync()
    {
        if (finished || !attempted) return;
        // CancellationToken.None keeps compensation from being cancelled part way through.
        if (wasPresent) await extension.InstallAsync(code!, Path.Combine(backupDirectory, "restore.vsix"), prior!.Sha256, CancellationToken.None);
        Directory.CreateDirectory(Path.GetDirectoryName(receiptPath)!);
        File.WriteAllText(receiptPath, receipt!);
        finished = true;
        Cleanup();
    }

    internal void Commit()
    {
        if (!MachineStarted) throw new InvalidOperationException("Machine uninstall was not acknowledged.");
        finished = true;
        Cleanup();
    }

    internal async Task DisconnectedAsync()
    {
        // After the machine uninstall has started, a disconnect leaves the backup in place for
        // Commit rather than restoring.
        if (!MachineStarted) await RestoreAsync();
    }

    private void Cleanup()
    {
        // Deleting a missing file does not throw. The non-recursive directory delete throws if
        // other files remain.
        foreach (var name in new[] { "receipt.json", "restore.vsix" }) File.Delete(Path.Combine(backupDirectory, name));
        if (Directory.Exists(backupDirectory)) Directory.Delete(backupDirectory, false);
    }
}
