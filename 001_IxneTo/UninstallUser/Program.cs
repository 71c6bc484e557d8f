using System.IO.Pipes;

namespace IxneTo;

/// <summary>
/// Started by Setup as the desktop user with "{id} {nonce} {setupPid} {session} {sid}": connects
/// to Setup's pipe and carries out the per-user VS Code extension steps of an uninstall.
/// </summary>
internal static class UninstallUserProgram
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 5) return 2;
        using var pipe = new NamedPipeClientStream(".", "Legends-Uninstall-" + args[0], PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(30_000);
        using var wire = new UninstallWire(pipe, args[1]);
        var extension = new ExtensionServicing(new ExtensionCli(), ExtensionServicing.ReceiptPath, ExtensionServicing.RequireUserContext);
        var product = ProductState.Read() ?? throw new IOException("The product is not installed.");
        var work = new OwnedExtensionUninstall(extension, VisualStudioCodeDetection.Find(extension.Read()?.CodeExecutable),
            ExtensionServicing.ReceiptPath, Path.Combine(product.ProductPath, "vscode", "legends-nwn2-compiler.vsix"),
            Path.Combine(Path.GetDirectoryName(ExtensionServicing.ReceiptPath)!, "uninstall-backup"));
        await UninstallHelper.RunAsync(wire, args[1], work);
        return 0;
    }
}

internal static class UninstallHelper
{
    private static readonly Dictionary<string, string> Replies = new()
    {
        ["remove"] = "removed", ["machine"] = "machine-ready", ["commit"] = "committed", ["restore"] = "restored",
    };

    /// <summary>
    /// Answers ready with the nonce, then maps each of Setup's commands to the owned extension's
    /// step and replies (a failed step replies with its text) until Setup commits or restores. A
    /// broken pipe before that hands the removal to DisconnectedAsync.
    /// </summary>
    internal static async Task RunAsync(UninstallWire wire, string nonce, OwnedExtensionUninstall work)
    {
        try
        {
            await wire.SendAsync("ready", nonce, true);
            while (true)
            {
                var message = await wire.ReadAsync(CancellationToken.None);
                if (!Replies.TryGetValue(message.Command, out var reply))
                {
                    await wire.SendAsync(message.Command, "Unknown uninstall command.", false);
                    continue;
                }
                try
                {
                    switch (message.Command)
                    {
                        case "remove": await work.RemoveAsync(CancellationToken.None); break;
                        case "machine": work.BeginMachine(); break;
                        case "commit": work.Commit(); break;
                        default: await work.RestoreAsync(); break;
                    }
                }
                catch (Exception error)
                {
                    await wire.SendAsync(reply, error.Message, false);
                    continue;
                }
                await wire.SendAsync(reply, null, true);
                if (message.Command is "commit" or "restore") return;
            }
        }
        catch (IOException) { await work.DisconnectedAsync(); }
    }
}
