using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using WixToolset.BootstrapperApplicationApi;

namespace IxneTo;

internal static class Program
{
    /// <summary>Burn loads Setup as its bootstrapper application and runs it on the engine.</summary>
    [STAThread]
    internal static void Main() => ManagedBootstrapperApplication.Run(new ShellBootstrapper());
}

public sealed record PreparationResult(bool Success, string Message, string TechnicalDetails);

public sealed record CodeInstallation(string Executable, string Cli, Version Version);

/// <summary>
/// Stores Version as a string, unlike the System.Version held by CodeInstallation.
/// </summary>
public sealed record ExtensionReceipt(string CodeExecutable, string CodeCli, string Version, string Sha256);
