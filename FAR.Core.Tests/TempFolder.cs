/*
 * Gives each test a unique temporary directory and builds file paths inside it. Dispose deletes
 * the directory and ignores any failure to do so.
 */
namespace FAR.Core.Tests;

/// <summary>A scratch folder per test, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("far-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
