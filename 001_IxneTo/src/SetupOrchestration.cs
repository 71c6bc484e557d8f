/*
 * Drives a script compiler executable as a child process through "--sdk" subcommands and checks
 * each JSON reply's schema and fields before using it. CompilerSetupClient reads the saved SDK
 * selection, activates a new one, verifies it, and can roll back to the saved selection. Its
 * servicing calls first check that the process runs as the same non-administrator user that
 * created the client. SetupOrchestration runs after the machine install has committed: it
 * validates the chosen game root, then prepares it, and turns known failures into a
 * PreparationResult. Child runs that change SDK state get CancellationToken.None, so the caller's
 * cancellation is only honoured before they launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxneTo;
/// <summary>
/// The public constructor launches the real executable. The internal one swaps in a support root, a
/// user check and a protocol delegate, and when that delegate is present no process is started.
/// </summary>
public sealed class CompilerSetupClient(string executable):ICompilerSetupClient,IServicingSdk,IUpgradeSdkRestoration
{
    /// <summary>
    /// Resolved with Path.GetFullPath on every run, so a relative path depends on the current
    /// directory at call time.
    /// </summary>
    string executablePath=executable;
    /// <summary>
    /// Holds the user SID captured when the client is built, so later checks compare against that
    /// user and not the current one.
    /// </summary>
    readonly Func<bool> originalUser=SetupOrchestration.CaptureOriginalUser();
    readonly string supportRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Legends","NWN2ScriptCompiler");
    /// <summary>
    /// Null in the public constructor. When set, RunAsync hands the argument list to it instead of
    /// starting a process.
    /// </summary>
    readonly Func<string[],CancellationToken,Task<JsonElement>>? protocol;
    /// <summary>The SDK support root every request of this client names.</summary>
    internal string SupportRoot=>supportRoot;
    internal CompilerSetupClient(string executable,string isolatedSupportRoot,Func<bool> originalUser,Func<string[],CancellationToken,Task<JsonElement>> protocol):this(executable)
    { supportRoot=isolatedSupportRoot;this.originalUser=originalUser;this.protocol=protocol; }
    /// <summary>
    /// Guards CaptureAsync, PrepareAndActivateAsync, VerifyAsync and RestoreAsync. DiscoverAsync,
    /// ValidateAsync and PrepareAsync skip it.
    /// </summary>
    void RequireOriginalUser()
    {
        if(!originalUser())throw new InvalidOperationException("Script SDK servicing requires the original unelevated user session.");
    }
    /// <summary>
    /// Returns null when the status reports a JSON null selection, meaning there is nothing to roll
    /// back to. A wrong schema or a false setupSelectionValid throws before the selection is even
    /// read.
    /// </summary>
    public async Task<ActiveSdkSelection?> CaptureAsync(string validatedRoot,CancellationToken cancellation)
    {
        RequireOriginalUser();
        var status=await RunAsync(["--sdk","status","--game-root",validatedRoot,"--sdk-support-root",supportRoot],cancellation);
        if(status.GetProperty("schema").GetString()!="legends-sdk-status-v1"||!status.GetProperty("setupSelectionValid").GetBoolean())
            throw new InvalidDataException("The previous SDK selection cannot be safely captured.");
        var saved=status.GetProperty("selection");
        if(saved.ValueKind==JsonValueKind.Null)return null;
        var root=saved.GetProperty("install").GetProperty("root").GetString();
        return Selection(status,saved,root);
    }
    /// <summary>
    /// Validation still honours cancellation. Once repair starts, any failure becomes
    /// SdkActivationUncertainException, including a malformed reply or a root mismatch. The root
    /// check ignores case, so "C:\Games\NWN2" matches "c:\games\nwn2".
    /// </summary>
    public async Task<ActiveSdkSelection> PrepareAndActivateAsync(string root,CancellationToken cancellation)
    {
        RequireOriginalUser();
        await ValidateAsync(root,cancellation);cancellation.ThrowIfCancellationRequested();
        // Activation is a committed mutation. A caller cancellation after the process is launched cannot be
        // allowed to make Setup revert while the child still owns its own exact-bytes recovery protocol.
        try
        {
            var result=await RunAsync(["--sdk","repair","--game-root",root,"--sdk-support-root",supportRoot],CancellationToken.None);
            var selectedRoot=result.GetProperty("selection").GetProperty("install").GetProperty("root").GetString();
            var token=result.GetProperty("setupSelectionToken").GetString();
            if(result.GetProperty("schema").GetString()!="legends-sdk-session-v1"||
               !string.Equals(selectedRoot,root,StringComparison.OrdinalIgnoreCase)||token?.Length!=64)
                throw new InvalidDataException("Unexpected SDK activation response.");
            return Selection(result,result.GetProperty("selection"),selectedRoot);
        }
        catch(Exception exception)
        {throw new SdkActivationUncertainException("SDK activation did not return a verified transaction identity. Recovery is required before retrying.",exception);}
    }
    /// <summary>
    /// A null selection also fails here, because JsonElement.GetProperty throws
    /// InvalidOperationException on a non-object value.
    /// </summary>
    public async Task VerifyAsync(string root,CancellationToken cancellation)
    {
        RequireOriginalUser();
        var status=await RunAsync(["--sdk","status","--game-root",root,"--sdk-support-root",supportRoot],cancellation);
        if(status.GetProperty("schema").GetString()!="legends-sdk-status-v1"||!status.GetProperty("ready").GetBoolean()||
           !string.Equals(status.GetProperty("selection").GetProperty("install").GetProperty("root").GetString(),root,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Script SDK final verification failed.");
    }
    /// <summary>
    /// Compensation follows one of two paths. It reinstates the captured previous selection when
    /// there is one, and clears the selection when there was none. Either path first requires that
    /// the live token still equals the one recorded at activation.
    /// </summary>
    public async Task RestoreAsync(ActiveSdkSelection? previous, ActiveSdkSelection expected,CancellationToken cancellation)
    {
        RequireOriginalUser();
        // Re-establish the currently captured compiler-owned selection immediately before every compensating
        // mutation. Concurrent third-party SDK changes are refused instead of racing ordinary restoration.
        var currentStatus=await RunAsync(["--sdk","status","--game-root",expected.Root,"--sdk-support-root",supportRoot],cancellation);
        if(currentStatus.GetProperty("setupSelectionToken").GetString()!=expected.Token)
            throw new InvalidDataException("SDK selection changed after Setup activation. Recovery is required.");
        if(previous is not null)
        {
            // Base64 never contains ':', so the payload can follow the two tokens in one
            // colon-joined argument.
            var result=await RunAsync(["--sdk","setup-restore:"+expected.Token+":"+previous.Token+":"+previous.Payload,
                                       "--game-root",previous.Root,"--sdk-support-root",supportRoot],CancellationToken.None);
            var ok=result.GetProperty("schema").GetString()=="legends-sdk-restore-v1" &&
                   result.GetProperty("restored").GetBoolean() &&
                   result.GetProperty("setupSelectionToken").GetString()==previous.Token;
            // Compare the restored canonical selection with the prior one. Require equality rather than only
            // checking broad readiness.
            if (ok)
            {
                // Re-reads the selection and compares it with previous using ActiveSdkSelection's
                // == operator, so the restore reply alone does not count as success.
                var finalSaved=await CaptureAsync(previous.Root,cancellation);
                ok=finalSaved==previous;
            }
            if(!ok)throw new InvalidDataException("The prior compiler-owned canonical selection identity was not restored exactly.");
            return;
        }
        // With nothing to return to, the activated selection is cleared by its token. A follow-up
        // status call must then show a null selection.
        var cleared=await RunAsync(["--sdk","setup-clear:"+expected.Token,"--game-root",expected.Root,"--sdk-support-root",supportRoot],CancellationToken.None);
        if(cleared.GetProperty("schema").GetString()!="legends-setup-clear-v1"||!cleared.GetProperty("cleared").GetBoolean())
            throw new InvalidDataException("SDK compensation could not be verified.");
        var status=await RunAsync(["--sdk","status","--game-root",expected.Root,"--sdk-support-root",supportRoot],cancellation);
        if(status.GetProperty("selection").ValueKind!=JsonValueKind.Null)throw new InvalidDataException("SDK selection is still active after compensation.");
    }
    /// <summary>
    /// After RestoreAsync, captures once more at previous.Root, or at expected.Root when there was
    /// no previous selection. It requires the result to equal previous, so null must come back as
    /// null.
    /// </summary>
    public async Task RestoreUpgradeAsync(ActiveSdkSelection? previous,ActiveSdkSelection expected,CancellationToken cancellation)
    {
        await RestoreAsync(previous,expected,cancellation);
        var restored=await CaptureAsync(previous?.Root ?? expected.Root,cancellation);
        if(restored!=previous)throw new InvalidDataException("The prior compiler-owned canonical selection identity was not restored exactly.");
    }
    public async Task<IReadOnlyList<CompilerInstallation>> DiscoverAsync(CancellationToken cancellation)
        => Candidates(await RunAsync(["--sdk","discover"],cancellation));
    /// <summary>
    /// Exactly one candidate is accepted. An empty or multi-entry list throws.
    /// </summary>
    public async Task<CompilerInstallation> ValidateAsync(string root,CancellationToken cancellation)
    {
        var result=Candidates(await RunAsync(["--sdk","validate","--game-root",root],cancellation));
        if(result.Count!=1)throw new InvalidDataException("Unexpected validation response.");
        return result[0];
    }
    /// <summary>
    /// Takes the support root as an argument instead of using the client's field. It checks the
    /// selected root on the repair reply, then requires readiness from a separate status call.
    /// Neither run can be cancelled once started.
    /// </summary>
    public async Task PrepareAsync(string root,string supportRoot,CancellationToken cancellation)
    {
        // Repair establishes both the exact selected installation and every mutable SDK artifact. Once the
        // compiler has started owning mutable support files, a caller's later cancellation must not abort under its feet.
        cancellation.ThrowIfCancellationRequested();
        var result=await RunAsync(["--sdk","repair","--game-root",root,"--sdk-support-root",supportRoot],CancellationToken.None);
        if(result.GetProperty("schema").GetString()!="legends-sdk-session-v1" ||
           !string.Equals(result.GetProperty("selection").GetProperty("install").GetProperty("root").GetString(),root,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected SDK selection response.");
        var status=await RunAsync(["--sdk","status","--game-root",root,"--sdk-support-root",supportRoot],CancellationToken.None);
        if(status.GetProperty("schema").GetString()!="legends-sdk-status-v1" || !status.GetProperty("ready").GetBoolean())
            throw new InvalidDataException("Script SDK final verification failed.");
    }
    /// <summary>
    /// The recovery payload is the Base64 of the saved selection's raw UTF-8 JSON. For example,
    /// 12,288 bytes encode to exactly 16,384 characters, the largest size allowed.
    /// </summary>
    static ActiveSdkSelection Selection(JsonElement status,JsonElement saved,string root)
    {
        var raw=Convert.ToBase64String(Encoding.UTF8.GetBytes(saved.GetRawText()));var token=status.GetProperty("setupSelectionToken").GetString()!;
        if(raw.Length>16_384||token.Length!=64)throw new InvalidDataException("The SDK selection recovery identity exceeds its protocol bounds.");
        return new(root,token,raw);
    }
    /// <summary>
    /// Only root is required. store, build and provenance entries pass through even when they are
    /// JSON null, and an empty candidates array yields an empty list.
    /// </summary>
    static IReadOnlyList<CompilerInstallation> Candidates(JsonElement result)
    {
        if(result.GetProperty("schema").GetString()!="legends-setup-installs-v1")throw new InvalidDataException("Unexpected discovery response.");
        return[.. result.GetProperty("candidates").EnumerateArray().Select(c=>new CompilerInstallation(c.GetProperty("root").GetString()??throw new InvalidDataException("Missing root."),
            c.GetProperty("store").GetString(),c.GetProperty("build").GetString(),[.. c.GetProperty("provenance").EnumerateArray().Select(p=>p.GetString())]))];
    }
    async Task<JsonElement> RunAsync(string[] arguments,CancellationToken cancellation)
    {
        // Checked before the protocol delegate too, so an already cancelled token never reaches
        // either path.
        cancellation.ThrowIfCancellationRequested();
        // Clone detaches the element from whatever document the delegate parsed.
        if(protocol is not null)return(await protocol(arguments,cancellation)).Clone();
        // The compiler child never inherits SDK root overrides from the setup engine's environment.
        var info=new ProcessStartInfo(Path.GetFullPath(executablePath)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(Path.GetFullPath(executablePath))!};
        foreach(var argument in arguments)
            info.ArgumentList.Add(argument);
        info.Environment.Remove("NWN2_SCRIPT_GAME_ROOT");info.Environment.Remove("NWN2_SCRIPT_SUPPORT_ROOT");
        using var process=Process.Start(info)??throw new IOException("Compiler could not be started.");
        // Both pipes are drained before waiting on exit, so a child that writes a lot cannot block
        // on a full pipe.
        var output=process.StandardOutput.ReadToEndAsync();
        var diagnostic=process.StandardError.ReadToEndAsync();
        try
        {await process.WaitForExitAsync(cancellation);}
        catch(OperationCanceledException exception)
        {
            // Kill ends only the child itself, not processes it started. The second wait makes
            // sure it has exited before the original cancellation is rethrown with its stack
            // intact.
            if(!process.HasExited)process.Kill();
            await process.WaitForExitAsync(CancellationToken.None);
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
        var text=await output;var diagnosticText=await diagnostic;
        // A nonzero exit surfaces the trimmed stderr as the message. A zero exit with any
        // non-blank stderr is also treated as failure.
        if(process.ExitCode!=0)throw new InvalidDataException(diagnosticText.Trim());
        if(!string.IsNullOrWhiteSpace(diagnosticText))throw new InvalidDataException("Unexpected compiler diagnostic: "+diagnosticText);
        // The document is disposed on return, so the root is cloned to stay usable.
        using var document=JsonDocument.Parse(text);return document.RootElement.Clone();
    }
}

public sealed class SetupOrchestration(ICompilerSetupClient compiler,Func<bool> isOriginalUser)
{
    public const string PreparingStage="Preparing Neverwinter Nights 2 Script SDK";

    /// <summary>
    /// The guards run in order: machine commit, then original user, then a non-null root. Progress
    /// is reported only after validation succeeds. Exceptions of the listed types become a failed
    /// result, and any other exception propagates.
    /// </summary>
    public async Task<PreparationResult> AfterMachineCommitAsync(bool machineCommitted,string? selectedRoot,
        string supportRoot,IProgress<string>? progress,CancellationToken cancellation)
    {
        if(!machineCommitted)return new PreparationResult(false,"Installation has not completed.","Machine commit required.");
        if(!isOriginalUser())return new PreparationResult(false,"Setup must finish in the original user's session.","Original unelevated user required.");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            var validated=await compiler.ValidateAsync(selectedRoot??throw new InvalidDataException("No game installation was selected."),cancellation);progress?.Report(PreparingStage);
            // Cancellation passed here only takes effect before PrepareAsync launches its repair
            // run.
            await compiler.PrepareAsync(validated.Root,supportRoot,cancellation);
            return new PreparationResult(true,"Script SDK is ready.","");
        }
        catch(OperationCanceledException){return new PreparationResult(false,"Setup was cancelled.","Cancelled before SDK preparation.");}
        catch(Exception exception) when(exception is InvalidDataException or IOException or JsonException or KeyNotFoundException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {return new PreparationResult(false,"Setup could not prepare the Script SDK. Check the selected game installation and try again.",exception.Message);}
    }
    /// <summary>
    /// The SID is read once. The returned delegate re-reads the current identity on each call and
    /// is true only for that same SID outside the Administrators role. If no SID was available, it
    /// is always false.
    /// </summary>
    public static Func<bool> CaptureOriginalUser()
    {
        using var identity=WindowsIdentity.GetCurrent();
        var sid=identity.User?.Value;
        return ()=>{using var current=WindowsIdentity.GetCurrent();
            return sid is not null && current.User?.Value==sid && !new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);};
    }
}
