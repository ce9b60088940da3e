/*
 * Checks ConfigSettings.ReadSettings. A read with true checks the file and replaces
 * CurrentSettings, while a failing check throws and keeps the earlier settings. A read without
 * true returns the file as parsed and leaves CurrentSettings alone.
 */
using Xunit;

namespace MassLynxSampleMonitor.Tests;

public class ConfigSettingsTests
{
    [Fact]
    public void SavedRead_BecomesCurrent_AndKeysLeftOutKeepDefaults()
    {
        using var dir = new TempWorkingDirectory();
        dir.WriteSettings("""{ "StatusIniPath": "x/status.ini", "PanelCount": 3, "MaxLockCount": 5 }""");

        var settings = ConfigSettings.ReadSettings(true);

        Assert.Same(settings, ConfigSettings.CurrentSettings);
        Assert.Equal("x/status.ini", settings.StatusIniPath);
        Assert.Equal(3, settings.PanelCount);
        Assert.Equal(5, settings.MaxLockCount);
        // These are the values that ReadSettings gives keys missing from the file: 6 rows, 8
        // columns, a 5-second update period and a 24-hour lock time.
        Assert.Equal(6, settings.PanelRows);
        Assert.Equal(8, settings.PanelColumns);
        Assert.Equal(TimeSpan.FromSeconds(5), settings.UpdatePeriodTimeSpan);
        Assert.Equal(TimeSpan.FromHours(24), settings.MaxLockTimeSpan);
    }

    [Fact]
    public void ZeroValue_ThrowsNamingTheField_AndKeepsCurrentSettings()
    {
        using var dir = new TempWorkingDirectory();
        dir.WriteSettings("{}");
        var current = ConfigSettings.ReadSettings(true);
        // The second file sets a zero column count, which the saved read must reject.
        dir.WriteSettings("""{ "PanelColumns": 0 }""");

        var ex = Assert.Throws<ArgumentException>(() => ConfigSettings.ReadSettings(true));

        Assert.Equal(nameof(ConfigSettings.PanelColumns), ex.ParamName);
        Assert.Same(current, ConfigSettings.CurrentSettings);
    }

    [Fact]
    public void UnsavedRead_ReturnsTheFileUnchecked_AndLeavesCurrentSettings()
    {
        using var dir = new TempWorkingDirectory();
        dir.WriteSettings("{}");
        var current = ConfigSettings.ReadSettings(true);
        // A zero lock time comes back here because the unsaved read does no checking.
        dir.WriteSettings("""{ "MaxLockTime": 0 }""");

        var settings = ConfigSettings.ReadSettings();

        Assert.Equal(0, settings.MaxLockTime);
        Assert.Same(current, ConfigSettings.CurrentSettings);
    }
}
