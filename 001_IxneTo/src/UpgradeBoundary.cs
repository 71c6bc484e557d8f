/*
 * Guards the prior release's retirement during an upgrade. BeforeRetiringPrior requires
 * MachineCommitted, runs the verify delegate, and records either Verified or the Failure.
 * RecordRetirement stores the retirement status, which VerifyRetirement accepts only after
 * verification.
 */
using System.IO;

namespace IxneTo;

public sealed class UpgradeCleanupRequiredException : IOException
{
    public UpgradeCleanupRequiredException(string message, Exception? inner = null)
        : base(message, inner) { }
}

public sealed class UpgradeBoundary(Func<Task> verify)
{
    private int? retirementStatus;
    private bool retirementRestart;

    public bool MachineCommitted { get; set; }

    public bool Verified { get; private set; }

    public bool RestorationAttempted { get; set; }

    public Exception? Failure { get; private set; }

    public void RecordRetirement(int status, bool restartRequired)
    {
        retirementStatus = status;
        retirementRestart = restartRequired;
    }

    public void VerifyRetirement(Action verifyAbsent)
    {
        try
        {
            // Retirement counts as complete only after verification, with a recorded non-negative
            // status and no pending restart. Any failure here or in verifyAbsent is rethrown as
            // UpgradeCleanupRequiredException, with the cause as inner.
            if (!Verified || retirementStatus is null || retirementStatus < 0 || retirementRestart)
                throw new InvalidOperationException(
                    $"Prior-release cleanup did not complete: status {retirementStatus:X8}, restart {retirementRestart}.");
            verifyAbsent();
        }
        catch (Exception error)
        {
            throw new UpgradeCleanupRequiredException(
                "The new version was installed, but removal of the previous Setup registration could not be verified.",
                error);
        }
    }

    public bool BeforeRetiringPrior()
    {
        try
        {
            if (!MachineCommitted)
                throw new InvalidOperationException("The new MSI did not reach its verified commit boundary.");
            // The async verify runs on the thread pool while this call blocks. Once Verified is
            // set, later calls skip it, and errors are stored in Failure rather than thrown.
            if (!Verified) Task.Run(verify).GetAwaiter().GetResult();
            Verified = true;
            return true;
        }
        catch (Exception error)
        {
            Failure = error;
            return false;
        }
    }
}
