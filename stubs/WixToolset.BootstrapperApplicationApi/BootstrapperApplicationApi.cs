// Stand-in for the WiX Burn bootstrapper-application API: the types and members Setup's
// ShellBootstrapper calls, and a plain engine (variables in a dictionary, the action read from the
// command line, each phase completed at once with status 0 and no packages, the log on standard
// error, the process ended on Quit). It installs nothing.
namespace WixToolset.BootstrapperApplicationApi;

public enum Display { None, Full }
public enum LaunchAction { Uninstall, Install, Repair }
public enum RelationType { None, Upgrade }
public enum RequestState { None, ForcePresent }
public enum FeatureState { Absent, Local }
public enum ApplyRestart { None }
public enum BundleScope { PerMachine }
public enum LogLevel { Standard }
public enum Result { Cancel }
#pragma warning disable CA1707, IDE1006
public enum BOOTSTRAPPER_MSI_FILE_VERSIONING { Equal }
#pragma warning restore CA1707, IDE1006

public interface IEngine
{
    void Detect(IntPtr parentWindow);
    void Plan(LaunchAction action, BundleScope scope);
    void Apply(IntPtr parentWindow);
    void Quit(int exitCode);
    void Log(LogLevel level, string message);
    string GetVariableString(string name);
    void SetVariableString(string name, string value, bool formatted);
    string GetRelatedBundleVariable(string bundleId, string name);
}

public sealed class Command(Display display, LaunchAction action, RelationType relation)
{
    public Display Display { get; } = display;
    public LaunchAction Action { get; } = action;
    public RelationType Relation { get; } = relation;
}

public class CreateEventArgs(Command command) : EventArgs
{
    public Command Command { get; } = command;
}

public class StatusEventArgs(int status) : EventArgs
{
    public int Status { get; } = status;
}

public class DetectCompleteEventArgs(int status) : StatusEventArgs(status);
public class PlanCompleteEventArgs(int status) : StatusEventArgs(status);
public class ElevateCompleteEventArgs(int status) : StatusEventArgs(status);
public class ElevateBeginEventArgs : EventArgs;

public class ApplyCompleteEventArgs(int status, ApplyRestart restart) : StatusEventArgs(status)
{
    public ApplyRestart Restart { get; } = restart;
}

public class DetectRelatedBundleEventArgs(string productCode, RelationType relationType, bool perMachine, string version, bool missingFromCache) : EventArgs
{
    public string ProductCode { get; } = productCode;
    public RelationType RelationType { get; } = relationType;
    public bool PerMachine { get; } = perMachine;
    public string Version { get; } = version;
    public bool MissingFromCache { get; } = missingFromCache;
}

public class PlanRelatedBundleEventArgs(RequestState state) : EventArgs
{
    public RequestState State { get; set; } = state;
}

public class PlanRestoreRelatedBundleEventArgs(string bundleCode, RequestState state) : EventArgs
{
    public string BundleCode { get; } = bundleCode;
    public RequestState State { get; set; } = state;
}

public class PlanPackageBeginEventArgs(string packageId, RequestState state) : EventArgs
{
    public string PackageId { get; } = packageId;
    public RequestState State { get; set; } = state;
}

public class PlanMsiFeatureEventArgs(string packageId, string featureId, FeatureState state) : EventArgs
{
    public string PackageId { get; } = packageId;
    public string FeatureId { get; } = featureId;
    public FeatureState State { get; set; } = state;
}

public class PlanMsiPackageEventArgs(string packageId) : EventArgs
{
    public string PackageId { get; } = packageId;
    public BOOTSTRAPPER_MSI_FILE_VERSIONING FileVersioning { get; set; }
}

public class CancellableEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public class ExecutePackageBeginEventArgs(string packageId, bool shouldExecute) : CancellableEventArgs
{
    public string PackageId { get; } = packageId;
    public bool ShouldExecute { get; } = shouldExecute;
}

public class ExecutePackageCompleteEventArgs(string packageId, int status, ApplyRestart restart) : StatusEventArgs(status)
{
    public string PackageId { get; } = packageId;
    public ApplyRestart Restart { get; } = restart;
}

