using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxneTo.Tests;

/// <summary>The uninstall helper against Setup's side of a local pipe, with a receipt folder of its own.</summary>
public class UninstallHelperTests : IDisposable
{
    private const string Nonce = "0123456789abcdef";
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeCode cli = new();
    private readonly string receipt, vsix, backup;
    private readonly NamedPipeServerStream server;
    private readonly NamedPipeClientStream client;
    private readonly UninstallWire setup;
    private readonly Task helper;

    private sealed class FakeCode : ExtensionCli
    {
        internal bool Installed = true;
        public override Task<string> RunAsync(CodeInstallation code, IEnumerable<string> arguments, CancellationToken token)
        {
            var command = arguments.First();
            if (command == "--uninstall-extension") Installed = false;
            if (command == "--install-extension") Installed = true;
            return Task.FromResult(command == "--list-extensions" && Installed ? "other.extension\n" + ExtensionServicing.ExtensionId + "\n" : "");
        }
    }

    public UninstallHelperTests()
    {
        receipt = Path.Combine(root, "installer-extension.json");
        vsix = Path.Combine(root, "legends-nwn2-compiler.vsix");
        backup = Path.Combine(root, "backup");
        File.WriteAllText(vsix, "extension package");
        File.WriteAllText(receipt, JsonSerializer.Serialize(new ExtensionReceipt("Code.exe", "cli.js", "1.90.0",
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(vsix))))));
        var name = "legends-test-" + Guid.NewGuid().ToString("N")[..8];
        server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        var connected = server.WaitForConnectionAsync();
        client.Connect(5000);
        connected.Wait();
        setup = new UninstallWire(server, Nonce);
        var extension = new ExtensionServicing(cli, receipt, () => { });
        var work = new OwnedExtensionUninstall(extension, new CodeInstallation("Code.exe", "cli.js", new Version(1, 90, 0)), receipt, vsix, backup);
        helper = UninstallHelper.RunAsync(new UninstallWire(client, Nonce), Nonce, work);
    }

    public void Dispose()
    {
        client.Dispose();
        server.Dispose();
    }

    private async Task<UninstallMessage> Command(string command)
    {
        await setup.SendAsync(command, null, true);
        return await setup.ReadAsync(new CancellationTokenSource(5000).Token);
    }

    [Fact]
    public async Task EachCommandGetsItsReplyUntilSetupCommits()
    {
        Assert.Equal(new UninstallMessage("ready", true, Nonce), await setup.ReadAsync(default));
        var early = await Command("machine");
        Assert.Equal("machine-ready", early.Command);
        Assert.False(early.Success);
        Assert.Equal(new UninstallMessage("removed", true, null), await Command("remove"));
        Assert.False(cli.Installed);
        Assert.False(File.Exists(receipt));
        Assert.Equal(new UninstallMessage("machine-ready", true, null), await Command("machine"));
        Assert.Equal(new UninstallMessage("committed", true, null), await Command("commit"));
        await helper.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(Directory.Exists(backup));
        Assert.False(cli.Installed);
    }

    [Fact]
    public async Task SetupsRestorePutsTheExtensionBack()
    {
        await setup.ReadAsync(default);
        await Command("remove");
        await Command("machine");
        Assert.Equal(new UninstallMessage("restored", true, null), await Command("restore"));
        await helper.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(cli.Installed);
        Assert.True(File.Exists(receipt));
    }

    [Fact]
    public async Task ABrokenPipeBeforeTheMachineStepPutsTheExtensionBack()
    {
        await setup.ReadAsync(default);
        Assert.Equal(new UninstallMessage("removed", true, null), await Command("remove"));
        server.Dispose();
        await helper.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(cli.Installed);
        Assert.True(File.Exists(receipt));
        Assert.False(Directory.Exists(backup));
    }

    [Fact]
    public async Task ABrokenPipeAfterTheMachineStepKeepsTheRemoval()
    {
        await setup.ReadAsync(default);
        await Command("remove");
        await Command("machine");
        server.Dispose();
        await helper.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(cli.Installed);
        Assert.False(File.Exists(receipt));
    }
}
