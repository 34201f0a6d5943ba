using System.IO;

namespace FAR.Core.Data;

/// <summary>
/// Exclusive lock for a client file being edited, so two PCs on a shared folder do not open the
/// same .fardb for writing (which leads to last-write-wins and lost entries). Multiple copies
/// of the app on the SAME PC also block each other.
/// </summary>
public sealed class FarFileLock : IDisposable
{
    private FileStream? _stream;
    private readonly string _lockPath;

    private FarFileLock(FileStream stream, string lockPath)
    {
        _stream = stream;
        _lockPath = lockPath;
    }

    public static bool TryAcquire(string fardbPath, out FarFileLock? handle, out string message)
    {
        handle = null;
        message = "";
        var lockPath = fardbPath + ".lock";
        try
        {
            var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            handle = new FarFileLock(stream, lockPath);
            return true;
        }
        catch (IOException)
        {
            message = "This client file is open in another JustFAR window or another program.\n\n" +
                      "Close the other copy before opening for editing. Do not edit the same .fardb on a shared folder (e.g. OneDrive) from two PCs at once.";
            return false;
        }
    }

    public void Dispose()
    {
        try { _stream?.Dispose(); } catch { }
        _stream = null;
        try { if (File.Exists(_lockPath)) File.Delete(_lockPath); } catch { }
    }
}
