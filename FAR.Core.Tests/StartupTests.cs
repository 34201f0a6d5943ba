/*
 * Checks BrandingConfig.Load on a valid and a truncated branding.json. Also checks
 * UpdateInstallation: one run at a time, steps in order, and a failing step stopping the rest.
 */
using FAR.Core.Services;

namespace FAR.Core.Tests;

/// <summary>Jobs 1 and 19: branding.json read at start, and the update installation's steps.</summary>
public class StartupTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void BrandingJsonChoosesTheEditionAndMalformedFilesFallBack()
    {
        File.WriteAllText(_tmp.File("branding.json"), """{ "edition": "Firm", "appTitle": "Rao Advisors FAR", "PrimaryColor": "#112233" }""");
        var cfg = BrandingConfig.Load(_tmp.Path);
        // Both "edition" and "PrimaryColor" are read despite differing case, and AccentColor keeps
        // its default when absent.
        Assert.Equal((AppEdition.Firm, "Rao Advisors FAR", "#112233", "#2E75B6"), (cfg.Edition, cfg.AppTitle, cfg.PrimaryColor, cfg.AccentColor));

        // Truncated JSON: Load falls back to defaults, including the Client edition.
        File.WriteAllText(_tmp.File("branding.json"), """{ "Edition": """);
        cfg = BrandingConfig.Load(_tmp.Path);
        Assert.Equal((AppEdition.Client, new BrandingConfig().AppTitle), (cfg.Edition, cfg.AppTitle));
    }

    [Fact]
    public async Task UpdateRunsItsStepsInOrderOneAtATime()
    {
        var install = new UpdateInstallation();
        var steps = new List<string>();
        var downloading = new TaskCompletionSource();
        // The first run stays in its prepare step until downloading completes, holding the guard
        // meanwhile.
        var first = install.RunAsync(async () => { steps.Add("prepare"); await downloading.Task; },
            () => steps.Add("replace"), () => steps.Add("restart"));

        // A second call while the first is pending returns false and runs none of its steps.
        Assert.False(await install.RunAsync(() => Task.CompletedTask, () => steps.Add("x"), () => steps.Add("x")));
        downloading.SetResult();
        Assert.True(await first);
        Assert.Equal(["prepare", "replace", "restart"], steps);
    }

    [Fact]
    public async Task AFailedUpdateSkipsTheRestAndReleasesTheGuard()
    {
        var install = new UpdateInstallation();
        bool restarted = false;
        await Assert.ThrowsAsync<IOException>(() => install.RunAsync(() => Task.CompletedTask,
            () => throw new IOException("locked"), () => restarted = true));
        Assert.False(restarted);
        // The guard was released by the failure, so a new run proceeds and returns true.
        Assert.True(await install.RunAsync(() => Task.CompletedTask, () => { }, () => { }));
    }
}
