using Microsoft.EntityFrameworkCore;
using FAR.Core.Data;
using FAR.Core.Depreciation;
using FAR.Core.Services;

namespace FAR.App;

/// <summary>
/// One open book file. Each session owns ONE persistent context/connection for its whole life;
/// the AssetService is constructed once and reused. Pages share the same view cache so switching pages or
/// FY rows reuses computed data (no repeated query + scan).
/// </summary>
public class ClientSession
{
    private int _fy;          // fiscal-year start
    public FarDbContext Ctx { get; }
    public AssetService Svc { get; }   // constructed once and reused for every query
    public string Path { get; }
    public bool ReadOnly { get; }
    public event Action? Changed;     // an asset/event was saved → pages reload (synchronous, main thread)
    public void Raise() => Changed?.Invoke();
    public object CtxLock { get; } = new();   // serialises use of this session's context across threads

    private int _cacheFy = -1;
    private volatile bool _closing;
    private int _loadGeneration;   // bumped by InvalidateCache → orphans in-flight loads
    private List<AssetView>? _cachedViews;
    private Task<List<AssetView>>? _pendingLoad;

    public ClientSession(FarDbContext ctx, string path, bool readOnly, FarFileLock? fileLock = null)
    {
        Ctx = ctx; Path = path; ReadOnly = readOnly; FileLock = fileLock;
        Svc = new AssetService(ctx);
        _fy = FinancialYear.StartYearOf(DateTime.Today, Svc.FyStartMonth());
    }
    public FarFileLock? FileLock { get; private set; }
    /// <summary>Drop this session's unsaved edits and deletions so the tracked assets match the database again.</summary>
    public void RevertTrackedAssets()
    {
        // Holds CtxLock so no other thread uses the context while entity states are rewritten.
        lock (CtxLock)
            foreach (var e in Ctx.ChangeTracker.Entries<FAR.Core.Domain.Asset>()
                                 .Where(x => x.State is EntityState.Deleted or EntityState.Modified).ToList())
            {
                // A deleted entry goes back to Unchanged, and every entry is reloaded from the
                // database to drop the edits.
                if (e.State == EntityState.Deleted) e.State = EntityState.Unchanged;
                e.Reload();
            }
    }
    /// <summary>Release the exclusive lock early (e.g. right before auditing, so recomputation can lock).</summary>
    public void ReleaseFileLock() { FileLock?.Dispose(); FileLock = null; }
    public int FyStartYear
    {
        get => _fy;
        set
        {
            // Setting the same year is a no-op, so the cache and listeners are left alone.
            if (_fy == value) return;
            _fy = value;
            InvalidateCache();
            // Invalidate runs before Changed, so handlers that reload see the bumped generation
            // and fetch the new year.
            Changed?.Invoke();
        }
    }
    public FinancialYear Fy => new(_fy, Svc.FyStartMonth());

    /// <summary>
    /// Monotonic counter of view-data changes — FY switch or invalidation — without anything to await. Pages
    /// tag their in-flight async reloads with it and discard the result if it changed mid-flight, so an
    /// edit saved while a page is still loading can never be painted over by its own stale result.
    /// </summary>
    public int ViewGeneration => Volatile.Read(ref _loadGeneration);

    /// <summary>Mark view data stale (after a save/file-switch/dispose). Bumping the generation orphans any
    /// in-flight load, so its (now-stale) result can never overwrite the cache after this invalidation.</summary>
    public void InvalidateCache()
    {
        Interlocked.Increment(ref _loadGeneration);
        _cachedViews = null; _cacheFy = -1; _pendingLoad = null;
    }

    /// <summary>
    /// Bars future loads while the session is closing, orphans any in-flight load and waits for a pending
    /// recompute to finish, so no read connection stays open against the file once it is closed.
    /// </summary>
    public void PrepareClose()
    {
        _closing = true;
        Interlocked.Increment(ref _loadGeneration);
        _cachedViews = null; _cacheFy = -1;
        var pending = _pendingLoad;
        // Blocks the calling thread until the background read finishes, so the read-only
        // connection is closed before the file is released.
        if (pending is not null && !pending.IsCompleted)
            try { pending.GetAwaiter().GetResult(); } catch { /* intentionally dropped */ }
        _pendingLoad = null;
    }

    /// <summary>
    /// Cached views for the active FY (snapshot-extrapolated). Depreciation runs OFF the UI thread in
    /// read-only mode — long statements never freeze the window or block saves. Concurrent callers for the
    /// same FY share one load.
    /// </summary>
    public async Task<List<AssetView>> GetViewsAsync()
    {
        // Returns an empty list rather than null so callers can iterate without a check.
        if (_closing) return new List<AssetView>();   // closing — nothing on screen will consume this
        int fy = FyStartYear;
        // The generation is captured before any await; the post-await check compares against it so
        // a save that lands mid-compute discards this result.
        int gen = _loadGeneration;   // what the caller will consume is THIS data — tag it
        if (_cachedViews != null && _cacheFy == fy) return _cachedViews;
        if (_pendingLoad != null && _cacheFy == fy) return await _pendingLoad;

        // The FY is claimed before the load starts so a second caller for the same year awaits
        // this task instead of starting another.
        _cacheFy = fy;
        string path = Path;   // one short-lived read context serves every page until the next edit
        // The depreciation pass opens its own read-only context from the file path, so the shared
        // Ctx is never touched off the UI thread and CtxLock is not needed here.
        var load = Task.Run(() =>
        {
            using var readOnlyCtx = FarFile.OpenReadOnly(path);
            return new AssetService(readOnlyCtx).ComputeForFy(fy);
        });
        _pendingLoad = load;
        List<AssetView> views;
        try { views = await load; }
        catch
        {
            // A failed read gives up its claim on the year, so the next call loads again rather
            // than rethrowing this fault.
            if (ReferenceEquals(_pendingLoad, load)) { _pendingLoad = null; _cacheFy = -1; }
            throw;
        }

        // If the cache was invalidated OR the session switched file/FY while we computed, this result is
        // stale (it reflects the previous data source) — recompute/return fresh instead of poisoning the
        // cache. The _pendingLoad check also ensures only the latest in-flight load commits the cache.
        if (_closing || gen != _loadGeneration || FyStartYear != fy || _cacheFy != fy || !ReferenceEquals(_pendingLoad, load))
            return _closing ? new List<AssetView>() : await GetViewsAsync();
        _cachedViews = views;
        _pendingLoad = null;
        return views;
    }

}
