using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Velretra.Base.Setting.Store;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace Velretra.VelretraGIF.UI.Capture.Camera;

/// <summary>
/// Handles the logic for the camera controller.
/// The state of the camera is saved in a single ReactiveProperty of CameraControlState for easy state management.
/// <br/>
/// To control the camera we provide 2 functions:
/// - <see cref="ToggleCamera"/> to turn on or off the camera, and
/// - <see cref="OnCameraSettingsButtonClick"/> to open the popup to select the camera devices.
/// <br/>
/// These functions also handles the camera to be independent of the recording state.
/// Therefore, the camera can be turned on or off while recording.
/// In order to know whether the camera was on while recording, we have the variable CameraControlState.IsCameraEnabledAfterStarted.
/// Call OnRecordingStarted if recording is started, and <see cref="OnRecordingFinished"/> to reset the state.
/// <para></para>
/// In Windows API for capturing devices, now the user will be asked with approval of whether the device to capture is available or not.
/// We have to take it to account by checking the OS version.
/// If OS version is not supported, we raise <see cref="UnsupportedOsVersionEvent"/> instead of touching the camera.
/// </summary>
public class CameraControlViewModel : IDisposable
{
    /// <summary>
    /// Holds the last device id and overlay position across sessions.
    /// </summary>
    private readonly ISettingStore _settingStore;
    private readonly CameraDeviceFinder _cameraDeviceFinder;
    private readonly Version _osVersion;
    private readonly ReactiveProperty<CameraControlState> _state;

    public event EventHandler? CameraToggleNoDevicesErrorEvent;
    public event EventHandler? UnsupportedOsVersionEvent;

    public ReactiveProperty<CameraWindowState> WindowState { get; }
    public ReactiveProperty<CameraToggleButtonState> ToggleButtonState { get; }
    public ReactiveProperty<CameraSettingsPopupState> PopupState { get; }
    public ReactiveProperty<bool> IsCustomCursorAllowed { get; }
    public ReactiveProperty<bool> IsCameraEnabledAfterStarted { get; }
    public ReactiveProperty<CameraStatus> Status { get; }
    /// <summary>
    /// Both entry points refuse to touch the camera below major version 10 and raise
    /// UnsupportedOsVersionEvent instead.
    /// </summary>
    public bool IsSupportedOs => _osVersion.Major >= 10;

    private readonly CompositeDisposable _disposables = new();

    public CameraControlViewModel(
        ISettingStore settingStore,
        CameraDeviceFinder? cameraDeviceFinder = null,
        Version? osVersion = null
    )
    {
        _settingStore = settingStore;
        _cameraDeviceFinder = cameraDeviceFinder ?? new CameraDeviceFinder();
        // Injectable so tests can simulate an older OS.
        _osVersion = osVersion ?? Environment.OSVersion.Version;

        // Falls back to the recording-area corner when the stored value is missing or
        // unrecognised.
        var initialCameraWindowPosition = CameraWindowPositionExtensions.FromSettingValue(
            _settingStore.LoadCameraWindowPosition(),
            CameraWindowPosition.RecordingAreaCorner
        );

        // Default mode skips duplicates, but records compare by value and Devices by reference, so
        // a fresh device list always republishes.
        _state = new ReactiveProperty<CameraControlState>(
            new CameraControlState(
                Status: CameraStatus.DISABLED,
                WindowPosition: initialCameraWindowPosition,
                Devices: ImmutableList<CameraDevice>.Empty,
                SelectedDeviceId: null,
                IsSettingPopupOpen: false,
                IsRecordingStarted: false,
                IsCameraEnabledAfterStarted: false
            ),
            mode: ReactivePropertyMode.Default
        );

        // ENABLED dereferences SelectedDevice with !, so every transition to ENABLED must set a
        // SelectedDeviceId present in Devices.
        WindowState = _state.Select(x => x.Status switch
            {
                CameraStatus.DISABLED => (CameraWindowState)new CameraWindowHidden(),
                CameraStatus.PREPARING => new CameraWindowHidden(),
                CameraStatus.ENABLED => new CameraWindowVisible(x.SelectedDevice!, x.WindowPosition),
                _ => throw new NotImplementedException(),
            })
            .ToReactiveProperty()
            .AddTo(_disposables);

        // The button is disabled while PREPARING so a second click cannot start another device
        // search mid-await.
        ToggleButtonState = _state.Select(x => x.Status switch
            {
                CameraStatus.DISABLED => new CameraToggleButtonState("/Resources/video-off.svg", true),
                CameraStatus.PREPARING => new CameraToggleButtonState("/Resources/video-off.svg", false),
                CameraStatus.ENABLED => new CameraToggleButtonState("/Resources/video.svg", true),
                _ => throw new NotImplementedException(),
            })
            .ToReactiveProperty()
            .AddTo(_disposables);

        // Builds a new list on every state change; selection is matched by record equality with
        // SelectedDevice.
        PopupState = _state.Select(x => new CameraSettingsPopupState(
                IsOpen: x.IsSettingPopupOpen,
                WindowPosition: x.WindowPosition,
                Devices: x.Devices.Select(d => new CameraSettingsPopupDevice(
                        Device: d,
                        IsSelected: d == x.SelectedDevice
                    ))
                    .ToList()
            ))
            .ToReactiveProperty()
            .AddTo(_disposables);

        // The custom cursor is blocked only while a visible overlay follows the mouse.
        IsCustomCursorAllowed = _state.Select(x => x.Status != CameraStatus.ENABLED
                || x.WindowPosition != CameraWindowPosition.MouseFollowing)
            .ToReactiveProperty()
            .AddTo(_disposables);

        IsCameraEnabledAfterStarted = _state.Select(x => x.IsCameraEnabledAfterStarted)
            .ToReactiveProperty()
            .AddTo(_disposables);

        Status = _state.Select(x => x.Status)
            .ToReactiveProperty()
            .AddTo(_disposables);
    }

