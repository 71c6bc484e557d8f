using System.Windows.Interop;

namespace IxneTo;

// Burn executes a related bundle in its own engine process; a real window
// stops the earlier window from closing on main-window close. The handle is a
// native host identity used to validate elevation requests; WPF object
// interop is confined to its owning dispatcher thread.
internal static class RelatedBundleHost
{
    /// <summary>
    /// Blocks in a nested dispatcher frame until the operation finishes, so its async continuations
    /// resume on this window's thread.
    /// </summary>
    internal static void Run(Func<IntPtr, Task> operation)
    {
        using var owner = new HwndSource(new HwndSourceParameters("Legends Setup internal servicing")
        {
            WindowStyle = unchecked((int)0x80000000), ExtendedWindowStyle = 0x08000000 | 0x000080,
            Width = 0, Height = 0,
        });
        if (owner.Handle == IntPtr.Zero) throw new InvalidOperationException("Setup could not create its internal servicing window.");
        var frame = new System.Windows.Threading.DispatcherFrame();
        Exception? failure = null;
        // The finally block ends PushFrame even when the operation throws.
        _ = owner.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try { await operation(owner.Handle); }
            catch (Exception exception) { failure = exception; }
            finally { frame.Continue = false; }
        }));
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        // Rethrows on the calling thread with the original stack trace preserved.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
