using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxneTo;

/// <summary>
/// Runs VS Code's command line the way its code.cmd does: Code.exe with cli.js and
/// ELECTRON_RUN_AS_NODE=1.
/// </summary>
public class ExtensionCli
{
    public virtual async Task<string> RunAsync(CodeInstallation code, IEnumerable<string> arguments, CancellationToken token)
    {
        var info = new ProcessStartInfo(code.Executable)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.ArgumentList.Add(code.Cli);
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["ELECTRON_RUN_AS_NODE"] = "1";
        using var process = Process.Start(info) ?? throw new IOException("VS Code could not be started.");
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
        if (process.ExitCode != 0) throw new IOException("VS Code failed: " + (await error).Trim());
        return await output;
    }
}

/// <summary>
/// The Legends extension in the user's VS Code, with the receipt that records the install Setup
/// owns (installer-extension.json). Every change first requires the user context it was given.
/// </summary>
public sealed class ExtensionServicing(ExtensionCli cli, string receiptPath, Action requireUserContext)
{
    internal const string ExtensionId = "legends.legends-nwn2-compiler";

    public static string ReceiptPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Legends", "NWN2 Script Compiler", "installer-extension.json");

    /// <summary>VS Code is a per-user program, so its extension is serviced only by the original unelevated user.</summary>
    public static void RequireUserContext()
    {
        if (!SetupOrchestration.CaptureOriginalUser()())
            throw new InvalidOperationException("VS Code extension servicing requires the original unelevated user session.");
    }

    /// <summary>
    /// A fresh install selects the extension when VS Code is found; an update keeps it only when
    /// it was installed and is still present; other modes choose it themselves.
    /// </summary>
    public static bool DefaultSelected(bool codeFound, bool migratable, ServicingMode mode) =>
        mode == ServicingMode.Install ? codeFound : mode == ServicingMode.Update && migratable;

    public ExtensionReceipt? Read()
    {
        if (!File.Exists(receiptPath)) return null;
        return JsonSerializer.Deserialize<ExtensionReceipt>(File.ReadAllText(receiptPath))
            ?? throw new InvalidDataException("The VS Code extension receipt is empty.");
    }

    public async Task<bool> PresentAsync(CodeInstallation code, CancellationToken token)
    {
        requireUserContext();
        var listed = await cli.RunAsync(code, ["--list-extensions"], token);
        return listed.Split('\n').Any(line => string.Equals(line.Trim(), ExtensionId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uninstalls the extension when VS Code has it, then drops the receipt. Without VS Code only
    /// the receipt is dropped.
    /// </summary>
    public async Task RemoveAsync(CodeInstallation? code, CancellationToken token)
    {
        requireUserContext();
        if (code is not null && await PresentAsync(code, token))
        {
            await cli.RunAsync(code, ["--uninstall-extension", ExtensionId], token);
            if (await PresentAsync(code, CancellationToken.None))
                throw new IOException("The VS Code extension is still installed.");
        }
        File.Delete(receiptPath);
    }

    /// <summary>Installs the package only when its SHA-256 is the expected one, then records the receipt.</summary>
    public async Task InstallAsync(CodeInstallation code, string vsix, string sha256, CancellationToken token)
    {
        requireUserContext();
        using (var stream = new FileStream(vsix, FileMode.Open, FileAccess.Read, FileShare.Read))
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The VS Code extension package did not verify.");
        await cli.RunAsync(code, ["--install-extension", vsix, "--force"], token);
        if (!await PresentAsync(code, token))
            throw new IOException("The VS Code extension was not installed.");
        Directory.CreateDirectory(Path.GetDirectoryName(receiptPath)!);
        File.WriteAllText(receiptPath, JsonSerializer.Serialize(
            new ExtensionReceipt(code.Executable, code.Cli, code.Version.ToString(), sha256.ToUpperInvariant())));
    }
}
