using System.IO;
using FAR.Core.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace FAR.Core.Data;

/// <summary>
/// Owns creating, opening, migrating, backing up and closing the single .fardb file; every writable
/// context it hands out should go back through Close so no WAL sidecars are left behind.
/// </summary>
public static class FarFile
{
    public const string Extension = ".fardb";

    /// <summary>
    /// Written into CompanyProfile.FileSchemaVersion. Writable opens refuse files above it and
    /// migrate files below it; read-only opens refuse any file that isn't exactly this version.
    /// </summary>
    public const int CurrentSchemaVersion = 7;

    /// <summary>Creates a new FAR file on disk and seeds default asset classes (writable).</summary>
    public static FarDbContext Create(string path, string clientName, bool overwriteExisting = false)
    {
        if (File.Exists(path))
        {
            if (!overwriteExisting)
                throw new InvalidOperationException("A file already exists at this path. Choose a different name or confirm overwrite.");
            File.Delete(path);
            // A stale -wal/-shm pair left next to the new file could be replayed against it, so it
            // is removed along with the old file.
            DeleteWalSidecars(path);
        }

        var ctx = new FarDbContext(path);
        // EnsureCreated builds the current model's tables on an empty file, so a new file needs no
        // migration steps.
        ctx.Database.EnsureCreated();
        ApplyPragmas(ctx);

        ctx.CompanyProfile.Add(new CompanyProfile
        {
            Id = 1,
            Name = clientName,
            FileSchemaVersion = CurrentSchemaVersion
        });

        // The classes are saved first so their generated Ids exist before sub-classes point at
        // them through AssetClassId.
        SeedDefaultClasses(ctx);
        ctx.SaveChanges();
        SeedDefaultSubClasses(ctx);
        ctx.SaveChanges();
        return ctx;
    }

    /// <summary>Opens (migrating if needed) an existing FAR file for editing (writable).</summary>
    public static FarDbContext Open(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("FAR file not found.", path);

        // The migration runs on its own context, which is disposed before the editing context
        // below is created.
        EnsureMigrated(path);
        return new FarDbContext(path);
    }

    /// <summary>Opens a FAR file strictly read-only (no migration, journaling disabled). For published files.</summary>
    public static FarDbContext OpenReadOnly(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("FAR file not found.", path);

        EnsureReadableReadOnly(path);
        return new FarDbContext(path, readOnly: true);
    }

    private static void EnsureMigrated(string path)
    {
        using var ctx = new FarDbContext(path);
        ApplyPragmas(ctx);
        // On an existing file EnsureCreated returns without altering anything, because the
        // database is already there. Columns and tables are added only by MigrateSchema.
        ctx.Database.EnsureCreated();
        // The version check comes before any DDL, so a file from a newer build is never altered by
        // this one.
        RejectIfTooNew(ctx);
        MigrateSchema(ctx);
    }

    private static void EnsureReadableReadOnly(string path)
    {
        using var ctx = new FarDbContext(path, readOnly: true);
        ctx.Database.OpenConnection();
        RejectIfTooNew(ctx);
        RejectIfTooOld(ctx);
    }

    // Read-only opens can't be migrated, so a file older than the supported schema must be
    // opened once in the client edition (which migrates + saves) before it can be viewed.
    private static void RejectIfTooOld(FarDbContext ctx)
    {
        var version = ReadSchemaVersion(ctx);
        if (version.HasValue && version.Value < CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"This file uses schema v{version.Value} and must be opened once in the client edition to upgrade (this app supports up to v{CurrentSchemaVersion}).");
    }

