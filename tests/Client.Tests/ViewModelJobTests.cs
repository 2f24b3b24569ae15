using GartaTro.UI.Services;
using Xunit;

namespace GartaTro.UI.Tests;

[CollectionDefinition(nameof(SettingsFolder), DisableParallelization = true)]
public class SettingsFolder { }

/// <summary>
/// The settings jobs the main window and the settings window hold: what one window saves through
/// SettingsService, a window opened later reads back. Settings go to a temporary data folder.
/// </summary>
[Collection(nameof(SettingsFolder))]
public class ViewModelJobTests : IDisposable
{
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("vmjobs").FullName;

    public ViewModelJobTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(_dataHome, true);
    }

    [Fact]
    public void GlobalDateFilter_SavedByTheMainWindow_IsReadByALaterWindow()
    {
        // MainViewModel.OnStartDateChanged and friends save the whole filter; a null time widens to the day's edge.
        new SettingsService().UpdateGlobalDateTimeFilter(true, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), "08:30", null);

        var read = new SettingsService().GetSettings();
        Assert.True(read.IsGlobalDateFilterEnabled);
        Assert.Equal(new DateTime(2024, 3, 1), read.GlobalStartDate);
        Assert.Equal(new DateTime(2024, 3, 31), read.GlobalEndDate);
        Assert.Equal("08:30", read.GlobalStartTime);
        Assert.Equal("23:59", read.GlobalEndTime);
    }

    [Fact]
    public void SubscriberDisplaySettings_SavedInSettings_AreReadBySubscriberQuery()
    {
        // SettingsViewModel.SaveSettings copies its two flags into the service's settings and saves them.
        var service = new SettingsService();
        var settings = service.GetSettings();
        Assert.True(settings.ShowSubscribersWithoutContacts);
        settings.ShowSubscribersWithoutContacts = false;
        settings.HideIncompleteRecords = true;
        service.SaveSettings(settings);

        var read = new SettingsService().GetSettings();
        Assert.False(read.ShowSubscribersWithoutContacts);
        Assert.True(read.HideIncompleteRecords);
        Assert.False(read.IsGlobalDateFilterEnabled);
    }
}
