/*
 * Finds the user and session behind a process from its token and image path, starts programs
 * unelevated with the desktop shell's token, frames nonce-checked JSON messages over a stream, and
 * hands the foreground to an elevation prompt. UserProcess.Desktop finds the shell window's
 * process, and Read turns any process ID into a SID, session and image. UninstallWire.ClientPid
 * gives a pipe client's process ID that Read can resolve, so RequirePeer can compare that client
 * with the desktop user. ExplorerLaunch uses UserProcess.Desktop to choose whose token the program
 * runs under. Win32 calls go through NativeMethods, and their failures surface as Win32Exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace IxneTo;

/// <summary>A process as Windows reports it: its user SID, session and image path.</summary>
internal sealed class UserProcess(int processId, string sid, int session, string image)
{
    /// <summary>
    /// Win32 access rights: limited query access to the process and query access to its token,
    /// which is all Read needs.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000, TokenQuery = 0x0008;

    internal int ProcessId { get; } = processId;
    internal string Sid { get; } = sid;
    internal int Session { get; } = session;
    internal string Image { get; } = image;

    /// <summary>The user who owns the desktop shell of Setup's session.</summary>
    internal static UserProcess Desktop()
    {
        var shell = NativeMethods.GetShellWindow();
        // GetShellWindow returns zero when no shell is running, and GetWindowThreadProcessId
        // returns a zero thread ID on failure; both cases stop here rather than reading process 0.
        if (shell == IntPtr.Zero || NativeMethods.GetWindowThreadProcessId(shell, out var pid) == 0)
            throw new IOException("No desktop shell is running in this session.");
        return Read((int)pid);
    }

    internal static UserProcess Read(int processId)
    {
        using var process = NativeMethods.OpenProcess(QueryLimitedInformation, false, (uint)processId);
        // OpenProcess reports failure with an invalid handle rather than an exception, so the last
        // Win32 error is turned into one here.
        if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!NativeMethods.OpenProcessToken(process, TokenQuery, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            // The identity wraps the token's raw handle while the SafeAccessTokenHandle is still
            // open, so it must not outlive the enclosing using block.
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            // The buffer holds 32768 characters, the longest extended-length path. Length goes in
            // as the capacity and comes back as the number of characters written, and flag 0 asks
            // for a Win32 path rather than a native device path.
            var image = new StringBuilder(32768);
            var length = (uint)image.Capacity;
            if (!NativeMethods.QueryFullProcessImageNameW(process, 0, image, ref length)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The session ID comes from the Process class, and GetProcessById throws if the
            // process has already exited.
            using var running = Process.GetProcessById(processId);
            return new UserProcess(processId, identity.User?.Value ?? throw new IOException("The process user is unavailable."),
                running.SessionId, image.ToString());
        }
    }

    /// <summary>The user's local application data folder, from the user's profile.</summary>
    internal string LocalAppData()
    {
        // Profiles are keyed by the SID string under the machine hive, so this works for a user
        // other than the one running Setup.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + Sid);
        var profile = key?.GetValue("ProfileImagePath") as string ?? throw new IOException("The desktop user's profile is unavailable.");
        return Path.Combine(Environment.ExpandEnvironmentVariables(profile), "AppData", "Local");
    }

    /// <summary>The peer must be this user, in this session, running exactly the given image.</summary>
    internal void RequirePeer(UserProcess peer, string image)
    {
        // All three conditions must hold: SIDs compare as exact strings, sessions as numbers, and
        // images through ProductState.SamePath.
        if (peer.Sid != Sid || peer.Session != Session || !ProductState.SamePath(peer.Image, image))
            throw new IOException("The uninstall helper is not the expected process.");
    }
}

/// <summary>Starts a program unelevated as the desktop user, with the desktop shell's token.</summary>
internal static class ExplorerLaunch
{
    /// <summary>
    /// Token rights to assign as a primary token, to duplicate and to query, which DuplicateTokenEx
    /// and CreateProcessWithTokenW use. The shell process itself is opened with full query
    /// information access.
    /// </summary>
    private const uint TokenAll = 0x0001 | 0x0002 | 0x0008, QueryInformation = 0x0400;

    internal static void Start(string image, string arguments)
    {
        var desktop = UserProcess.Desktop();
        using (var current = WindowsIdentity.GetCurrent())
            if (current.User?.Value == desktop.Sid && !new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator))
            {
                // The Process object is disposed at once while the child keeps running. The
                // child's working directory is the folder that holds the image.
                using var _ = Process.Start(new ProcessStartInfo(image, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(image)! });
                return;
            }
        // Otherwise the shell's own token supplies the unelevated identity: open the shell
        // process, take its token, then duplicate it.
        using var shell = NativeMethods.OpenProcess(QueryInformation, false, (uint)desktop.ProcessId);
        if (shell.IsInvalid || !NativeMethods.OpenProcessToken(shell, TokenAll, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            // The duplicate asks for maximum allowed access, SecurityImpersonation (2) and
            // TokenPrimary (1). CreateProcessWithTokenW needs a primary token.
            if (!NativeMethods.DuplicateTokenEx(token, 0x02000000, IntPtr.Zero, 2, 1, out var primary)) throw new Win32Exception(Marshal.GetLastWin32Error());
            using (primary)
            {
                var startup = new NativeMethods.StartupInfo { Size = Marshal.SizeOf<NativeMethods.StartupInfo>() };
                // The command line repeats the quoted image as argument zero, so the child sees
                // its own path before the arguments. Flag 0x08000000 is CREATE_NO_WINDOW.
                if (!NativeMethods.CreateProcessWithTokenW(primary, 0, image, $"\"{image}\" {arguments}", 0x08000000, IntPtr.Zero,
                    Path.GetDirectoryName(image)!, ref startup, out var created))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The returned handles are plain IntPtr values, so they are closed by hand.
                // Nothing waits for the child to finish.
                NativeMethods.CloseHandle(created.Process);
                NativeMethods.CloseHandle(created.Thread);
            }
        }
    }
}

/// <summary>
/// The decoded content of one frame; the nonce has already been checked and is dropped.
/// </summary>
public sealed record UninstallMessage(string Command, bool Success, string? Value);

/// <summary>
/// The uninstall helper's protocol: each message is a 4-byte little-endian length and that many
/// bytes of UTF-8 JSON carrying the session nonce; a message with another nonce is refused.
/// </summary>
internal sealed class UninstallWire(Stream stream, string nonce) : IDisposable
{
    /// <summary>
    /// The largest payload in either direction, 65536 bytes. It is checked when sending and again
    /// when reading, so a bad header cannot force a large allocation.
    /// </summary>
    internal const int MaximumLength = 64 * 1024;
    private readonly SemaphoreSlim writing = new(1, 1);

    /// <summary>
    /// The wire shape. System.Text.Json writes these property names as they stand and, by default,
    /// matches them case-sensitively when reading.
    /// </summary>
    private sealed record Frame(string Nonce, string Command, bool Success, string? Value);

    /// <summary>
    /// Asks Windows for the process at the other end of a server pipe. The ID is only a number and
    /// must still be resolved and checked.
    /// </summary>
    internal static int ClientPid(NamedPipeServerStream pipe) =>
        NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) ? (int)pid
            : throw new Win32Exception(Marshal.GetLastWin32Error());

    internal async Task SendAsync(string command, string? value, bool success)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Frame(nonce, command, success, value));
        if (payload.Length > MaximumLength) throw new IOException("Uninstall message is too long.");
        // Header and payload share one buffer, so a single write carries the whole frame. For
        // example, a 100-byte payload gives a 104-byte frame whose first four bytes hold 100.
        var frame = new byte[4 + payload.Length];
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), payload.Length);
        payload.CopyTo(frame, 4);
        // The semaphore serialises writers, so frames from concurrent senders never interleave.
        // The length check runs before waiting, so an oversized message never holds the lock.
        await writing.WaitAsync();
        try
        {
            await stream.WriteAsync(frame);
            await stream.FlushAsync();
        }
        finally { writing.Release(); }
    }

    /// <summary>A closed stream ends in EndOfStreamException.</summary>
    internal async Task<UninstallMessage> ReadAsync(CancellationToken token)
    {
        var header = new byte[4];
        // ReadExactlyAsync waits for all four bytes and throws EndOfStreamException if the stream
        // closes first.
        await stream.ReadExactlyAsync(header, token);
        var length = BitConverter.ToInt32(header);
        // Zero, negative and oversized lengths are refused before any payload buffer is allocated.
        if (length <= 0 || length > MaximumLength) throw new IOException("Invalid uninstall message length.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token);
        Frame? frame;
        // Malformed JSON is rethrown as IOException, the same type as the length and nonce
        // failures.
        try { frame = JsonSerializer.Deserialize<Frame>(payload); }
        catch (JsonException exception) { throw new IOException("Invalid uninstall message.", exception); }
        // Deserialize yields null for a JSON null. That, a nonce differing in any character, or a
        // missing or empty command all count as unauthenticated.
        if (frame is null || frame.Nonce != nonce || string.IsNullOrEmpty(frame.Command))
            throw new IOException("Uninstall message was not authenticated.");
        return new UninstallMessage(frame.Command, frame.Success, frame.Value);
    }

    /// <summary>
    /// Only the semaphore is released; the stream belongs to the caller and stays open.
    /// </summary>
    public void Dispose() => writing.Dispose();
}

/// <summary>
/// Lets Burn's elevation prompt take the foreground while it is shown, and brings Setup's window
/// back when it closes.
/// </summary>
internal sealed class ElevationForeground(Window window, Action<string> log) : IDisposable
{
    /// <summary>
    /// Once this is set, Begin and Complete do nothing, not even log.
    /// </summary>
    private bool disposed;

    internal void Begin()
    {
        if (disposed) return;
        log("Requesting administrator approval for machine-wide changes.");
        // The value -1 lets any process take the foreground, so the elevation prompt can come to
        // the front.
        NativeMethods.AllowSetForegroundWindow(-1);
        // Topmost is cleared on the UI thread so the prompt is not held behind Setup. Invoke
        // blocks until that has run.
        window.Dispatcher.Invoke(() => window.Topmost = false);
    }

    internal void Complete(int status)
    {
        if (disposed) return;
        // The status prints as eight hex digits; for example, 5 gives 0x00000005.
        log($"Administrator approval completed: 0x{status:X8}");
        // Activate on the UI thread brings Setup back to the front. Topmost stays cleared.
        window.Dispatcher.Invoke(() => window.Activate());
    }

    /// <summary>
    /// Disposal only silences later calls; it restores neither Topmost nor foreground rights.
    /// </summary>
    public void Dispose() => disposed = true;
}

internal static class NativeMethods
{
    /// <summary>
    /// Must match the Win32 STARTUPINFOW layout. Strings marshal as wide-character pointers, and
    /// Size must be set to the struct's size before use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// Matches PROCESS_INFORMATION. Both handles come back open, and the caller must close them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("user32.dll")] internal static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] internal static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)] internal static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes, int impersonation, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, uint logon, string application, string commandLine,
        uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation information);
}
