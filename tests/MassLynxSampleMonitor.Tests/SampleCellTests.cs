/*
 * Checks SampleCellInfo's status compatibility, its JSON form, and SampleCell.ParseSampleLocation.
 */
using System.Text.Json;
using Xunit;

namespace MassLynxSampleMonitor.Tests;

public class SampleCellTests
{
    [Fact]
    public void IsStatusCompatible_NeedsTheSameListAndNoHigherStatus()
    {
        var locked = new SampleCellInfo(SampleStatus.Locked, DateTime.Now.AddHours(1), "A.SPL");

        // An Available cell fits any list and status. Otherwise the list must match or be null,
        // and the asked status may not exceed the cell's own, so a Queued cell refuses Locked.
        Assert.True(new SampleCellInfo().IsStatusCompatible("A.SPL", SampleStatus.Locked));
        Assert.True(locked.IsStatusCompatible(null, SampleStatus.Locked));
        Assert.False(locked.IsStatusCompatible("B.SPL", SampleStatus.Queued));
        Assert.True(locked.IsStatusCompatible("A.SPL", SampleStatus.Queued));
        Assert.False(new SampleCellInfo(SampleStatus.Queued, null, "A.SPL").IsStatusCompatible("A.SPL", SampleStatus.Locked));
    }

    [Fact]
    public void IsStatusCompatible_DropsALapsedLockToAvailableFirst()
    {
        var lapsed = new SampleCellInfo(SampleStatus.Locked, DateTime.Now.AddSeconds(-1), "A.SPL");

        // The check itself turns a lock that expired a second ago into Available with no expire
        // time, and still answers false.
        Assert.False(lapsed.IsStatusCompatible("A.SPL", SampleStatus.Queued));
        Assert.Equal(SampleStatus.Available, lapsed.occupyStatus);
        Assert.Null(lapsed.expireTime);
    }

    [Fact]
    public void SampleJson_RoundTripsLocks_AndReleasesLocksThatLapsedWhileStored()
    {
        var expire = new DateTime(2099, 1, 2, 3, 4, 5);
        SampleCellInfo[] cells = [new(), new(SampleStatus.Locked, expire, "A.SPL"), new(SampleStatus.Locked, DateTime.Now.AddMinutes(-1), "B.SPL")];

        var json = JsonSerializer.Serialize(cells);
        var read = JsonSerializer.Deserialize<SampleCellInfo[]>(json)!;

        // Default fields are left out, so an empty cell is written as {}. The status is written as
        // its number, so Locked is 2.
        Assert.StartsWith("""[{},{"spl":"A.SPL","expire":"2099-01-02T03:04:05","status":2}""", json);
        Assert.Equal(default, read[0]);
        Assert.Equal(cells[1], read[1]);
        // B's lock lapsed before reading, so it comes back Available with no expire time but keeps
        // its list.
        Assert.Equal(new SampleCellInfo(SampleStatus.Available, null, "B.SPL"), read[2]);
    }

    [Fact]
    public void ParseSampleLocation_ReadsTrayRowAndColumn_OrGivesNull()
    {
        var position = SampleCell.ParseSampleLocation("2:B,7");

        // Row B reads as 2. A lowercase row, an empty string or a missing column gives null.
        Assert.Equal(new SampleCellPosition(2, 2, 7), position);
        Assert.Null(SampleCell.ParseSampleLocation("2:b,7"));
        Assert.Null(SampleCell.ParseSampleLocation(""));
        Assert.Null(SampleCell.ParseSampleLocation("2:B"));
    }
}