    /// <summary>
    /// Closes a context and removes any WAL sidecar files left next to the FAR file. A key
    /// principle of FAR is that the .fardb file is the whole company and carries no residual
    /// state; a stray -wal/-shm pair can be ignored by a SQLite reader and silently strand edits.
    /// </summary>
    public static void Close(FarDbContext? ctx)
    {
        if (ctx == null) return;
        var path = ctx.FilePath;
        // Captured before Dispose, because the context can't be queried afterwards.
        var writable = !ctx.ReadOnly;

        // Fold the WAL into the main file BEFORE disposing. A bare connection Dispose does
        // NOT checkpoint SQLite WAL mode, so edits can otherwise sit in the -wal sidecar,
        // which FAR must never carry. Read-only opens never wrote, so they stay untouched.
        // A checkpoint failure leaves the edits in the -wal file, so the sidecars are then kept
        // for the next open to replay rather than deleted.
        var folded = false;
        if (writable)
        {
            // Any checkpoint failure is swallowed so that Close always disposes the context.
            try
            {
                var conn = (SqliteConnection)ctx.Database.GetDbConnection();
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                using var cmd = conn.CreateCommand();
                // TRUNCATE copies every WAL frame into the main file and resets the -wal file to
                // zero length. Its first column is 1 when a reader blocked it from finishing.
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                folded = Convert.ToInt32(cmd.ExecuteScalar()) == 0;
            }
            catch { }
        }

        ctx.Dispose();

        // After dispose the WAL file handle is fully released, so deleting the sidecars is safe.
        if (folded) DeleteWalSidecars(path);
    }

