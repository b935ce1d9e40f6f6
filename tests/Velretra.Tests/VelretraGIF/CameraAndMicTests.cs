/*
 * Drives the camera and mic control view models against a fresh SettingStore. The device lists
 * come from Cameras and Microphones. The camera tests cover the order in which a device is picked,
 * the stored window position, and the refusal on systems older than Windows 10. The mic test
 * covers the stored device, the audio override, and when a device choice is raised to the
 * recording session and saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nito.AsyncEx;
using Velretra.Base.Setting.Store;
using Velretra.VelretraGIF.UI.Capture.Camera;
using Velretra.VelretraGIF.UI.Capture.MicSound;
using Xunit;

namespace Velretra.Tests.VelretraGIF;

public class CameraAndMicTests : RegistryScope
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts from its own store.
    /// </summary>
    private readonly SettingStore _store = new();

    [Fact]
    public void TheCameraTakesTheConnectedDeviceThenTheStoredOneThenTheFirstAndKeepsItsPosition() => AsyncContext.Run(async () =>
    {
        // B is stored as the last camera and MouseFollowing as the window position. Both are read
        // when the camera is turned on.
        _store.StoreLastCameraDeviceId("B");
        _store.StoreCameraWindowPosition("MouseFollowing");
        // The stored camera is unplugged at first, then back behind another one.
        using var camera = new CameraControlViewModel(_store, new Cameras(new[] { "A" }, new[] { "C", "B" }, new[] { "C", "B" }), new Version(10, 0));

        await camera.ToggleCamera();
        // B is absent, so the only device, A, is taken. The stored MouseFollowing position is
        // applied, and with it the custom cursor is not allowed.
        Assert.Equal(new CameraWindowVisible(new CameraDevice("A", "Camera A"), CameraWindowPosition.MouseFollowing), camera.WindowState.Value);
        Assert.False(camera.IsCustomCursorAllowed.Value);
        await camera.ToggleCamera();
        Assert.IsType<CameraWindowHidden>(camera.WindowState.Value);
        await camera.ToggleCamera();
        // B is back, so the stored id wins over C even though C is listed first.
        Assert.Equal("B", ((CameraWindowVisible)camera.WindowState.Value).Device.Id);

        await camera.OnCameraSettingsButtonClick();
        // The settings popup lists devices in the order found and marks the one currently shown.
        Assert.Equal(new[] { ("C", false), ("B", true) }, camera.PopupState.Value.Devices.Select(d => (d.Device.Id, d.IsSelected)));
        camera.OnDeviceSelected("C");
        camera.OnRecordingAreaCornerClick();
        Assert.Equal(new CameraWindowVisible(new CameraDevice("C", "Camera C"), CameraWindowPosition.RecordingAreaCorner), camera.WindowState.Value);
        // Choosing a device and a position both write straight back to the store.
        Assert.Equal(("C", "RecordingAreaCorner"), (_store.LoadLastCameraDeviceId(), _store.LoadCameraWindowPosition()));
    });

    [Fact]
    public void BeforeWindows10TheCameraIsNotTouched() => AsyncContext.Run(async () =>
    {
        // Version 6.3 is below the 10.0 the camera needs.
        using var camera = new CameraControlViewModel(_store, new Cameras(), new Version(6, 3));
        var told = 0;
        camera.UnsupportedOsVersionEvent += (_, _) => told++;

        await camera.ToggleCamera();
        await camera.OnCameraSettingsButtonClick();

        // Each of the two actions raises UnsupportedOsVersionEvent once, and the status ends as
        // DISABLED.
        Assert.Equal((2, CameraStatus.DISABLED), (told, camera.Status.Value));
    });

    [Fact]
    public void TheMicListsTheStoredDeviceFirstAndAChoiceReachesTheSessionWhileRecording()
    {
        _store.StoreLastMicSoundDeviceId("m2");
        using var mic = new MicSoundControlViewModel(_store, new Microphones());
        var changes = new List<string>();
        mic.MicDeviceChanged += (_, e) => changes.Add(e.DeviceId);

        // With mic audio overridden off, no devices are listed. Turning it on lists both, with the
        // stored m2 selected.
        mic.ApplyMicAudioOverride(false);
        Assert.Empty(mic.Devices.Value);
        mic.ApplyMicAudioOverride(true);
        Assert.Equal(("m2", 2), (mic.SelectedDevice.Value.Id, mic.Devices.Value.Count));

        // Before the recording the session opens the stored device when it starts.
        mic.OnMicSettingsButtonClick();
        // This choice is made before recording starts, so it raises no MicDeviceChanged, as the
        // final check shows.
        mic.OnDeviceSelected("m1");
        mic.OnRecordingStarted();
        mic.OnMicSettingsButtonClick();
        // After the start, the reopened popup still shows m1, the device chosen before recording.
        Assert.Equal(("m1", true), (mic.SelectedDevice.Value.Id, mic.IsSettingPopupOpen.Value));
        // A choice made while recording is raised to the session and later becomes the stored
        // device.
        mic.OnDeviceSelected("m2");
        mic.OnMicSettingsButtonClick();
        mic.OnRecordingFinished();

        Assert.Equal(("m2", false), (_store.LoadLastMicSoundDeviceId(), mic.IsSettingPopupOpen.Value));
        // Only the choice made during the recording raised MicDeviceChanged.
        Assert.Equal(new[] { "m2" }, changes);
    }
}
