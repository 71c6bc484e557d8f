/*
 * Runs a temporary, non-elevated helper in the desktop user's session and talks to it over a
 * private named pipe. StartAsync creates the pipe and a restricted staging folder, copies the
 * helper there and launches it. It then checks the connecting process and waits for a ready
 * message. CommandAsync exchanges one command and its expected reply at a time. Dispose closes the
 * pipe and releases the copied files, then removes the folder once the helper has exited.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace IxneTo;

internal sealed class UninstallUserSession : IDisposable
{
    private readonly NamedPipeServerStream pipe;
    private readonly UninstallWire wire;
    private readonly string directory;
    private readonly List<FileStream> payloadLocks;
    private Process? helper;
    private readonly Action<string> log;

    /// <summary>
    /// Returns the desktop user only when their installer-extension.json state file exists.
    /// GetAttributes serves as an existence probe: a missing file or folder yields null, while
    /// other errors such as denied access propagate.
    /// </summary>
    internal static UserProcess? ManagedDesktop()
    {
        var desktop = UserProcess.Desktop();
        var state = Path.Combine(desktop.LocalAppData(), "Legends",
            "NWN2 Script Compiler", "installer-extension.json");
        try
        {
            File.GetAttributes(state);
            return desktop;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private UninstallUserSession(
        NamedPipeServerStream pipe,
        string nonce,
        string directory,
        List<FileStream> payloadLocks,
        Action<string> log)
    {
        this.pipe = pipe;
        wire = new UninstallWire(pipe, nonce);
        this.directory = directory;
        this.payloadLocks = payloadLocks;
        this.log = log;
    }

    internal static async Task<UninstallUserSession> StartAsync(
        UserProcess desktop,
        Action<string> log)
    {
        // The id names both the pipe and the staging folder. The 32 random bytes become a
        // 64-character hex nonce, which the helper receives on its command line and the wire is
        // built with.
        var id = Guid.NewGuid().ToString("N");
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ?? throw new IOException("Setup identity unavailable.");
        var allowed = new SecurityIdentifier(desktop.Sid);
        var security = new PipeSecurity();
        // Inheritance is disabled so only the rules below apply: network logons are denied, the
        // Setup account gets full control and the desktop user gets read/write only.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
            WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl,
            AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(user,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(allowed,
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        var pipe = NamedPipeServerStreamAcl.Create(
            "Legends-Uninstall-" + id,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            8192,
            8192,
            security);
        var directory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData),
            "Legends-Uninstall-" + id);
        UninstallUserSession? result = null;
        try
        {
            var acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(true, false);
            // Only Setup, SYSTEM and Administrators can write to the staging folder. The desktop
            // user can read and run the helper but cannot replace its files.
            foreach (var sid in new[] {
                user,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
                acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(allowed,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            if (Directory.Exists(directory))
                throw new IOException("Uninstall session directory already exists.");
            new DirectoryInfo(directory).Create(acl);
            var image = Path.Combine(directory, "LegendsUninstallUser.exe");
            var locks = new List<FileStream>();
            // The session is built before the copy loop so that, if any later step throws, its
            // Dispose owns the lock list and the pipe.
            result = new UninstallUserSession(pipe, nonce, directory, locks, log);
            foreach (var source in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory,
                "UninstallUser")))
            {
                var target = Path.Combine(directory, Path.GetFileName(source));
                using (var input = new FileStream(source, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(target, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                    await input.CopyToAsync(output);
                // Each copied file stays open with read-only sharing. While the session lives,
                // other handles can read it but cannot open it for writing or deletion.
                locks.Add(new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            ExplorerLaunch.Start(image, $"{id} {nonce} {Environment.ProcessId} {desktop.Session} {desktop.Sid}");
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            await pipe.WaitForConnectionAsync(deadline.Token);
            // The client pid comes from the pipe itself and goes with the expected image path to
            // RequirePeer before any message is read. The same 45-second deadline then covers the
            // ready message, and helper is kept so Dispose can wait for it.
            var pid = UninstallWire.ClientPid(pipe);
            desktop.RequirePeer(UserProcess.Read(pid), image);
            result.helper = Process.GetProcessById(pid);
            var ready = await result.wire.ReadAsync(deadline.Token);
            if (ready.Command != "ready" || !ready.Success)
                throw new IOException("Uninstall helper did not authenticate.");
            log($"Uninstall helper authenticated: user={desktop.Sid}; session={desktop.Session}; pid={pid}; elevated=False");
            return result;
        }
        catch
        {
            if (result is not null) result.Dispose();
            else pipe.Dispose();
            throw;
        }
    }

    internal async Task CommandAsync(string command, string expected)
    {
        // Each command gets its own 15-minute deadline for both sending and reading. A failed
        // reply, or one naming a different command than expected, throws with the helper's message
        // when it sent one.
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        await wire.SendAsync(command, null, true).WaitAsync(deadline.Token);
        var reply = await wire.ReadAsync(deadline.Token);
        if (!reply.Success || reply.Command != expected)
            throw new IOException(reply.Value ?? "The user uninstall operation could not be verified.");
        log("Uninstall helper: " + expected);
    }

    public void Dispose()
    {
        wire.Dispose();
        pipe.Dispose();
        var files = payloadLocks.Select(value => value.Name).ToArray();
        foreach (var stream in payloadLocks) stream.Dispose();
        // If the helper is still running after up to 5 seconds, its folder is left in place and
        // only logged.
        var gone = helper is null || helper.HasExited || helper.WaitForExit(5000);
        helper?.Dispose();
        if (!gone)
        {
            log("Uninstall helper recovery/cleanup pending: " + directory);
            return;
        }
        // Up to 10 attempts, 250 ms apart, delete the copied files and then the folder.
        // Directory.Delete is non-recursive, so any extra file makes it fail. The final failure is
        // logged, not thrown.
        for (var attempt = 0; attempt < 10; attempt++) try
        {
            foreach (var file in files) File.Delete(file);
            Directory.Delete(directory, false);
            log("Temporary uninstall helper removed.");
            break;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            if (attempt == 9) log("Temporary helper cleanup pending: " + directory + "; " + error.Message);
            else Thread.Sleep(250);
        }
    }
}
