/*
 * Builds a client database in an older layout directly with raw SQL, so migration tests have
 * something to open. One command creates the six tables and the unique asset code index. The same
 * command then seeds a company profile stamped with schema version 5, one asset class and one
 * asset that refers to that class. Pooling is turned off, so once the connection is disposed no
 * pooled handle keeps the file open for the code under test.
 */
using Microsoft.Data.Sqlite;

namespace FAR.Core.Tests;

/// <summary>Writes a client file as a schema-v5 build left it: no sub-classes, additions or
/// attachments tables, and none of the columns FarFile.MigrateSchema adds.</summary>
public static class OldSchemaFile
{
    /// <summary>
    /// Needs a path that has none of these tables yet. CREATE TABLE without IF NOT EXISTS throws
    /// when the table already exists, so a second call on the same file fails at the first
    /// statement.
    /// </summary>
    public static void Write(string path, string clientName)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite runs every statement of a multi-statement CommandText on
        // ExecuteNonQuery, so the whole script goes in one call. The asset's AssetClassId of 1
        // relies on the class being the first row in a fresh AUTOINCREMENT table. Money columns
        // such as GrossCost are TEXT and hold the amount as a string.
        cmd.CommandText = """
            CREATE TABLE "CompanyProfile" ("Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL,
                "LegalName" TEXT NULL, "Pan" TEXT NULL, "Gstin" TEXT NULL, "AddressLine1" TEXT NULL,
                "AddressLine2" TEXT NULL, "City" TEXT NULL, "State" TEXT NULL, "Pincode" TEXT NULL,
                "FinancialYearStartMonth" INTEGER NOT NULL, "BrandPrimaryColor" TEXT NOT NULL,
                "BrandAccentColor" TEXT NOT NULL, "FileSchemaVersion" INTEGER NOT NULL);
            CREATE TABLE "AssetClasses" ("Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL,
                "DefaultMethod" INTEGER NOT NULL, "DefaultUsefulLifeYears" REAL NULL, "DefaultRatePct" REAL NULL,
                "DefaultResidualPct" REAL NULL);
            CREATE TABLE "Locations" ("Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL);
            CREATE TABLE "Custodians" ("Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL);
            CREATE TABLE "Assets" ("Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "Code" TEXT NOT NULL,
                "Name" TEXT NOT NULL, "AssetClassId" INTEGER NOT NULL REFERENCES "AssetClasses" ("Id"),
                "LocationId" INTEGER NULL, "CustodianId" INTEGER NULL, "Supplier" TEXT NULL, "InvoiceNo" TEXT NULL,
                "PurchaseDate" TEXT NOT NULL, "PutToUseDate" TEXT NOT NULL, "Quantity" REAL NOT NULL,
                "GrossCost" TEXT NOT NULL, "ResidualValue" TEXT NOT NULL, "Method" INTEGER NOT NULL,
                "UsefulLifeYears" REAL NULL, "DepRatePct" REAL NULL, "OpeningWdv" TEXT NULL,
                "OpeningAccumDep" TEXT NULL, "OpeningAsOnDate" TEXT NULL, "Status" INTEGER NOT NULL,
                "DisposalDate" TEXT NULL, "SaleProceeds" TEXT NULL, "Notes" TEXT NULL, "UpdatedUtc" TEXT NOT NULL);
            CREATE UNIQUE INDEX "IX_Assets_Code" ON "Assets" ("Code");
            CREATE TABLE "AuditLogs" ("Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "TimestampUtc" TEXT NOT NULL,
                "Action" TEXT NOT NULL, "Entity" TEXT NOT NULL, "EntityId" TEXT NOT NULL, "Details" TEXT NULL,
                "User" TEXT NULL);
            INSERT INTO "CompanyProfile" ("Name", "FinancialYearStartMonth", "BrandPrimaryColor", "BrandAccentColor", "FileSchemaVersion")
                VALUES ($name, 4, '#1F4E79', '#2E75B6', 5);
            INSERT INTO "AssetClasses" ("Name", "DefaultMethod", "DefaultUsefulLifeYears", "DefaultResidualPct")
                VALUES ('Building', 0, 60, 5);
            INSERT INTO "Assets" ("Code", "Name", "AssetClassId", "PurchaseDate", "PutToUseDate", "Quantity",
                "GrossCost", "ResidualValue", "Method", "UsefulLifeYears", "Status", "UpdatedUtc")
                VALUES ('BUIL-0001', 'Office', 1, '2024-04-01 00:00:00', '2024-04-01 00:00:00', 1,
                '600000', '0', 0, 60, 0, '2024-04-01 00:00:00');
            """;
        // $name is the only parameter and every other seeded value is a literal in the script.
        // Binding the client name instead of splicing it in keeps quotes in the name from breaking
        // the SQL.
        cmd.Parameters.AddWithValue("$name", clientName);
        cmd.ExecuteNonQuery();
    }
}
