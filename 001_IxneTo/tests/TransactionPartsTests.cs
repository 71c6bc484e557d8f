namespace IxneTo.Tests;

/// <summary>The pieces that the servicing transaction and Burn's callbacks rest on.</summary>
public class TransactionPartsTests
{
    private static readonly InstalledProduct Installed = new(new Version(1, 1, 3), "C:\\Legends", "C:\\Games\\NWN2", "HASH", "{P}");

    [Fact]
    public void AChangePlanEncodesTwoDistinctRootsAndItsOperations()
    {
        var request = new ServicingRequest(ServicingMode.ChangeInstallation, "C:\\Legends", "D:\\NWN2", Installed);
        var plan = ChangePlan.Create(request, "identity");
        var fields = System.Text.Encoding.Unicode.GetString(Convert.FromHexString(plan.Argument)).Split('\0');
        Assert.Equal(["C:\\Legends", "{P}", "1.1.3", "C:\\Games\\NWN2", "D:\\NWN2", "HASH", "identity", "", ""], fields[1..]);
        Assert.Matches("^{[0-9A-F-]{36}}$", fields[0]);
        Assert.Throws<InvalidOperationException>(() => ChangePlan.Create(request with { GameRoot = "c:\\games\\nwn2\\" }, "identity"));
        Assert.Throws<InvalidOperationException>(() => ChangePlan.Create(request with { Mode = ServicingMode.Repair }, "identity"));
        Assert.Throws<InvalidDataException>(() => ChangePlan.Create(request, "bad\0identity"));
        Assert.Equal(["change", "restore", "finalize", "finalize-restored"],
            Enum.GetValues<AdapterRecoveryOperation>().Select(ChangePlan.Operation));
        Assert.True(ChangePlan.AllowsExecution(ServicingMode.ChangeInstallation, "ChangeHost"));
        Assert.False(ChangePlan.AllowsExecution(ServicingMode.ChangeInstallation, "CompilerMsi"));
        Assert.False(ChangePlan.AllowsExecution(ServicingMode.Repair, "ChangeHost"));
    }

    [Fact]
    public void RecoveryEvidenceIsRegisteredOnlyAfterACleanForwardApply()
    {
        var variables = new Dictionary<string, string> { ["RecoveryProtocol"] = "0" };
        var evidence = new Dictionary<string, string> { ["RecoveryProtocol"] = "1", ["RecoveryMsiPath"] = "x.msi" };
        var registration = new RecoveryRegistration();
        Assert.True(registration.Stage(0, true, false, false, () => evidence));
        Assert.False(registration.Complete(0, true, false, false, name => variables.GetValueOrDefault(name, ""), (n, v) => variables[n] = v));
        Assert.Equal("0", variables["RecoveryProtocol"]);

        registration = new RecoveryRegistration();
        Assert.False(registration.Stage(0, false, false, false, () => evidence));
        Assert.False(registration.Stage(0, true, false, false, () => evidence));

        registration = new RecoveryRegistration();
        registration.Stage(0, true, false, false, () => evidence);
        Assert.True(registration.Complete(0, false, false, false, name => variables.GetValueOrDefault(name, ""), (n, v) => variables[n] = v));
        Assert.Equal("1", variables["RecoveryProtocol"]);

        registration = new RecoveryRegistration();
        registration.Stage(0, true, false, false, () => evidence);
        var writes = 0;
        Assert.Throws<IOException>(() => registration.Complete(0, false, false, false, name => "old",
            (n, v) => { if (writes++ == 1) throw new UnauthorizedAccessException(); variables[n] = v; }));
        Assert.Equal("old", variables["RecoveryProtocol"]);
    }

    [Fact]
    public void ThePriorReleaseIsRetiredOnlyAfterCommitAndVerification()
    {
        var verifications = 0;
        var boundary = new UpgradeBoundary(() => { verifications++; return Task.CompletedTask; });
        Assert.False(boundary.BeforeRetiringPrior());
        Assert.IsType<InvalidOperationException>(boundary.Failure);
        boundary.MachineCommitted = true;
        Assert.True(boundary.BeforeRetiringPrior());
        Assert.True(boundary.BeforeRetiringPrior());
        Assert.Equal(1, verifications);
        boundary.RecordRetirement(0, true);
        Assert.Throws<UpgradeCleanupRequiredException>(() => boundary.VerifyRetirement(() => { }));
        boundary.RecordRetirement(0, false);
        boundary.VerifyRetirement(() => { });

        var failing = new UpgradeBoundary(() => throw new InvalidDataException("verify")) { MachineCommitted = true };
        Assert.False(failing.BeforeRetiringPrior());
        Assert.Equal("verify", failing.Failure!.Message);
        Assert.Throws<UpgradeCleanupRequiredException>(() => failing.VerifyRetirement(() => { }));
    }