    private static void DeleteWalSidecars(string fardbPath)
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var sidecar = fardbPath + suffix;
            // Delete errors are ignored, so a sidecar that another process still holds stays in
            // place rather than failing the close or the create.
            try { if (File.Exists(sidecar)) File.Delete(sidecar); } catch { }
        }
    }

    /// <summary>Copies the database to a new file using SQLite's online backup.</summary>
    public static void Backup(string sourcePath, string backupPath)
    {
        // Pooling is off so the file handles are released on dispose rather than kept in a pool. A
        // later delete or overwrite of either file therefore isn't blocked.
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourcePath, Pooling = false }.ToString());
        using var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backupPath, Pooling = false }.ToString());
        conn.Open();
        destination.Open();
        // The online backup copies a consistent snapshot of the whole source database into the
        // destination file.
        conn.BackupDatabase(destination);
    }

    public static string IntegrityCheck(string path)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        using var reader = cmd.ExecuteReader();
        var results = new List<string>();
        while (reader.Read())
            results.Add(reader.GetString(0));
        // A healthy database returns the single row "ok". Otherwise each problem is its own line.
        return string.Join("\n", results);
    }

    private static void RejectIfTooNew(FarDbContext ctx)
    {
        var version = ReadSchemaVersion(ctx);
        if (version.HasValue && version.Value > CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"This file requires Just FAR schema v{version.Value} but this version only supports up to v{CurrentSchemaVersion}. " +
                "Please upgrade the application.");
    }

    private static int? ReadSchemaVersion(FarDbContext ctx)
    {
        var conn = (SqliteConnection)ctx.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT FileSchemaVersion FROM CompanyProfile LIMIT 1;";
        var value = cmd.ExecuteScalar();
        // Returns null when CompanyProfile has no row or the value is NULL. Both checks treat null
        // as "not too new" and "not too old", so such a file passes.
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    private static void MigrateSchema(FarDbContext ctx)
    {
        var conn = (SqliteConnection)ctx.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        // Null means no profile row, and that too triggers the safety copy below.
        var currentVersion = ReadSchemaVersion(ctx);

        // One-time safety net before any structural change to an older file;
        // .schema-bak is distinct from .backup so a normal edit still gets a real backup.
        if (!currentVersion.HasValue || currentVersion.Value < CurrentSchemaVersion)
            Backup(ctx.FilePath, ctx.FilePath + ".schema-bak");

        // All DDL shares one transaction, so a failure in any step rolls back every column and
        // table added in this pass.
        using var tx = conn.BeginTransaction();
        try
        {
            AddColumnIfMissing(conn, tx, "Assets", "VendorGstin", "TEXT");
            AddColumnIfMissing(conn, tx, "Assets", "VendorState", "TEXT");
            AddColumnIfMissing(conn, tx, "Assets", "SoldToName", "TEXT");
            AddColumnIfMissing(conn, tx, "Assets", "SoldToGstinPan", "TEXT");

            // v6: asset sub-class reference data + link + multi-addition table.
            AddColumnIfMissing(conn, tx, "Assets", "AssetSubClassId", "INTEGER");
            Exec(conn, tx, """
                CREATE TABLE IF NOT EXISTS "AssetSubClasses" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_AssetSubClasses" PRIMARY KEY AUTOINCREMENT,
                    "Name" TEXT NOT NULL,
                    "AssetClassId" INTEGER NOT NULL,
                    CONSTRAINT "FK_AssetSubClasses_AssetClasses_AssetClassId"
                        FOREIGN KEY ("AssetClassId") REFERENCES "AssetClasses" ("Id") ON DELETE CASCADE
                );
                """);
            Exec(conn, tx, """
                CREATE INDEX IF NOT EXISTS "IX_AssetSubClasses_AssetClassId" ON "AssetSubClasses" ("AssetClassId");
                """);
            Exec(conn, tx, """
                CREATE TABLE IF NOT EXISTS "AssetAdditions" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_AssetAdditions" PRIMARY KEY AUTOINCREMENT,
                    "AssetId" INTEGER NOT NULL,
                    "Date" TEXT NOT NULL,
                    "Amount" TEXT NOT NULL,
                    "Description" TEXT,
                    CONSTRAINT "FK_AssetAdditions_Assets_AssetId"
                        FOREIGN KEY ("AssetId") REFERENCES "Assets" ("Id") ON DELETE RESTRICT
                );
                """);
            Exec(conn, tx, """
                CREATE INDEX IF NOT EXISTS "IX_AssetAdditions_AssetId" ON "AssetAdditions" ("AssetId");
                """);

            // v7: intangible assets (nature flag on AssetClass) + extra addition columns + de-dup the Code index.
            AddColumnIfMissing(conn, tx, "AssetClasses", "Kind", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, tx, "AssetAdditions", "Vendor", "TEXT");
            AddColumnIfMissing(conn, tx, "AssetAdditions", "InvoiceNo", "TEXT");
            // Dropping first means a file whose IX_Assets_Code exists without UNIQUE/NOCASE gets
            // it rebuilt; CREATE IF NOT EXISTS alone would keep the old one. If stored codes
            // differ only by case, the CREATE fails and the whole migration rolls back.
            Exec(conn, tx, "DROP INDEX IF EXISTS \"IX_Assets_Code\";");
            Exec(conn, tx, "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Assets_Code\" ON \"Assets\" (\"Code\" COLLATE NOCASE);");

            // v6: per-class ledger mapping for Tally voucher generation.
            AddColumnIfMissing(conn, tx, "AssetClasses", "AssetLedger", "TEXT");
            AddColumnIfMissing(conn, tx, "AssetClasses", "AccumDepLedger", "TEXT");
            AddColumnIfMissing(conn, tx, "AssetClasses", "DepExpenseLedger", "TEXT");
            AddColumnIfMissing(conn, tx, "CompanyProfile", "BankClearingLedger", "TEXT");
            AddColumnIfMissing(conn, tx, "CompanyProfile", "ProfitOnSaleLedger", "TEXT");
            AddColumnIfMissing(conn, tx, "CompanyProfile", "LossOnSaleLedger", "TEXT");

            // The steps are each idempotent (AddColumnIfMissing checks PRAGMA table_info,
            // the DDL uses IF NOT EXISTS), which makes a partial migration safe to re-run.

            Exec(conn, tx, """
                CREATE TABLE IF NOT EXISTS "AssetAttachments" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_AssetAttachments" PRIMARY KEY AUTOINCREMENT,
                    "AssetId" INTEGER NOT NULL,
                    "FileName" TEXT NOT NULL,
                    "SizeBytes" INTEGER NOT NULL,
                    "Data" BLOB NOT NULL,
                    "CreatedUtc" TEXT NOT NULL,
                    CONSTRAINT "FK_AssetAttachments_Assets_AssetId"
                        FOREIGN KEY ("AssetId") REFERENCES "Assets" ("Id") ON DELETE CASCADE
                );
                """);
            Exec(conn, tx, """
                CREATE INDEX IF NOT EXISTS "IX_AssetAttachments_AssetId" ON "AssetAttachments" ("AssetId");
                """);

            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        // Seeding runs after the commit, so the columns the entity model maps (such as
        // AssetClasses.Kind) already exist when EF queries and inserts.
        var profile = ctx.CompanyProfile.FirstOrDefault();
        var seeded = SeedMissingDefaultIntangibleClasses(ctx);
        seeded |= SeedMissingDefaultSubClasses(ctx);
        // The version is raised only after the DDL above has committed. A failed migration
        // therefore leaves the old number, and the next open retries.
        if (profile != null && profile.FileSchemaVersion < CurrentSchemaVersion)
        {
            profile.FileSchemaVersion = CurrentSchemaVersion;
            seeded = true;
        }
        // This save persists the seeded rows and the version bump together.
        if (seeded || profile == null)
            ctx.SaveChanges();
    }

    private static void AddColumnIfMissing(SqliteConnection conn, SqliteTransaction tx, string table, string column, string type)
    {
        // The ALTER only runs when the column is absent, which makes a repeat run a no-op. A
        // column matching in any letter case counts as present.
        if (ColumnExists(conn, table, column)) return;
        Exec(conn, tx, $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {type};");
    }

    private static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info(\"{table}\");";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void Exec(SqliteConnection conn, SqliteTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void ApplyPragmas(FarDbContext ctx)
    {
        ctx.Database.OpenConnection();
        var conn = (SqliteConnection)ctx.Database.GetDbConnection();
        using var cmd = conn.CreateCommand();
        // These settings apply to this connection only. WAL is why Close must checkpoint and
        // remove the sidecars. foreign_keys=ON is needed for the CASCADE/RESTRICT rules to be
        // enforced.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL;";
        cmd.ExecuteNonQuery();
    }

    private static void SeedDefaultClasses(FarDbContext ctx)
    {
        ctx.AssetClasses.AddRange(
            new AssetClass { Name = "Building", DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 60, DefaultResidualPct = 5 },
            new AssetClass { Name = "Plant & Machinery", DefaultMethod = DepreciationMethod.WDV, DefaultRatePct = 15, DefaultResidualPct = 5 },
            new AssetClass { Name = "Furniture & Fixtures", DefaultMethod = DepreciationMethod.WDV, DefaultRatePct = 10, DefaultResidualPct = 5 },
            new AssetClass { Name = "Office Equipment", DefaultMethod = DepreciationMethod.WDV, DefaultRatePct = 15, DefaultResidualPct = 5 },
            new AssetClass { Name = "Computers & Peripherals", DefaultMethod = DepreciationMethod.WDV, DefaultRatePct = 40, DefaultResidualPct = 0 },
            new AssetClass { Name = "Vehicles", DefaultMethod = DepreciationMethod.WDV, DefaultRatePct = 15, DefaultResidualPct = 5 },
            new AssetClass { Name = "Goodwill", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 5, DefaultResidualPct = 0 },
            new AssetClass { Name = "Software & Licenses", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 3, DefaultResidualPct = 0 },
            new AssetClass { Name = "Patents", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 10, DefaultResidualPct = 0 },
            new AssetClass { Name = "Trademarks", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 10, DefaultResidualPct = 0 },
            new AssetClass { Name = "Copyrights", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 10, DefaultResidualPct = 0 });
    }

    // Existing files predate the intangible classes and file schema v7 never re-runs the
    // seed: add any built-in intangible class that isn't present yet (by name).
    private static bool SeedMissingDefaultIntangibleClasses(FarDbContext ctx)
    {
        // Names are compared without regard to case, so a user class called "goodwill" stops the
        // built-in Goodwill from being added a second time.
        var existing = ctx.AssetClasses.Select(c => c.Name).AsEnumerable().ToHashSet(StringComparer.OrdinalIgnoreCase);
        AssetClass[] missing =
        {
            new() { Name = "Goodwill", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 5, DefaultResidualPct = 0 },
            new() { Name = "Software & Licenses", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 3, DefaultResidualPct = 0 },
            new() { Name = "Patents", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 10, DefaultResidualPct = 0 },
            new() { Name = "Trademarks", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 10, DefaultResidualPct = 0 },
            new() { Name = "Copyrights", Kind = AssetNature.Intangible, DefaultMethod = DepreciationMethod.SLM, DefaultUsefulLifeYears = 10, DefaultResidualPct = 0 }
        };
        var changed = false;
        foreach (var c in missing)
        {
            if (existing.Contains(c.Name)) continue;
            ctx.AssetClasses.Add(c);
            // The name is added to the set as well, so a duplicate entry in the list could not be
            // inserted twice within one run.
            existing.Add(c.Name);
            changed = true;
        }
        return changed;
    }

    // Built-in sub-class labels per default class name (mirrors SeedDefaultClasses). New files
    // get these; existing files get only the missing ones via SeedMissingDefaultSubClasses.
    private static readonly Dictionary<string, string[]> DefaultSubClassesByClass = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Building"] = new[] { "Commercial", "Residential", "Factory Shed" },
        ["Plant & Machinery"] = new[] { "Production", "Utilities", "Other" },
        ["Furniture & Fixtures"] = new[] { "Office", "Warehouse", "Other" },
        ["Office Equipment"] = new[] { "General" },
        ["Computers & Peripherals"] = new[] { "Desktop", "Laptop", "Server", "Network" },
        ["Vehicles"] = new[] { "Car", "Two-wheeler", "Commercial Vehicle" },
        ["Goodwill"] = new[] { "Acquired" },
        ["Software & Licenses"] = new[] { "Application Software", "ERP", "Subscription" },
        ["Patents"] = new[] { "Registered" },
        ["Trademarks"] = new[] { "Registered" },
        ["Copyrights"] = new[] { "Literary", "Other" }
    };

    private static void SeedDefaultSubClasses(FarDbContext ctx)
    {
        // The Ids are read back from the database, which is why Create saves the classes before
        // calling this.
        foreach (var cls in ctx.AssetClasses.ToList())
        {
            if (!DefaultSubClassesByClass.TryGetValue(cls.Name, out var labels)) continue;
            foreach (var label in labels)
                ctx.AssetSubClasses.Add(new AssetSubClass { AssetClassId = cls.Id, Name = label });
        }
    }

    // Backfills built-in sub-class labels for existing asset classes that have none (e.g. files
    // created before this feature). User-created sub-classes are never touched.
    private static bool SeedMissingDefaultSubClasses(FarDbContext ctx)
    {
        // A class that already has any sub-class is skipped completely, even if its list differs
        // from the defaults.
        var withSub = ctx.AssetSubClasses.Select(s => s.AssetClassId).Distinct().AsEnumerable().ToHashSet();
        var changed = false;
        foreach (var cls in ctx.AssetClasses.ToList())
        {
            if (withSub.Contains(cls.Id)) continue;
            // Only names found in the default map get labels. User-named classes are left with no
            // sub-classes.
            if (!DefaultSubClassesByClass.TryGetValue(cls.Name, out var labels)) continue;
            foreach (var label in labels)
            {
                // These rows use the Ids of existing classes. Intangible classes added just before
                // and not yet saved have Id 0, so they get their labels on a later open.
                ctx.AssetSubClasses.Add(new AssetSubClass { AssetClassId = cls.Id, Name = label });
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Only the extension is checked; the file contents are not read.
    /// </summary>
    public static bool LooksLikeFarFile(string path) =>
        string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);
}
