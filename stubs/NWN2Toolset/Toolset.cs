// Stand-in for the NWN2 Toolset host program: the main form, the plugin contract and the stock
// script compiler, with only the members the Toolset plugin calls. It is not the Toolset.
using System;
using System.Collections.Generic;
using NWN2Toolset.Plugins;
using OEIShared.Utils;
using TD.SandBar;

namespace NWN2Toolset.Plugins
{
    public interface INWN2Plugin
    {
        void Startup(INWN2PluginHost host);
        void Load(INWN2PluginHost host);
        void Unload(INWN2PluginHost host);
        void Shutdown(INWN2PluginHost host);
        MenuButtonItem PluginMenuItem { get; }
        string Name { get; }
        string DisplayName { get; }
        string MenuName { get; }
        object Preferences { get; set; }
    }

    public interface INWN2PluginHost
    {
        MenuButtonItem GetMenuForPlugin(INWN2Plugin plugin);
    }

    public enum NWN2VerifyOutputType
    {
        Success,
        Warning,
        Failure
    }
}

namespace NWN2Toolset
{
    /// <summary>
    /// The Toolset's main form: it hosts the plugins, shows the verify output and owns the script
    /// compiler slot that a compile goes through.
    /// </summary>
    public class NWN2ToolsetMainForm : INWN2PluginHost
    {
        private static IScriptCompiler scriptCompiler = new ManagedNWScript.ManagedScriptCompiler();

        public NWN2ToolsetMainForm()
        {
            VerifyOutput = new VerifyOutputList();
            VerifyContent = new VerifyContentPane();
            App = this;
        }

        public static NWN2ToolsetMainForm App { get; private set; }
        public VerifyOutputList VerifyOutput { get; private set; }
        public VerifyContentPane VerifyContent { get; private set; }
        public bool InvokeRequired { get { return false; } }

        public object Invoke(Delegate method)
        {
            return method.DynamicInvoke();
        }

        /// <summary>No resource viewer is ever open in this stand-in.</summary>
        public object GetViewerForResource(string fullName)
        {
            return null;
        }

        public MenuButtonItem GetMenuForPlugin(INWN2Plugin plugin)
        {
            return new MenuButtonItem { Text = plugin.MenuName };
        }

        /// <summary>Compiles a script through whatever compiler the slot holds, as the Toolset does.</summary>
        public static string CompileScript(string name, string outputDirectory)
        {
            return scriptCompiler.CompileFile(name, outputDirectory);
        }
    }

    /// <summary>The verify output pane; each result is written to standard output.</summary>
    public class VerifyOutputList
    {
        public void AddResult(NWN2VerifyOutputType type, string message)
        {
            Console.WriteLine("[verify " + type + "] " + message);
        }
    }

    public class VerifyContentPane
    {
        public VerifyContentPane()
        {
            DockingManager = new DockingManager();
        }

        public DockingManager DockingManager { get; private set; }
    }

    public class DockingManager
    {
        public void ShowContent(VerifyContentPane content)
        {
        }
    }
}

namespace ManagedNWScript
{
    /// <summary>The Toolset's stock compiler. The stand-in compiles nothing and says so.</summary>
    public class ManagedScriptCompiler : IScriptCompiler
    {
        public bool GenerateDebugInfo { get; set; }

        public string CompileFile(string name, string outputDirectory)
        {
            return "The stock NWScript compiler is not part of the Toolset stand-in; " + name + " was not compiled.";
        }

        public void Dispose()
        {
        }
    }
}

namespace TD.SandBar
{
    public class MenuButtonItem
    {
        public event EventHandler Activate;
        public bool Enabled { get; set; }
        public string Text { get; set; }
        public bool Checked { get; set; }

        /// <summary>Raises Activate, as a click on the menu item does.</summary>
        public void PerformClick()
        {
            EventHandler handler = Activate;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
