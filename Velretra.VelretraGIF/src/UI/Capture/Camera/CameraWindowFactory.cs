/*
 * Builds camera windows, handing each new one the setting store given at construction so every
 * created window shares it.
 */
using Velretra.Base.Setting.Store;

namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public class CameraWindowFactory
    {
        private readonly ISettingStore _settingStore;

        public CameraWindowFactory(ISettingStore settingStore)
        {
            _settingStore = settingStore;
        }

        public CameraWindow Create() => new CameraWindow(_settingStore);
    }
}
