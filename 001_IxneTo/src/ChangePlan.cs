/*
 * Turns a servicing request for moving between two installed game roots into one hex-encoded
 * argument, and tells which package may run in each servicing mode. Create checks the roots, joins
 * ten fields with NUL separators, encodes their UTF-16 bytes as hex and caps the size.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IxneTo;

internal sealed record ChangePlan(string Argument)
{
	internal const string PackageId = "ChangeHost";
	internal static bool UsesHost(ServicingMode mode) =>
		mode == ServicingMode.ChangeInstallation;
	internal static bool UsesMsi(ServicingMode mode) => !UsesHost(mode);
	/// <summary>
	/// Change-installation mode runs only the PackageId package; other modes run everything except
	/// it.
	/// </summary>
	internal static bool AllowsExecution(ServicingMode mode, string packageId) =>
		UsesHost(mode) ? packageId == PackageId : packageId != PackageId;
	internal static ChangePlan Create(ServicingRequest request, string previousIdentity)
	{
		// Roots match ignoring case and trailing backslashes, so C:\Game\ equals c:\game.
		if (!UsesHost(request.Mode) || request.Previous is null ||
			string.Equals(request.Previous.GameRoot.TrimEnd('\\'),
				request.GameRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("Change requires two distinct installed game roots.");
		request.Replacement?.Validate(request);
		var recovery = request.Replacement?.RecoveryId ??
			Guid.NewGuid().ToString("B").ToUpperInvariant();
		var values = new[]
		{
			recovery, request.ProductPath, request.Previous.ProductCode,
			request.Previous.Version.ToString(), request.Previous.GameRoot,
			request.GameRoot, request.Previous.AdapterHash, previousIdentity,
			request.Replacement?.Hash ?? "", request.Replacement?.Identity ?? ""
		};
		// A NUL inside a field would be read as a separator and shift the later fields.
		if (values.Any(f => f.Contains('\0') || f.Length > 1024))
			throw new InvalidDataException("Invalid change plan.");
		// Each UTF-16 char gives four hex digits, so the 24000 cap allows 6000 characters.
		var encoded = Convert.ToHexString(Encoding.Unicode.GetBytes(string.Join('\0', values)));
		if (encoded.Length > 24000) throw new InvalidDataException("Change plan is too long.");
		return new ChangePlan(encoded);
	}
	internal static string Operation(AdapterRecoveryOperation recovery) => recovery switch
	{
		AdapterRecoveryOperation.None => "change",
		AdapterRecoveryOperation.RestoreForeign => "restore",
		AdapterRecoveryOperation.FinalizeSuccess => "finalize",
		AdapterRecoveryOperation.FinalizeRestored => "finalize-restored",
		_ => throw new InvalidOperationException("Unknown Change operation.")
	};
}
/// <summary>
/// Any store other than steam or gog is labelled a custom installation.
/// </summary>
public sealed record CompilerInstallation(string Root, string Store, string Build, string[] Provenance)
{ public DetectedInstallation Display => new(Store switch { "steam" =>
	"Neverwinter Nights 2: Enhanced Edition (Steam)", "gog" =>
	"Neverwinter Nights 2: Enhanced Edition (GOG)", _ => "Custom installation" }, Root); }
