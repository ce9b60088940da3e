using Xunit;

// ConfigSettings reads settings.json from the working directory into a static CurrentSettings,
// so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MassLynxSampleMonitor.Tests;

/// <summary>
/// A fresh temporary folder that is the working directory until disposed.
/// </summary>
public sealed class TempWorkingDirectory : IDisposable
{
    private readonly string _previous = Directory.GetCurrentDirectory();

    public string Path { get; } = Directory.CreateTempSubdirectory("slmon").FullName;

    public TempWorkingDirectory() => Directory.SetCurrentDirectory(Path);

    public void WriteSettings(string json) => File.WriteAllText("settings.json", json);

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(Path, true);
    }
}