    private static Func<string, string, Task> User(List<string> sent, string? failAt = null) => (command, expected) =>
    {
        sent.Add(command);
        return command == failAt ? Task.FromException(new OperationCanceledException(command)) : Task.CompletedTask;
    };

    private static Func<Task<ServicingResult>> Machine(ServicingOutcome outcome) => () => Task.FromResult(new ServicingResult(outcome, "", ""));

    [Fact]
    public async Task TheUninstallCoordinatorRemovesTheExtensionBeforeTheMachine()
    {
        var sent = new List<string>();
        Assert.Equal(ServicingOutcome.Succeeded, (await UninstallCoordinator.RunAsync(User(sent), Machine(ServicingOutcome.Succeeded), default)).Outcome);
        Assert.Equal(["remove", "machine", "commit"], sent);

        sent.Clear();
        Assert.Equal(ServicingOutcome.Failed, (await UninstallCoordinator.RunAsync(User(sent), Machine(ServicingOutcome.Failed), default)).Outcome);
        Assert.Equal(["remove", "machine", "restore"], sent);

        sent.Clear();
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await UninstallCoordinator.RunAsync(User(sent, "remove"), Machine(ServicingOutcome.Succeeded), default)).Outcome);
        Assert.Equal(["remove"], sent);

        // The helper's deadline ends the commit after machine removal: nothing is restored.
        sent.Clear();
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await UninstallCoordinator.RunAsync(User(sent, "commit"), Machine(ServicingOutcome.Succeeded), default)).Outcome);
        Assert.Equal(["remove", "machine", "commit"], sent);

        sent.Clear();
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.Equal(ServicingOutcome.Cancelled, (await UninstallCoordinator.RunAsync(User(sent), Machine(ServicingOutcome.Succeeded), cancelled.Token)).Outcome);
        Assert.Equal(["remove", "restore"], sent);

        Assert.Equal(ServicingOutcome.Succeeded, (await UninstallCoordinator.RunAsync(null, Machine(ServicingOutcome.Succeeded), default)).Outcome);
    }

    [Fact]
    public async Task TheUninstallWireFramesAuthenticatedMessages()
    {
        var stream = new MemoryStream();
        var wire = new UninstallWire(stream, "nonce");
        await wire.SendAsync("ready", "nonce", true);
        await new UninstallWire(stream, "other").SendAsync("removed", null, true);
        var length = BitConverter.ToInt32(stream.GetBuffer(), 0);
        Assert.Equal("{\"Nonce\":\"nonce\",\"Command\":\"ready\",\"Success\":true,\"Value\":\"nonce\"}",
            System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 4, length));
        stream.Position = 0;
        Assert.Equal(new UninstallMessage("ready", true, "nonce"), await wire.ReadAsync(default));
        await Assert.ThrowsAsync<IOException>(() => wire.ReadAsync(default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => wire.ReadAsync(default));

        var oversized = new MemoryStream(BitConverter.GetBytes(UninstallWire.MaximumLength + 1));
        await Assert.ThrowsAsync<IOException>(() => new UninstallWire(oversized, "nonce").ReadAsync(default));
    }

    [Fact]
    public void SetupLogKeepsTheNewLogAndTheTwoNewestOwnedOnes()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var foreign = Path.Combine(root, "Legends-Setup-20200101-000000000-" + new string('0', 32) + ".log");
        File.WriteAllText(foreign, "not a setup log\n");
        var paths = new List<string>();
        for (var index = 0; index < 4; index++)
        {
            using var log = new SetupLog(root);
            log.Write("run " + index);
            paths.Add(log.Path);
            Thread.Sleep(5);
        }
        Assert.Equal(paths[1..].Append(foreign).Order(), Directory.GetFiles(root).Order());
        Assert.StartsWith("Legends Setup servicing log v1", File.ReadAllText(paths[^1]));
        Assert.Contains(" run 3", File.ReadAllText(paths[^1]));
    }
}
