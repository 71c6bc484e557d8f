/*
 * Provides test doubles for Burn, the compiler SDK client and progress reporting. FakeBurn and
 * FakeSdk append a string to Calls for each operation in invocation order, so tests can assert
 * exact sequences. Each fails on demand: FakeBurn through ExecuteFault or FailUpgradeAfterVerify,
 * FakeSdk through names added to Faults.
 */
namespace IxneTo.Tests;

/// <summary>Burn as the transaction sees it: records each call and fails where it is told to.</summary>
internal sealed class FakeBurn : IBurnOperations
{
    internal readonly List<string> Calls = [];
    /// <summary>
    /// Called with each request that ExecuteAsync sees, and a non-null result becomes the task's
    /// exception. Keying on request.Recovery, for example, fails just one step.
    /// </summary>
    internal Func<ServicingRequest, Exception?> ExecuteFault = _ => null;
    internal bool FailUpgradeAfterVerify;
    public bool UpgradeRestorationAttempted { get; private set; }

    public Task DetectAsync() { Calls.Add("detect"); return Task.CompletedTask; }
    public Task ValidateCandidateAsync(ServicingRequest request, CancellationToken token) { Calls.Add("validate-candidate"); return Task.CompletedTask; }
    public Task CaptureUpgradeAsync(ServicingRequest request, CancellationToken token) { Calls.Add("capture-upgrade"); return Task.CompletedTask; }
    public void VerifyUpgradeRestored() => Calls.Add("verify-restored");
    public void PrepareChange(ServicingRequest request, string previousIdentity) => Calls.Add("prepare-change:" + previousIdentity);

    /// <summary>
    /// Runs the verify callback supplied by the caller, then optionally fails. Either failure marks
    /// restoration as attempted before rethrowing, so tests can follow the caller's recovery path.
    /// </summary>
    public async Task ExecuteUpgradeAsync(ServicingRequest request, bool includeCode, Func<Task> verify, CancellationToken token)
    {
        Calls.Add("execute-upgrade");
        try
        {
            await verify();
            if (FailUpgradeAfterVerify) throw new IOException("retire failed");
        }
        catch
        {
            UpgradeRestorationAttempted = true;
            throw;
        }
    }

    public Task ExecuteAsync(ServicingRequest request, bool includeCode, CancellationToken token)
    {
        // The call is recorded before the cancellation check, so a cancelled run still appears in
        // Calls.
        Calls.Add("execute:" + request.Mode + ":" + request.Recovery);
        token.ThrowIfCancellationRequested();
        return ExecuteFault(request) is { } fault ? Task.FromException(fault) : Task.CompletedTask;
    }
}

/// <summary>The compiler CLI's SDK side: records each call and fails where it is told to.</summary>
internal sealed class FakeSdk : ICompilerSetupClient, IServicingSdk, IUpgradeSdkRestoration
{
    internal readonly List<string> Calls = [];
    internal readonly HashSet<string> Faults = [];
    /// <summary>
    /// Two fixed, distinct selections, so tests can tell which one a capture or activation
    /// returned.
    /// </summary>
    internal static readonly ActiveSdkSelection Previous = new("/games/old", new string('a', 64));
    internal static readonly ActiveSdkSelection Activated = new("/games/new", new string('b', 64));

    private Task Step(string name)
    {
        Calls.Add(name);
        // A listed name fails with InvalidDataException whose message is the name plus " failed",
        // such as "prepare failed", which tests look for in result details.
        return Faults.Contains(name) ? Task.FromException(new InvalidDataException(name + " failed")) : Task.CompletedTask;
    }

    /// <summary>
    /// Throws before returning a task, so any call fails the test.
    /// </summary>
    public Task<IReadOnlyList<CompilerInstallation>> DiscoverAsync(CancellationToken cancellation) => throw new NotSupportedException();
    public async Task<CompilerInstallation> ValidateAsync(string root, CancellationToken cancellation)
    {
        await Step("validate");
        return new CompilerInstallation(root, "custom", "1", []);
    }
    public Task PrepareAsync(string root, string supportRoot, CancellationToken cancellation) => Step("prepare");
    public async Task<ActiveSdkSelection?> CaptureAsync(string validatedRoot, CancellationToken cancellation) { await Step("capture"); return Previous; }
    public async Task<ActiveSdkSelection> PrepareAndActivateAsync(string root, CancellationToken cancellation)
    {
        Calls.Add("activate");
        // Activation fails with SdkActivationUncertainException rather than Step's
        // InvalidDataException.
        if (Faults.Contains("activate")) throw new SdkActivationUncertainException("uncertain", new IOException());
        // Yielding makes the task complete asynchronously, so callers cannot rely on synchronous
        // completion.
        await Task.Yield();
        return Activated;
    }
    public Task VerifyAsync(string root, CancellationToken cancellation) => Step("verify");
    public Task RestoreAsync(ActiveSdkSelection? previous, ActiveSdkSelection expected, CancellationToken cancellation) => Step("restore");
    public Task RestoreUpgradeAsync(ActiveSdkSelection? previous, ActiveSdkSelection expected, CancellationToken cancellation) => Step("restore-upgrade");
}

/// <summary>
/// Records reports synchronously in call order, unlike Progress&lt;T&gt;, which posts to a captured
/// synchronization context.
/// </summary>
internal sealed class ListProgress : IProgress<string>
{
    internal readonly List<string> Reported = [];
    public void Report(string value) => Reported.Add(value);
}
