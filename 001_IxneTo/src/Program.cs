using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using WixToolset.BootstrapperApplicationApi;

namespace IxneTo;

public sealed record PreparationResult(bool Success, string Message, string TechnicalDetails);

public sealed record CodeInstallation(string Executable, string Cli, Version Version);

/// <summary>
/// Stores Version as a string, unlike the System.Version held by CodeInstallation.
/// </summary>
public sealed record ExtensionReceipt(string CodeExecutable, string CodeCli, string Version, string Sha256);
