/*
 * Checks how UpdateStatus turns status.ini into the per-list row sets it keeps, and that a failed
 * read keeps the earlier queue and time. Each reader is built only after the saved settings point
 * at a status.ini in a temporary working directory. This order matters because the constructor
 * copies the path from CurrentSettings.
 */
using System.Reflection;
using Xunit;

namespace MassLynxSampleMonitor.Tests;

public class MassLynxStatusINIReaderTests
{
    // GetStatusQueueInfo goes through SPLReader, which needs WPF's App and cannot run on Linux, so
    // the queue that UpdateStatus keeps is read directly.
    private static Dictionary<string, SortedSet<int>> Queue(MassLynxStatusINIReader reader) =>
        (Dictionary<string, SortedSet<int>>)typeof(MassLynxStatusINIReader)
            .GetField("_queue", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(reader)!;

    private static MassLynxStatusINIReader CreateReader(TempWorkingDirectory dir, string statusIni)
    {
        var path = Path.Combine(dir.Path, "status.ini");
        File.WriteAllText(path, statusIni);
        // Backslashes become forward slashes so a Windows path stays a valid JSON string.
        dir.WriteSettings($$"""{ "StatusIniPath": "{{path.Replace("\\", "/")}}" }""");
        ConfigSettings.ReadSettings(true);
        return new MassLynxStatusINIReader();
    }

    [Fact]
    public void UpdateStatus_KeepsEachQueuedListWithItsSampleRows()
    {
        using var dir = new TempWorkingDirectory();
        using var reader = CreateReader(dir, """
            [Other]
            1=Elsewhere.SPL,1,2
            [Queue]
            1=No queue
            2=Project1.SPL,1,3
            3=Project2.SPL,x,5
            4=Project2.SPL,4,5
            Name=Keyed.SPL,1,1
            5=Project1.SPL,7,7
            """);

        Assert.True(reader.UpdateStatus());

        Assert.NotNull(reader.LastUpdateTime);
        // Only [Queue] entries with a numeric key and three valid parts count, so [Other], "No
        // queue", the "x" first row and the Name key are skipped. Project1's rows 1 to 3 and 7
        // merge into one sorted set.
        var queue = Queue(reader);
        Assert.Equal(["Project1.SPL", "Project2.SPL"], queue.Keys);
        Assert.Equal([1, 2, 3, 7], queue["Project1.SPL"]);
        Assert.Equal([4, 5], queue["Project2.SPL"]);
    }

    [Fact]
    public void UpdateStatus_OnAMissingFile_KeepsTheLastQueueAndTime()
    {
        using var dir = new TempWorkingDirectory();
        using var reader = CreateReader(dir, "[Queue]\n1=Project1.SPL,2,2\n");
        reader.UpdateStatus();
        var time = reader.LastUpdateTime;
        File.Delete(Path.Combine(dir.Path, "status.ini"));

        Assert.False(reader.UpdateStatus());

        Assert.Equal(time, reader.LastUpdateTime);
        Assert.Equal([2], Queue(reader)["Project1.SPL"]);
    }
}