    public void Dispose()
    {
        _disposables.Dispose();
    }

    /// <summary>
    /// Clicking the camera toggle button turns the camera on and off. Upon clicking on, the possible camera devices are found,
    /// followed by checking if any camera device is found and has been selected.
    /// The status of the UI will get updated accordingly. Also, the previous selected device will be retrieved from settings if found in the list of devices enabled.
    /// If no device is selected or invalid, the first camera device is used.
    /// </summary>
    public async Task ToggleCamera()
    {
        if (!IsSupportedOs)
        {
            UnsupportedOsVersionEvent?.Invoke(this, EventArgs.Empty);
            return;
        }

        switch (_state.Value.Status)
        {
            case CameraStatus.DISABLED:
                // Set before the await so the overlay stays hidden and the button disabled during
                // the search.
                _state.Value = _state.Value with { Status = CameraStatus.PREPARING };
                var newDevices = await _cameraDeviceFinder.FindCameraDevices();
                // With no cameras the selection is cleared, otherwise a stale id could survive
                // into a later enable.
                if (newDevices.Count == 0)
                {
                    _state.Value = _state.Value with
                    {
                        Status = CameraStatus.DISABLED,
                        Devices = newDevices,
                        SelectedDeviceId = null,
                    };

                    CameraToggleNoDevicesErrorEvent?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // Keeps the current choice if still connected, else the stored one, else the
                    // first device.
                    var selectedDeviceId = ComputeSelectedDeviceId(newDevices, _state.Value.SelectedDeviceId);
                    _state.Value = _state.Value with
                    {
                        Status = CameraStatus.ENABLED,
                        Devices = newDevices,
                        SelectedDeviceId = selectedDeviceId,
                    };
                    // Records that the camera was used during this recording; it is never set back
                    // to false here, so turning it off later keeps the flag.
                    if (_state.Value.IsRecordingStarted) {
                        _state.Value = _state.Value with {
                            IsCameraEnabledAfterStarted = true,
                        };
                    }
                }
                break;
            // PREPARING is ignored, so clicks during the search do nothing.
            case CameraStatus.ENABLED:
                _state.Value = _state.Value with
                {
                    Status = CameraStatus.DISABLED,
                };
                break;
        }
    }

