namespace FAR.Core.Services;

/// <summary>
/// Runs the installation of a prepared update — prepare, then replace, then restart — and makes sure
/// only one installation runs at a time.
/// </summary>
public sealed class UpdateInstallation
{
    private int _installing;

    /// <summary>Awaits <paramref name="prepare"/>, then calls <paramref name="replace"/> and
    /// <paramref name="restart"/>. An exception propagates and skips the later steps. Returns false if an
    /// installation is already running; the guard is released when the run ends, even on failure.</summary>
    public async Task<bool> RunAsync(Func<Task> prepare, Action replace, Action restart)
    {
        // This takes the flag atomically from 0 to 1; a second caller sees 1 and returns false
        // without waiting.
        if (Interlocked.CompareExchange(ref _installing, 1, 0) != 0) return false;

        try
        {
            // The await happens while the guard is held, so the flag spans the whole asynchronous
            // prepare step.
            await prepare();
            replace();
            restart();
            return true;
        }
        finally
        {
            // This runs on success or after any exception, so a failed install does not block
            // later attempts.
            Interlocked.Exchange(ref _installing, 0);
        }
    }
}
