namespace IxneTo;

// Forward machine/staging packages may establish recovery evidence, but the
// prior bundle must not be retired until the whole forward plan succeeds.
internal sealed class RecoveryRegistration
{
    private IReadOnlyDictionary<string, string>? pending;
    private bool rejected;

    /// <summary>
    /// Once rejected, an instance stays rejected; ExecuteAsync creates a fresh instance per
    /// attempt.
    /// </summary>
    internal bool Stage(int status, bool forward, bool restart, bool cancelled, Func<IReadOnlyDictionary<string, string>> capture)
    {
        if (status != 0 || !forward || restart || cancelled) rejected = true; // mixed transactions invalidate all pending evidence
        // Cleared first, so a rejected or throwing stage never leaves older evidence pending.
        pending = null;
        if (rejected) return false;
        try { pending = capture(); return true; }
        catch { rejected = true; throw; } // unreadable/incomplete live state is a registration error
    }

    internal bool Complete(int status, bool restart, bool cancelled, bool evidenceFailed, Func<string, string> read, Action<string, string> write)
    {
        var evidence = pending; pending = null;
        // Pending evidence is consumed even when this returns false, so a second call cannot
        // register it.
        if (rejected || evidence is null || status != 0 || restart || cancelled || evidenceFailed) return false;
        // Snapshot every managed value before the first destructive write.
        var original = evidence.ToDictionary(pair => pair.Key, pair => read(pair.Key));
        try
        {
            foreach (var (name, value) in evidence) write(name, value);
        }
        catch (Exception failure)
        {
            // Never leave a stale flag paired with another transaction's source.
            List<Exception> restorationFailures = [failure];
            // Every snapshotted value is rewritten, including ones not yet overwritten. One failed
            // restore does not stop the rest.
            foreach (var (name, value) in original)
            {
                try { write(name, value); }
                catch (Exception restoreFailure) { restorationFailures.Add(restoreFailure); }
            }
            throw new IOException("Recovery registration failed; prior-record restoration was attempted.", new AggregateException(restorationFailures));
        }
        return true;
    }
}
