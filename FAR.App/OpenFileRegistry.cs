using System.Collections.Generic;
using System.Windows;

namespace FAR.App;

/// <summary>
/// Tracks which client file each open window owns, so the same file can't be opened — and
/// edited — in two windows at once (the second open would carry a stale snapshot, and its save
/// or restore would silently overwrite the first window's work).
/// </summary>
internal static class OpenFileRegistry
{
    /// <summary>
    /// Guards both maps together; they must always be updated as a pair so each path maps to one
    /// owner and back.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Paths compare without case, so two spellings differing only in letter case count as the same
    /// file.
    /// </summary>
    private static readonly Dictionary<string, Window> ByPath = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Window, string> ByOwner = new();

    /// <summary>
    /// Claim a path for a window. Fails — returning the window that already has the file open —
    /// if another live window owns it. Gated on IsLoaded rather than Visibility.
    /// </summary>
    public static bool TryRegister(string path, Window owner, out Window? blocker, out string message)
    {
        lock (Gate)
        {
            // A window that is no longer loaded does not block, so a closed window that never
            // unregistered cannot lock its file.
            if (ByPath.TryGetValue(path, out var held) && !ReferenceEquals(held, owner) && held.IsLoaded)
            {
                blocker = held;
                message = "This client file is already open in another window. "
                    + "Close that window first.";
                return false;
            }

            // A window re-claiming a different file (restore/switch) gives up its old claim once
            // the new one is granted, so a refused switch keeps it.
            if (ByOwner.TryGetValue(owner, out var previous)
                && !previous.Equals(path, StringComparison.OrdinalIgnoreCase))
                ByPath.Remove(previous);

            // Overwrites any stale owner for this path; that window's reverse entry is left behind
            // and cleared by its own Unregister.
            ByPath[path] = owner;
            ByOwner[owner] = path;
            blocker = null;
            message = "";
            return true;
        }
    }

    public static void Unregister(Window owner)
    {
        lock (Gate)
        {
            // Nothing to do for a window that never registered or has already unregistered, so
            // calling this twice is harmless.
            if (!ByOwner.Remove(owner, out var path)) return;
            // Only drop the path if this window still holds it; another window may have taken it
            // over after this one stopped being loaded.
            if (ByPath.TryGetValue(path, out var held) && ReferenceEquals(held, owner))
                ByPath.Remove(path);
        }
    }

    /// <summary>True if another live window has this file open.</summary>
    public static bool IsOpenElsewhere(string path, Window except)
    {
        lock (Gate)
            return ByPath.TryGetValue(path, out var held) && !ReferenceEquals(held, except) && held.IsLoaded;
    }
}
