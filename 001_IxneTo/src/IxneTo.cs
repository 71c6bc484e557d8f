/*
 * Declares immutable record types for servicing: an installed product, a request with mode, paths
 * and an optional previous install, an active SDK selection, and an outcome with message and
 * details.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Xml.XPath;

namespace IxneTo;

public sealed record InstalledProduct(Version Version, string ProductPath, string GameRoot, string AdapterHash, string ProductCode = "", bool IncludeVisualStudioCode = false);
/// <summary>
/// Previous may be null; Replacement defaults to null and Recovery to None, so callers can omit
/// both.
/// </summary>
public sealed record ServicingRequest(
    ServicingMode Mode,
    string ProductPath,
    string GameRoot,
    InstalledProduct? Previous,
    AdapterDisposition? Replacement = null,
    AdapterRecoveryOperation Recovery = AdapterRecoveryOperation.None);
public sealed record ActiveSdkSelection(string Root, string Token, string Payload = "");
public sealed record ServicingResult(ServicingOutcome Outcome, string Message, string Details);
