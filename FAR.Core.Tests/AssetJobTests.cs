/*
 * Exercises the asset service against a real client file in a temporary folder, with one fresh
 * file per test created in the constructor and closed in Dispose. Writes go through one long-lived
 * context and service. Results are read back through a separate read-only context (Views) or with
 * AsNoTracking, so assertions see what reached the file rather than objects cached in the writing
 * context. LoadTracked refreshes an entity the writing context may already hold before a test
 * changes it. The tests cover saving, replacing additions, disposal and its undo, code numbering,
 * validation messages, deletion with audit entries, and PDF attachments.
 */
using FAR.Core.Data;
using FAR.Core.Domain;
using FAR.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace FAR.Core.Tests;

/// <summary>Jobs 8 to 12: add, edit, dispose, delete and attach, called the way the windows call
/// them on the session's one long-lived context.</summary>
public class AssetJobTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly string _path;
    private readonly FarDbContext _db;
    private readonly AssetService _svc;

    public AssetJobTests()
    {
        _path = _tmp.File("client.fardb");
        // The file is created and closed first, then reopened, so the writing context starts from
        // the file the way an existing client file is opened rather than reusing the creating
        // context.
        FarFile.Close(FarFile.Create(_path, "Acme"));
        _db = FarFile.Open(_path);
        _svc = new AssetService(_db);
    }

    public void Dispose()
    {
        FarFile.Close(_db);
        _tmp.Dispose();
    }

    /// <summary>
    /// Looks a seeded class up by its name; Single throws if the file holds no class or more than
    /// one class with that name.
    /// </summary>
    private AssetClass Class(string name) => _svc.Classes().Single(c => c.Name == name);

    /// <summary>A plant asset put to use on 1 April 2024 at 1,00,000, WDV 15 %.</summary>
    private Asset Plant(string code = "PM-0001") => new()
    {
        Code = code, Name = "Lathe", AssetClassId = Class("Plant & Machinery").Id,
        InvoiceDate = new DateTime(2024, 4, 1), PutToUseDate = new DateTime(2024, 4, 1),
        GrossCost = 100_000m, Method = DepreciationMethod.WDV, DepRatePct = 15,
    };

    /// <summary>What ClientSession.GetViewsAsync computes: a read-only context of its own.</summary>
    private List<AssetView> Views(int fy)
    {
        // Opened per call and disposed on return, so each call sees only what has been committed
        // to the file.
        using var ro = FarFile.OpenReadOnly(_path);
        return new AssetService(ro).ComputeForFy(fy);
    }

    /// <summary>AssetEntryWindow.LoadForEdit and AssetsPage.TryDisposeSelected load it this way.</summary>
    private Asset LoadTracked(int id)
    {
        // An EF Core query hands back an instance it already tracks without overwriting that
        // instance's property values, so a tracked copy is reloaded from the database first;
        // otherwise the query below would return the context's stale in-memory state.
        var tracked = _db.Assets.Local.FirstOrDefault(a => a.Id == id);
        if (tracked is not null) _db.Entry(tracked).Reload();
        // Additions are included so the edit and disposal tests work on the stored addition rows
        // along with the asset.
        return _db.Assets.Include(a => a.Additions).First(a => a.Id == id);
    }

    [Fact]
    public void SavedAssetIsDepreciatedForItsYear()
    {
        var building = Class("Building");
        // NextAssetCode is asked before anything is saved under this class, so it yields the first
        // number for the class.
        _svc.Save(new Asset
        {
            Code = _svc.NextAssetCode(building.Id), Name = "Office", AssetClassId = building.Id,
            InvoiceDate = new DateTime(2024, 4, 1), PutToUseDate = new DateTime(2024, 4, 1),
            GrossCost = 600_000m, Method = DepreciationMethod.SLM, UsefulLifeYears = 60,
        }, isNew: true);

        var view = Assert.Single(_svc.ComputeForFy(2024));
        Assert.Equal("BUIL-0001", view.Code);
        // SLM on 600,000 over 60 years gives 600,000 / 60 = 10,000 for a full first year from 1
        // April.
        Assert.Equal(10_000m, view.Year.DepForYear);
        Assert.Equal("FY 2024-25", view.Year.FyLabel);
    }

    [Fact]
    public void EditReplacesTheAdditions()
    {
        var a = Plant();
        a.Additions.Add(new AssetAddition { Date = new DateTime(2024, 10, 1), Amount = 10_000m });
        _svc.Save(a, isNew: true);

        var edit = LoadTracked(a.Id);
        var adds = new List<AssetAddition>
        {
            new() { Date = new DateTime(2024, 10, 1), Amount = 10_000m, Vendor = "Tooling Co" },
            new() { Date = new DateTime(2025, 1, 1), Amount = 5_000m },
        };
        edit.Name = "Lathe (rebuilt)";
        // The collection is replaced by a new list, and the same list goes to SaveWithAdditions;
        // the count below checks that two rows remain, not the original row plus two.
        edit.Additions = adds;
        Assert.Null(_svc.Validate(edit, isNew: false));
        _svc.SaveWithAdditions(edit, adds, isNew: false);

        var view = Assert.Single(Views(2024));
        Assert.Equal("Lathe (rebuilt)", view.Name);
        // 100,000 cost plus the 10,000 and 5,000 additions gives 115,000.
        Assert.Equal(115_000m, view.Year.Additions);   // the first year counts the cost too
        // AsNoTracking counts rows in the file rather than entities still held by the writing
        // context.
        Assert.Equal(2, _db.AssetAdditions.AsNoTracking().Count(x => x.AssetId == a.Id));
    }

    [Fact]
    public void DisposeThenUndoAnAssetWithAnAddition()
    {
        var a = Plant();
        a.Additions.Add(new AssetAddition { Date = new DateTime(2024, 10, 1), Amount = 10_000m });
        _svc.Save(a, isNew: true);

        var asset = LoadTracked(a.Id);
        // Disposal is recorded by setting status, date and proceeds on the reloaded asset and
        // saving it as an existing one.
        asset.Status = AssetStatus.Disposed;
        asset.DisposalDate = new DateTime(2025, 3, 31);
        asset.SaleProceeds = 90_000m;
        asset.SoldToName = "Buyer";
        _svc.Save(asset, false);

        var sold = Assert.Single(Views(2024)).Year;
        Assert.True(sold.Disposed);
        Assert.Equal(0m, sold.ClosingWdv);
        // Proceeds less carrying amount: 90,000 against 110,000 gross (cost plus the October
        // addition) less the year's depreciation.
        Assert.Equal(90_000m - (110_000m - sold.DepForYear), sold.ProfitLossOnSale);
        // Disposal leaves the addition row in place.
        Assert.Equal(1, _db.AssetAdditions.AsNoTracking().Count(x => x.AssetId == a.Id));

        // Reloaded so the undo starts from the saved disposed state.
        asset = LoadTracked(a.Id);
        _svc.UndoDisposal(asset);
        // Read for FY 2025, so the restored asset still appears in the year after its former sale
        // date.
        var back = Assert.Single(Views(2025));
        Assert.Equal(AssetStatus.Active, back.Asset.Status);
        Assert.Null(back.Asset.SaleProceeds);
        // A second undo, on an asset that is no longer disposed, is refused.
        Assert.Throws<InvalidOperationException>(() => _svc.UndoDisposal(asset));
    }

    [Fact]
    public void CodesFollowTheClassAndNeverReuseANumberTakenByAnotherClass()
    {
        _svc.Save(Plant("PM-0001"), isNew: true);
        var office = Class("Office Equipment");
        var clash = Plant("PM-0002");
        clash.AssetClassId = office.Id;
        // PM-0002 is saved under Office Equipment, so that number is taken even though its prefix
        // belongs to another class.
        _svc.Save(clash, isNew: true);

        // Plant & Machinery numbering skips PM-0002 because that code exists, giving PM-0003;
        // Office Equipment starts at OE-0001, and with no class the code falls back to FA-0001.
        Assert.Equal("PM-0003", _svc.NextAssetCode(Class("Plant & Machinery").Id));
        Assert.Equal("OE-0001", _svc.NextAssetCode(office.Id));
        Assert.Equal("FA-0001", _svc.NextAssetCode());
        // The duplicate check ignores case: pm-0001 clashes with the stored PM-0001, and the
        // message quotes the code as entered.
        Assert.Equal("Asset code 'pm-0001' is already in use", _svc.Validate(Plant("pm-0001"), isNew: true));
    }

    /// <summary>
    /// Each entry pairs an expected message with one change to an otherwise valid Plant asset, so
    /// each case breaks one rule. For example, a 100,001 residual exceeds the 100,000 cost when
    /// there are no additions. Switching to SLM fails because Plant sets no useful life. 60,000 +
    /// 30,000 does not equal the 100,000 cost. 1 March 2024 falls before the 1 April 2024
    /// put-to-use date.
    /// </summary>
    public static TheoryData<string, Action<Asset>> Faults => new()
    {
        { "Asset code is required", a => a.Code = " " },
        { "Gross cost must be positive", a => a.GrossCost = 0 },
        { "Residual value cannot exceed gross cost plus additions", a => a.ResidualValue = 100_001m },
        { "SLM requires useful life (years)", a => a.Method = DepreciationMethod.SLM },
        { "WDV requires depreciation rate %", a => a.DepRatePct = null },
        { "Depreciation rate must be between 0% and 100%", a => a.DepRatePct = 120 },
        { "Disposal details require the asset status to be Disposed", a => a.SaleProceeds = 1m },
        { "Disposal requires sale proceeds amount", a => { a.Status = AssetStatus.Disposed; a.DisposalDate = new DateTime(2025, 1, 1); } },
        { "Disposal date cannot be before put-to-use date", a => { a.Status = AssetStatus.Disposed; a.DisposalDate = new DateTime(2024, 3, 1); } },
        { "Capital addition cannot be dated before the put-to-use date", a => a.Additions.Add(new AssetAddition { Date = new DateTime(2024, 3, 1), Amount = 1m }) },
        { "Mid-life opening date requires either Opening WDV or Accumulated Depreciation", a => a.OpeningAsOnDate = new DateTime(2024, 4, 1) },
        { "Opening WDV must equal gross cost minus accumulated depreciation", a => { a.OpeningWdv = 60_000m; a.OpeningAccumDep = 30_000m; } },
    };

    [Theory, MemberData(nameof(Faults))]
    public void SaveRefusesAnAssetThatBreaksARule(string message, Action<Asset> fault)
    {
        var a = Plant();
        fault(a);
        // Save itself throws, with the rule's message as the exception text.
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => _svc.Save(a, isNew: true)).Message);
        // Read without tracking so the assertion checks the file: a refused save must write
        // nothing.
        Assert.Empty(_db.Assets.AsNoTracking());
    }

    [Fact]
    public void DeleteTakesAdditionsAndAttachmentsAlongAndIsAudited()
    {
        var a = Plant();
        a.Additions.Add(new AssetAddition { Date = new DateTime(2024, 10, 1), Amount = 10_000m });
        _svc.Save(a, isNew: true);
        // The bytes begin with the PDF signature, so the attachment passes the type rule.
        _svc.AddAttachment(a.Id, "invoice.pdf", "%PDF-1.7"u8.ToArray());

        // Find returns the entity the context tracks, and that entity is what Delete receives.
        _svc.Delete(_db.Assets.Find(a.Id)!);

        Assert.Empty(_db.Assets.AsNoTracking());
        Assert.Empty(_db.AssetAdditions.AsNoTracking());
        Assert.Empty(_db.AssetAttachments.AsNoTracking());
        // Entries are compared in Id order, so creation, attachment and deletion must be logged in
        // that sequence.
        Assert.Equal(["AssetCreated", "AttachmentAdded", "AssetDeleted"],
            _db.AuditLogs.AsNoTracking().OrderBy(l => l.Id).Select(l => l.Action));
    }

    [Fact]
    public void PdfAttachmentsAreStoredListedAndRemoved()
    {
        var a = Plant();
        _svc.Save(a, isNew: true);
        var pdf = "%PDF-1.4 invoice"u8.ToArray();
        // The name is given with a folder part; the stored FileName keeps only invoice.pdf.
        _svc.AddAttachment(a.Id, "scans/invoice.pdf", pdf);

        var meta = Assert.Single(_svc.AttachmentsFor(a.Id));
        Assert.Equal(("invoice.pdf", (long)pdf.Length), (meta.FileName, meta.SizeBytes));
        // The stored bytes come back equal, byte for byte, to what was added.
        Assert.Equal(pdf, _svc.AttachmentData(meta.Id));
        _svc.RemoveAttachment(meta.Id);
        Assert.Empty(_svc.AttachmentsFor(a.Id));
        // Removal is audited with the stored file name as its details.
        Assert.Contains(_db.AuditLogs.AsNoTracking(), l => l.Action == "AttachmentRemoved" && l.Details == "invoice.pdf");
    }

    /// <summary>
    /// Size 0 is empty; 25 * 1024 * 1024 + 1 = 26,214,401 bytes is one byte over the limit; a
    /// zero-filled 100-byte buffer lacks the %PDF- signature that the accepted payloads in these
    /// tests begin with.
    /// </summary>
    [Theory]
    [InlineData(0, "File is empty.")]
    [InlineData(25 * 1024 * 1024 + 1, "File exceeds the 25 MB attachment limit.")]
    [InlineData(100, "Only PDF files can be attached.")]
    public void AttachmentRulesRefuseEmptyOversizeAndNonPdfFiles(int size, string message)
    {
        var a = Plant();
        _svc.Save(a, isNew: true);
        // Every case uses the name x.pdf, so the refusal comes from size and content, not from the
        // extension.
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => _svc.AddAttachment(a.Id, "x.pdf", new byte[size])).Message);
    }
}
