// Does the Toolset's part for the plugin: writes a few scripts, loads the plugin, compiles through
// the Toolset's compiler slot, toggles the menu, unloads and shuts down, and prints what the
// plugin reported. On Linux the two Windows anchors (the LocalAppData known folder and the
// registered install folder) are handed in through the plugin's injection constructor.
using System;
using System.IO;
using NWN2ScriptCompiler.ToolsetPlugin;
using NWN2Toolset;
using OEIShared.IO;

internal static class Program
{
    /// <summary>
    /// The directory is created only after the current directory is set to the workspace.
    /// </summary>
    private const string InstallName = "C:\\Program Files\\Legends\\NWN2 Script Compiler";

    private static int Main(string[] args)
    {
        // Defaults to "example-run". An existing workspace is deleted first so every run starts
        // empty.
        string workspace = Path.GetFullPath(args.Length > 0 ? args[0] : "example-run");
        if (Directory.Exists(workspace)) Directory.Delete(workspace, true);
        string scripts = Path.Combine(workspace, "module");
        string output = Path.Combine(workspace, "out");
        string localAppData = Path.Combine(workspace, "LocalAppData");
        Directory.CreateDirectory(scripts);
        Directory.CreateDirectory(output);
        // The support root must exist before the resolver and the evidence sinks use it.
        Directory.CreateDirectory(Path.Combine(localAppData, "Legends", "NWN2ScriptCompiler"));
        Environment.CurrentDirectory = workspace;
        Directory.CreateDirectory(InstallName);
        // Load checks for this library in the install folder, as the tests show.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pelnevel_native.dll"),
            Path.Combine(InstallName, "pelnevel_native.dll"));

        // Having no entry point, inc_util compiles as include-only and writes nothing.
        File.WriteAllText(Path.Combine(scripts, "inc_util.nss"),
            "// include-only: no entry point\nint Add(int a, int b) { return a + b; }\n");
        File.WriteAllText(Path.Combine(scripts, "main.nss"),
            "#include \"inc_util\"\nvoid main() {\n  int total = Add(1, 2);\n}\n");
        File.WriteAllText(Path.Combine(scripts, "gc_ready.nss"),
            "#include \"inc_util\"\nint StartingConditional() { return Add(0, 1); }\n");
        // The unbalanced braces in broken and the absent include in missing each produce an error
        // string.
        File.WriteAllText(Path.Combine(scripts, "broken.nss"), "void main() {\n  if (1) {\n}\n");
        File.WriteAllText(Path.Combine(scripts, "missing.nss"), "#include \"inc_absent\"\nvoid main() {}\n");
        // CompileScript finds scripts through the resource manager, so the folder has to be
        // registered.
        ResourceManager.Instance.AddRepository(new DirectoryResourceRepository(scripts));

        var host = new NWN2ToolsetMainForm();
        var supportRoot = new PerUserProductSupportRootResolver(localAppData);
        var lifecycle = new FilePluginLifecycleEvidenceSink();
        var bootstrap = new FilePluginBootstrapEvidenceSink(supportRoot);
        // The injection constructor takes the support root, the host validator and the install
        // name delegate in place of the Windows lookups.
        var plugin = new PluginEntry(supportRoot, new FileIdentityVerifier(), typeof(NWN2ToolsetMainForm),
            new ToolsetScriptResourceSource(), new ToolsetDiagnosticSink(), lifecycle,
            new NativeCompilerSessionFactory(), bootstrap, null, new ToolsetHostContractValidator(),
            () => InstallName);

        // Startup precedes Load, as in the tests.
        plugin.Startup(host);
        plugin.Load(host);
        Console.WriteLine("Load: " + plugin.LoadState + (plugin.LoadFailureDiagnostic == null ? "" : " " + plugin.LoadFailureDiagnostic));
        Console.WriteLine("Menu: " + plugin.PluginMenuItem.Text + " enabled=" + plugin.PluginMenuItem.Enabled +
            " checked=" + plugin.PluginMenuItem.Checked);

        // Only main asks for the NDB and the dependency file; setting the preferences to null
        // turns those outputs off for the later compiles.
        plugin.Preferences = new CompilerPreferences { GenerateNdb = true, GenerateDependencies = true };
        Compile("main", output);
        plugin.Preferences = null;
        foreach (string name in new[] { "gc_ready", "inc_util", "broken", "missing" }) Compile(name, output);

        // The first click toggles the plugin off, and the compile of main that follows runs in
        // that state; the second click turns it back on.
        plugin.PluginMenuItem.PerformClick();
        Console.WriteLine("Menu toggled off: checked=" + plugin.PluginMenuItem.Checked);
        Compile("main", output);
        plugin.PluginMenuItem.PerformClick();
        Console.WriteLine("Menu toggled on: checked=" + plugin.PluginMenuItem.Checked + ", state " + plugin.LoadState);

        // Unload comes before Shutdown.
        plugin.Unload(host);
        plugin.Shutdown(host);
        Console.WriteLine("Unload and Shutdown: " + plugin.LoadState);
        foreach (string file in Directory.GetFiles(output)) Console.WriteLine("Written: " + file);
        Console.WriteLine("Lifecycle evidence: " + lifecycle.EvidencePath);
        Console.WriteLine("Bootstrap evidence: " + bootstrap.EvidencePath);
        return 0;
    }

    /// <summary>
    /// An empty error string counts as success and is printed as "ok".
    /// </summary>
    private static void Compile(string name, string output)
    {
        string errors = NWN2ToolsetMainForm.CompileScript(name, output);
        Console.WriteLine("Compile " + name + ": " + (errors.Length == 0 ? "ok" : errors));
    }
}