public class ExecuteProgressEventArgs : CancellableEventArgs;
public class CacheAcquireProgressEventArgs : CancellableEventArgs;

public class ExecuteFilesInUseEventArgs(IList<string> files) : EventArgs
{
    public IList<string> Files { get; } = files;
    public Result Result { get; set; }
}

public class ErrorEventArgs(int errorCode, string errorMessage) : EventArgs
{
    public int ErrorCode { get; } = errorCode;
    public string ErrorMessage { get; } = errorMessage;
    public Result Result { get; set; }
}

public class ExecuteMsiMessageEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

public abstract class BootstrapperApplication
{
    protected IEngine engine = null!;

    internal void Start(IEngine host, Command command)
    {
        engine = host;
        OnCreate(new CreateEventArgs(command));
        Run();
    }

    protected abstract void Run();

    protected virtual void OnCreate(CreateEventArgs args) { }
    protected virtual void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args) { }
    protected virtual void OnDetectComplete(DetectCompleteEventArgs args) { }
    protected virtual void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args) { }
    protected virtual void OnPlanRestoreRelatedBundle(PlanRestoreRelatedBundleEventArgs args) { }
    protected virtual void OnPlanPackageBegin(PlanPackageBeginEventArgs args) { }
    protected virtual void OnPlanMsiFeature(PlanMsiFeatureEventArgs args) { }
    protected virtual void OnPlanMsiPackage(PlanMsiPackageEventArgs args) { }
    protected virtual void OnPlanComplete(PlanCompleteEventArgs args) { }
    protected virtual void OnElevateBegin(ElevateBeginEventArgs args) { }
    protected virtual void OnElevateComplete(ElevateCompleteEventArgs args) { }
    protected virtual void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args) { }
    protected virtual void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) { }
    protected virtual void OnExecuteProgress(ExecuteProgressEventArgs args) { }
    protected virtual void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args) { }
    protected virtual void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args) { }
    protected virtual void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args) { }
    protected virtual void OnError(ErrorEventArgs args) { }
    protected virtual void OnApplyComplete(ApplyCompleteEventArgs args) { }

    internal void DetectComplete(int status) => OnDetectComplete(new DetectCompleteEventArgs(status));
    internal void PlanComplete(int status) => OnPlanComplete(new PlanCompleteEventArgs(status));
    internal void ApplyComplete(int status) => OnApplyComplete(new ApplyCompleteEventArgs(status, ApplyRestart.None));
}

public static class ManagedBootstrapperApplication
{
    /// <summary>
    /// Reads the action and display from the command line (-uninstall, -repair; -quiet), then
    /// creates and runs the application on the plain engine.
    /// </summary>
    public static void Run(BootstrapperApplication application)
    {
        var args = Environment.GetCommandLineArgs().Skip(1).Select(a => a.TrimStart('-', '/').ToLowerInvariant()).ToHashSet();
        var action = args.Contains("uninstall") ? LaunchAction.Uninstall : args.Contains("repair") ? LaunchAction.Repair : LaunchAction.Install;
        var display = args.Contains("quiet") ? Display.None : Display.Full;
        application.Start(new PlainEngine(application), new Command(display, action, RelationType.None));
    }

    private sealed class PlainEngine(BootstrapperApplication application) : IEngine
    {
        private readonly Dictionary<string, string> variables = new(StringComparer.Ordinal);

        public void Detect(IntPtr parentWindow) => application.DetectComplete(0);
        public void Plan(LaunchAction action, BundleScope scope) => application.PlanComplete(0);
        public void Apply(IntPtr parentWindow) => application.ApplyComplete(0);
        public void Quit(int exitCode) => Environment.Exit(exitCode);
        public void Log(LogLevel level, string message) => Console.Error.WriteLine($"[burn {level}] {message}");
        public string GetVariableString(string name) => variables.TryGetValue(name, out var value) ? value : string.Empty;
        public void SetVariableString(string name, string value, bool formatted) => variables[name] = value;
        public string GetRelatedBundleVariable(string bundleId, string name) =>
            throw new InvalidOperationException($"No related bundle {bundleId} is installed.");
    }
}
