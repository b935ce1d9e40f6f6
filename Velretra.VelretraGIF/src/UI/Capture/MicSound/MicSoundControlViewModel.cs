using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Velretra.Base.Setting.Store;

namespace Velretra.VelretraGIF.UI.Capture.MicSound
{
    /// <summary>
    /// The microphone's device list in the recorder control. The session records and holds whether
    /// the mic is on; the device chosen here is stored, and the session opens the stored device when
    /// recording starts. A device chosen during the recording reaches the session through
    /// MicDeviceChanged.
    /// </summary>
    public class MicSoundControlViewModel : IDisposable
    {
        private readonly ISettingStore _settingStore;
        private readonly MicSoundDeviceFinder _micSoundDeviceFinder;
        private readonly ReactiveProperty<State> _state;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public event EventHandler<MicDeviceChangedEventArgs> MicDeviceChanged;

        public ReactiveProperty<ImmutableList<MicSoundDevice>> Devices { get; }
        public ReactiveProperty<MicSoundDevice> SelectedDevice { get; }
        public ReactiveProperty<bool> IsSettingPopupOpen { get; }

        public MicSoundControlViewModel(ISettingStore settingStore, MicSoundDeviceFinder micSoundDeviceFinder = null)
        {
            _settingStore = settingStore;
            _micSoundDeviceFinder = micSoundDeviceFinder ?? new MicSoundDeviceFinder();
            _state = new ReactiveProperty<State>(
                new State(ImmutableList<MicSoundDevice>.Empty, null, false, false)).AddTo(_disposables);
            Devices = _state.Select(x => x.Devices).ToReactiveProperty().AddTo(_disposables);
            SelectedDevice = _state.Select(x => x.Devices.FirstOrDefault(d => d.Id == x.SelectedDeviceId)).ToReactiveProperty().AddTo(_disposables);
            IsSettingPopupOpen = _state.Select(x => x.IsSettingPopupOpen).ToReactiveProperty().AddTo(_disposables);
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }

        /// <summary>
        /// The launch decided whether the mic records in this capture. When it does, the devices are
        /// listed at once with the one the recording opens marked.
        /// </summary>
        public void ApplyMicAudioOverride(bool isEnabled)
        {
            if (isEnabled)
            {
                _state.Value = WithDevices(_state.Value);
            }
        }

        /// <summary>
        /// Rescans on every open, so unplugged or new devices show up in the list.
        /// </summary>
        public void OnMicSettingsButtonClick()
        {
            _state.Value = WithDevices(_state.Value) with { IsSettingPopupOpen = true };
        }

        public void OnOutsidePopupClick()
        {
            _state.Value = _state.Value with { IsSettingPopupOpen = false };
        }

        /// <summary>
        /// Stores the choice and closes the popup; during the recording the session switches to it.
        /// </summary>
        public void OnDeviceSelected(string deviceId)
        {
            _state.Value = _state.Value with { SelectedDeviceId = deviceId, IsSettingPopupOpen = false };
            _settingStore.StoreLastMicSoundDeviceId(deviceId);
            if (_state.Value.IsRecordingStarted)
            {
                MicDeviceChanged?.Invoke(this, new MicDeviceChangedEventArgs(deviceId));
            }
        }

        public void OnRecordingStarted()
        {
            _state.Value = _state.Value with { IsRecordingStarted = true };
        }

        /// <summary>
        /// The recorder control goes away when recording ends, and its popup with it.
        /// </summary>
        public void OnRecordingFinished()
        {
            _state.Value = _state.Value with { IsRecordingStarted = false, IsSettingPopupOpen = false };
        }

        /// <summary>
        /// Marks the stored device if connected, else the first: the one the session opens. As for
        /// the session, devices that cannot be listed make an empty list.
        /// </summary>
        private State WithDevices(State state)
        {
            var devices = ImmutableList<MicSoundDevice>.Empty;
            try
            {
                devices = _micSoundDeviceFinder.FindMicSoundDevices().ToImmutableList();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to list the microphones : {e.Message}");
            }
            var storedDeviceId = _settingStore.LoadLastMicSoundDeviceId();
            var selected = devices.FirstOrDefault(d => d.Id == storedDeviceId) ?? devices.FirstOrDefault();
            return state with { Devices = devices, SelectedDeviceId = selected?.Id };
        }

        private sealed record State(ImmutableList<MicSoundDevice> Devices, string SelectedDeviceId, bool IsSettingPopupOpen, bool IsRecordingStarted);
    }
}
