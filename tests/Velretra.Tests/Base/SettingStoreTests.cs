/*
 * Tests SettingStore against the user's registry key and the id file under the roaming application
 * data folder. Values are mostly read back through a second store, so they must persist beyond one
 * instance. Clearing a value with null makes its load give the caller's default. Dev mode with the
 * local token environment sends the id to a separate file.
 */
using System;
using System.IO;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Xunit;

namespace Velretra.Tests.Base;

public class SettingStoreTests : RegistryScope
{
    private static readonly string IdDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velretra");

    [Fact]
    public void StoredValuesAreReadBackByANewStore()
    {
        var store = new SettingStore();
        store.StoreKeepInTaskTray(true);
        store.StoreInstantReplayRecordingDuration(45);
        store.StoreDevModeApiBaseUrl("http://127.0.0.1:1/");
        store.StoreScreenLauncherLocationSetting(ScreenLauncherLocationSetting.Right);
        store.StoreGifMovieResolution(new MovieResolution(1280, 720));
        // Both the setting and its read-back use this exact local DateTime, so the round trip must
        // keep the time of day.
        store.StoreProExpiresAt(new DateTime(2030, 5, 1, 9, 30, 0));

        var reread = new SettingStore();
        Assert.True(reread.LoadKeepInTaskTray());
        Assert.Equal(45, reread.LoadInstantReplayRecordingDuration());
        Assert.Equal("http://127.0.0.1:1/", reread.LoadDevModeApiBaseUrl());
        Assert.Equal(ScreenLauncherLocationSetting.Right, reread.LoadScreenLauncherLocationSetting());
        Assert.Equal(new MovieResolution(1280, 720), reread.LoadGifMovieResolution());
        Assert.Equal(new DateTime(2030, 5, 1, 9, 30, 0), reread.LoadProExpiresAt(null));
    }

    [Fact]
    public void UnsetValuesGiveTheCallersDefault()
    {
        var store = new SettingStore();
        store.StoreGifMovieResolution(new MovieResolution(1280, 720));
        // Storing null removes the value, so the load below gives null instead of 1280x720.
        store.StoreGifMovieResolution(null);
        store.StoreDevModeCookie("x");
        store.StoreDevModeCookie(null);

        Assert.Null(store.LoadPlaySound());
        Assert.Null(store.LoadVideoFrameRate());
        Assert.Null(store.LoadGifMovieResolution());
        Assert.Null(store.LoadDevModeCookie());
        // An unset string gives back the default the caller passes in.
        Assert.Equal("fallback", store.LoadSentryDeviceId("fallback"));
        var fallback = new DateTime(2000, 1, 1);
        Assert.Equal(fallback, store.LoadProExpiresAt(fallback));
    }

    [Fact]
    public void MovieResolutionParsesItsTextAndTheDisplayForm()
    {
        var resolution = MovieResolution.Parse("1920x1080");
        Assert.Equal(1920, resolution.Width);
        // ToString gives the same text form that Parse reads. Swapped exchanges width and height,
        // and text not in the width-x-height form parses to null.
        Assert.Equal(resolution, MovieResolution.Parse(resolution.ToString()));
        Assert.Equal(new MovieResolution(1080, 1920), resolution.Swapped);
        Assert.Null(MovieResolution.Parse("large"));
    }

    [Fact]
    public void IdFileIsStoredLoadedAndDeleted()
    {
        var store = new SettingStore();
        // It is deleted first, so an id file left by an earlier run cannot make the load below
        // succeed.
        store.DeleteVelretraId();
        Assert.Equal("none", store.LoadVelretraId("none"));

        store.StoreVelretraId("abc123");
        Assert.Equal("abc123", new SettingStore().LoadVelretraId("none"));
        // The id lands in id.txt, and a new store reads it back from there.
        Assert.True(File.Exists(Path.Combine(IdDirectory, "id.txt")));

        store.DeleteVelretraId();
        Assert.Equal("none", store.LoadVelretraId("none"));
    }

    [Fact]
    public void DevModeWithLocalTokenEnvironmentUsesTheDevIdFile()
    {
        var setup = new SettingStore();
        setup.StoreDevModeTokenEnv("local");
        // The settings are written through one store and then used through another.
        setup.StoreDevModeEnabled(true);
        var store = new SettingStore();
        try
        {
            store.StoreVelretraId("dev-id");
            // With dev mode on and the local token environment set, the id goes to id_dev.txt
            // instead of id.txt.
            Assert.Equal("dev-id", File.ReadAllText(Path.Combine(IdDirectory, "id_dev.txt")));

            store.StoreDevModeEnabled(false);
            // With dev mode off, the load reads the normal id, so the dev id is not returned.
            Assert.NotEqual("dev-id", store.LoadVelretraId(null));
        }
        finally
        {
            // Dev mode is re-enabled before the delete, so the delete targets the same id_dev.txt
            // the test wrote.
            store.StoreDevModeEnabled(true);
            store.DeleteVelretraId();
        }
    }
}
