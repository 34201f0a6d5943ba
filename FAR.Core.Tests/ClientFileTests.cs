/*
 * Tests the client file itself: creating and seeding a new file, migrating an older schema on a
 * writable open, and refusing files from a newer build. It also covers checkpointing on close, a
 * lock file that admits one editor, backup and restore, a firm-wide folder scan, and a repeatable
 * benchmark seed. Each test works in its own temporary folder, which Dispose removes. Some tests
 * open raw SQLite connections with pooling off alongside the file API, so those connections really
 * close when disposed. Sidecars is the shared check that closing left no WAL or shared-memory file
 * beside the database.
 */
using FAR.Core.Data;
using FAR.Core.Domain;
using FAR.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FAR.Core.Tests;

/// <summary>Jobs 3, 4, 18, 20 and 22: the client file itself, as MainWindow, FirmWindow and the
/// file tools handle it.</summary>
public class ClientFileTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// Saves one SLM building at 600,000 over 60 years; the code parameter lets a second call add
    /// another asset without a duplicate-code refusal.
    /// </summary>
    private static void AddOffice(FarDbContext db, string code = "BUIL-0001")
    {
        var svc = new AssetService(db);
        svc.Save(new Asset
        {
            Code = code, Name = "Office", AssetClassId = svc.Classes().Single(c => c.Name == "Building").Id,
            InvoiceDate = new DateTime(2024, 4, 1), PutToUseDate = new DateTime(2024, 4, 1),
            GrossCost = 600_000m, Method = DepreciationMethod.SLM, UsefulLifeYears = 60,
        }, isNew: true);
    }

    /// <summary>
    /// In WAL mode SQLite keeps -wal and -shm files next to the database while it is in use; their
    /// absence after Close shows the log was checkpointed into the main file.
    /// </summary>
    private static bool Sidecars(string path) => File.Exists(path + "-wal") || File.Exists(path + "-shm");

    [Fact]
    public void NewFileIsSeededWithClassesAndSubClasses()
    {
        var path = _tmp.File("new.fardb");
        var db = FarFile.Create(path, "Acme");
        var profile = db.CompanyProfile.Single();
        // A new file starts with a financial year beginning in month 4 and the current schema
        // version.
        Assert.Equal(("Acme", 4, FarFile.CurrentSchemaVersion), (profile.Name, profile.FinancialYearStartMonth, profile.FileSchemaVersion));
        var classes = db.AssetClasses.Include(c => c.SubClasses).ToList();
        Assert.Equal(11, classes.Count);
        Assert.Equal(5, classes.Count(c => c.Kind == AssetNature.Intangible));
        Assert.All(classes, c => Assert.NotEmpty(c.SubClasses));
        Assert.Equal(["Commercial", "Factory Shed", "Residential"], classes.Single(c => c.Name == "Building").SubClasses.Select(s => s.Name).Order());
        FarFile.Close(db);
        Assert.False(Sidecars(path));

        // Create refuses a path that already holds a file unless overwriteExisting is set; the
        // read-only open then shows the replacement's profile.
        Assert.Throws<InvalidOperationException>(() => FarFile.Create(path, "Again"));
        FarFile.Close(FarFile.Create(path, "Again", overwriteExisting: true));
        using var ro = FarFile.OpenReadOnly(path);
        Assert.Equal("Again", ro.CompanyProfile.Single().Name);
    }

    [Fact]
    public void OpeningAnOlderFileMigratesItAndReadOnlyOpenRefusesIt()
    {
        var path = _tmp.File("old.fardb");
        OldSchemaFile.Write(path, "Old Client");

        // A read-only open cannot migrate, so an older file is refused with a message naming its
        // schema version.
        var refused = Assert.Throws<InvalidOperationException>(() => FarFile.OpenReadOnly(path));
        Assert.Contains("schema v5", refused.Message);

        // Opening for writing leaves a .schema-bak copy beside the file and upgrades it.
        var db = FarFile.Open(path);
        Assert.True(File.Exists(path + ".schema-bak"));
        Assert.Equal(FarFile.CurrentSchemaVersion, db.CompanyProfile.Single().FileSchemaVersion);
        Assert.Equal(6, db.AssetClasses.Count());   // Building plus the five built-in intangible classes
        // Class 1 in the migrated file has three sub-classes.
        Assert.Equal(3, db.AssetSubClasses.Count(s => s.AssetClassId == 1));
        var view = Assert.Single(new AssetService(db).ComputeForFy(2024));
        Assert.Equal(10_000m, view.Year.DepForYear);
        FarFile.Close(db);
        Assert.False(Sidecars(path));

        // Migrated and new files have the same shape: a write touching every added table and column works.
        db = FarFile.Open(path);
        var svc = new AssetService(db);
        var a = db.Assets.Include(x => x.Additions).Single();
        a.VendorGstin = "27AABCU9603R1ZM"; a.AssetSubClassId = db.AssetSubClasses.First().Id;
        a.Additions.Add(new AssetAddition { Date = new DateTime(2024, 5, 1), Amount = 1_000m, Vendor = "V", InvoiceNo = "I" });
        svc.Save(a, isNew: false);
        svc.AddAttachment(a.Id, "deed.pdf", "%PDF-1.4"u8.ToArray());
        FarFile.Close(db);
        using var ro = FarFile.OpenReadOnly(path);
        // Counted through a fresh read-only open after Close, so the addition is read from the
        // file itself.
        Assert.Equal(1, ro.AssetAdditions.Count());
    }

    [Fact]
    public void CloseKeepsTheWalWhenAReaderBlocksTheCheckpoint()
    {
        var path = _tmp.File("busy.fardb");
        var db = FarFile.Create(path, "Acme");
        long CountAssets(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Assets;";
            return (long)cmd.ExecuteScalar()!;
        }
        // Pooling is off so that disposing this connection really closes it.
        using var reader = new SqliteConnection($"Data Source={path};Pooling=False");
        reader.Open();
        // A deferred transaction takes its read snapshot at the first read, which CountAssets
        // triggers; while it stays open, the WAL cannot be checkpointed past that snapshot.
        using var snapshot = reader.BeginTransaction(deferred: true);
        CountAssets(reader);

        // The reader's snapshot predates this edit, so the checkpoint cannot fold it.
        AddOffice(db);
        // Close must complete even though the reader blocks the checkpoint.
        FarFile.Close(db);

        using var later = new SqliteConnection($"Data Source={path};Pooling=False");
        later.Open();
        // A later connection still sees the asset, so Close left the WAL in place rather than
        // losing the committed edit.
        Assert.Equal(1, CountAssets(later));
    }

    [Fact]
    public void FileFromANewerBuildIsNotOpened()
    {
        var path = _tmp.File("newer.fardb");
        FarFile.Close(FarFile.Create(path, "Acme"));
        // Writing CurrentSchemaVersion + 1 straight into the profile makes the file look as if a
        // newer build wrote it.
        using (var conn = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE CompanyProfile SET FileSchemaVersion = $v;";
            cmd.Parameters.AddWithValue("$v", FarFile.CurrentSchemaVersion + 1);
            cmd.ExecuteNonQuery();
        }
        Assert.Contains("upgrade the application", Assert.Throws<InvalidOperationException>(() => FarFile.Open(path)).Message);
        Assert.Throws<InvalidOperationException>(() => FarFile.OpenReadOnly(path));
        // No .schema-bak appears, so the version check rejects the file before any backup or
        // migration step.
        Assert.False(File.Exists(path + ".schema-bak"));
    }

    [Fact]
    public void WriteLockAdmitsOneEditorAtATime()
    {
        var path = _tmp.File("locked.fardb");
        // The lock is a .lock file beside the given path; the database file itself need not exist.
        Assert.True(FarFileLock.TryAcquire(path, out var first, out _));
        Assert.False(FarFileLock.TryAcquire(path, out var second, out var message));
        // A failed acquire gives a null holder and a message for the user.
        Assert.Null(second);
        Assert.Contains("open in another", message);
        first!.Dispose();
        // Disposing the holder deletes the lock file, so the next acquire succeeds.
        Assert.False(File.Exists(path + ".lock"));
        Assert.True(FarFileLock.TryAcquire(path, out var third, out _));
        third!.Dispose();
    }

    [Fact]
    public void BackupRestoreWithSafetyCopyAndIntegrityCheck()
    {
        var path = _tmp.File("live.fardb");
        var backup = _tmp.File("live.fardb.bak");
        var db = FarFile.Create(path, "Acme");
        AddOffice(db);
        // The backup is taken with the context still open, and a second asset follows, so the
        // backup holds one asset and the live file two.
        FarFile.Backup(path, backup);
        AddOffice(db, "BUIL-0002");
        Assert.Equal("ok", FarFile.IntegrityCheck(backup));

        // MainWindow.RestoreFile: close, safety copy, copy the backup over, reopen.
        FarFile.Close(db);
        // The safety copy keeps the live file's two-asset state before the backup is copied over
        // it.
        var safety = path + ".restore-safety-1";
        FarFile.Backup(path, safety);
        // The context was closed above, so the file can be overwritten.
        File.Copy(backup, path, overwrite: true);
        db = FarFile.Open(path);
        Assert.Equal(1, db.Assets.Count());
        FarFile.Close(db);
        using (var kept = FarFile.OpenReadOnly(safety))
            Assert.Equal(2, kept.Assets.Count());

        var junk = _tmp.File("junk.fardb");
        File.WriteAllText(junk, "not a database");
        // A file that is not a database makes IntegrityCheck throw rather than return a message.
        Assert.Throws<SqliteException>(() => FarFile.IntegrityCheck(junk));
    }

    [Fact]
    public void FirmScanSummarisesGoodFilesAndReportsOlderOnes()
    {
        var good = FarFile.Create(_tmp.File("acme.fardb"), "Acme");
        AddOffice(good);
        FarFile.Close(good);
        Directory.CreateDirectory(_tmp.File("sub"));
        OldSchemaFile.Write(_tmp.File("sub/old.fardb"), "Old Client");

        // The scan is recursive by default, so the file in the sub-folder is included.
        var rows = FirmAggregator.ScanFolder(_tmp.Path, 2024);

        Assert.Equal(2, rows.Count);
        var acme = rows.Single(r => r.ClientName == "Acme");
        Assert.Null(acme.Error);
        // One building: 600,000 closing gross, 10,000 depreciation, and 600,000 − 10,000 = 590,000
        // closing WDV.
        Assert.Equal(("FY 2024-25", 1, 600_000m, 10_000m, 590_000m),
            (acme.FyLabel, acme.AssetCount, acme.ClosingGross, acme.DepForYear, acme.ClosingWdv));
        var old = rows.Single(r => r.Error != null);
        // The older file is reported under its file name, with an upgrade error.
        Assert.Equal("old.fardb", old.ClientName);
        Assert.StartsWith("Schema upgrade needed", old.Error);

        // Without recursion only the top-level file is found.
        Assert.Single(FirmAggregator.ScanFolder(_tmp.Path, 2024, recursive: false));
    }

    [Fact]
    public void BenchmarkSeedWritesTheSameAssetsEachTime()
    {
        var path = _tmp.File("bench.fardb");
        // Seeding twice to the same path must give the same assets, compared through the FY 2024
        // closing WDV total.
        BenchmarkDatabase.Seed(path, 300);
        FarTotals first;
        using (var db = FarFile.OpenReadOnly(path))
        {
            Assert.Equal(300, db.Assets.Count());
            Assert.Contains(db.Assets, a => a.Status == AssetStatus.Disposed);
            first = new AssetService(db).ComputeTotalsForFy(2024);
        }
        BenchmarkDatabase.Seed(path, 300);
        using (var db = FarFile.OpenReadOnly(path))
            Assert.Equal(first.ClosingWdv, new AssetService(db).ComputeTotalsForFy(2024).ClosingWdv);
        // A count of 0 is refused as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => BenchmarkDatabase.Seed(path, 0));
    }
}
