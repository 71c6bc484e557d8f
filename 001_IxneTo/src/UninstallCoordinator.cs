/*
 * Orders an uninstall that has both a per-user extension step and a machine removal step, so the
 * machine step runs only after the user side confirms removal. The user delegate takes a command
 * and the reply it must get back. The machine delegate returns a servicing result, and its outcome
 * decides whether the user side commits or restores. Failures on the user side come back as a
 * RecoveryRequired result instead of an exception.
 */
namespace IxneTo;

internal static class UninstallCoordinator
{
    internal static async Task<ServicingResult> RunAsync(
        Func<string, string, Task>? user,
        Func<Task<ServicingResult>> machine,
        CancellationToken cancellation)
    {
        // Without a user delegate there is no extension to coordinate, so the machine result is
        // returned unchanged.
        if (user is null) return await machine();
        var removed = false;
        var cancelled = false;
        ServicingResult? result = null;
        try
        {
            await user("remove", "removed");
            removed = true;
            cancellation.ThrowIfCancellationRequested();
            await user("machine", "machine-ready");
            result = await machine();
            // RecoveryRequired sends no further user command: the extension is neither committed
            // nor restored. Any other non-success outcome, such as Cancelled, sends "restore".
            if (result.Outcome == ServicingOutcome.RecoveryRequired) return result;
            await user(result.Outcome == ServicingOutcome.Succeeded ? "commit" : "restore",
                result.Outcome == ServicingOutcome.Succeeded ? "committed" : "restored");
            return result;
        }
        catch (OperationCanceledException) when (removed && result is null)
        {
            // Only cancellation after removal and before machine removal returns takes this path
            // and restores the extension; any other cancellation falls to the general catch.
            cancelled = true;
        }
        catch (Exception error)
        {
            return Recovery(error);
        }
        if (cancelled) try
        {
            await user("restore", "restored");
            return new ServicingResult(ServicingOutcome.Cancelled, "Uninstall cancelled; the managed extension was restored.", "");
        }
        catch (Exception error) { return Recovery(error); }
        throw new InvalidOperationException("Uninstall coordinator failed unexpectedly.");
    }

    /// <summary>
    /// The third field carries error.ToString(), which keeps the exception type, message and stack
    /// trace for the Setup log.
    /// </summary>
    private static ServicingResult Recovery(Exception error) => new(
        ServicingOutcome.RecoveryRequired,
        "The user extension operation could not be verified. Keep the Setup log and recovery evidence. Machine removal requires verified extension removal; saved workspace state is preserved.",
        error.ToString());
}