    /// <summary>
    /// Opens the popup by switching the state to CameraSettingsPopupState.IsOpen to true.
    /// Finds the possible camera devices and updates the state of devices list followed by the current selected device.
    /// </summary>
    public async Task OnCameraSettingsButtonClick()
    {
        if (!IsSupportedOs) {
            UnsupportedOsVersionEvent?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Rescans on every open so unplugged or new cameras show up in the list.
        var newDevices = await _cameraDeviceFinder.FindCameraDevices();

        if (newDevices.Count == 0)
        {
            // Also turns the camera off, since the selected device may be gone and ENABLED needs
            // one.
            _state.Value = _state.Value with
            {
                Status = CameraStatus.DISABLED,
                IsSettingPopupOpen = true,
                Devices = newDevices,
                SelectedDeviceId = null,
            };
        }
        else
        {
            var selectedDeviceId = ComputeSelectedDeviceId(newDevices, _state.Value.SelectedDeviceId);
            // Status is left unchanged, so an enabled overlay may switch to the recomputed device.
            _state.Value = _state.Value with
            {
                IsSettingPopupOpen = true,
                Devices = newDevices,
                SelectedDeviceId = selectedDeviceId,
            };
        }
    }

    /// <summary>
    /// Clicking outside the popup should close it.
    /// </summary>
    public void OnOutsidePopupClick()
    {
        _state.Value = _state.Value with
        {
            IsSettingPopupOpen = false,
        };
    }

    /// <summary>
    /// Selects the device, closes the popup and stores the device id in the settings.
    /// </summary>
    public void OnDeviceSelected(string deviceId)
    {
        // The id is not checked against Devices; an enabled camera shows it only if it matches a
        // listed device.
        _state.Value = _state.Value with
        {
            SelectedDeviceId = deviceId,
            IsSettingPopupOpen = false,
        };
        _settingStore.StoreLastCameraDeviceId(deviceId);
    }

    /// <summary>
    /// Marks that recording has started and whether the camera is on at that moment.
    /// See <see cref="CameraControlViewModel"/> description for the neccessity of <see cref="OnRecordingStarted"/>.
    /// </summary>
    public void OnRecordingStarted()
    {
        // Snapshot at start; ToggleCamera later raises the flag if the camera is turned on
        // mid-recording.
        var isCameraEnabled = _state.Value.Status == CameraStatus.ENABLED;
        _state.Value = _state.Value with
        {
            IsRecordingStarted = true,
            IsCameraEnabledAfterStarted = isCameraEnabled,
        };
    }

    /// <summary>
    /// At the end of recording, we reset the state of camera to <see cref="CameraStatus.DISABLED"/>.
    /// </summary>
    public void OnRecordingFinished()
    {
        // IsRecordingStarted and IsCameraEnabledAfterStarted are left as they are, so callers can
        // still read whether the camera was used.
        _state.Value = _state.Value with
        {
            Status = CameraStatus.DISABLED,
        };
    }

    public void OnRecordingAreaCornerClick() {
        _state.Value = _state.Value with {
            WindowPosition = CameraWindowPosition.RecordingAreaCorner,
            IsSettingPopupOpen = false,
        };
        // Persisted immediately so the next session starts with the same position.
        _settingStore.StoreCameraWindowPosition(CameraWindowPosition.RecordingAreaCorner.ToSettingValue());
    }

    public void OnMouseFollowingClick() {
        _state.Value = _state.Value with {
            WindowPosition = CameraWindowPosition.MouseFollowing,
            IsSettingPopupOpen = false,
        };
        _settingStore.StoreCameraWindowPosition(CameraWindowPosition.MouseFollowing.ToSettingValue());
    }

    /// <summary>
    /// Precondition: devices must not be empty, or First throws.
    /// </summary>
    private string ComputeSelectedDeviceId(ImmutableList<CameraDevice> devices, string? currentDeviceId)
    {
        // An id in memory that is still connected takes priority over the stored one, even if the
        // stored one differs.
        var selectedDeviceId = devices.Any(d => d.Id == currentDeviceId) ? currentDeviceId : _settingStore.LoadLastCameraDeviceId();
        if (string.IsNullOrWhiteSpace(selectedDeviceId) || !devices.Any(d => d.Id == selectedDeviceId))
        {
            return devices.First().Id;
        }
        return selectedDeviceId;
    }
}
