/*
 * Converts camera window positions to and from the strings kept in settings; both methods use the
 * same name constants, so a value written by one reads back through the other.
 */
using System;

namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public static class CameraWindowPositionExtensions
    {
        private const string NameRecordingAreaCorner = "RecordingAreaCorner";
        private const string NameMouseFollowing = "MouseFollowing";

        public static string ToSettingValue(this CameraWindowPosition position)
        {
            switch (position)
            {
                case CameraWindowPosition.RecordingAreaCorner:
                    return NameRecordingAreaCorner;

                case CameraWindowPosition.MouseFollowing:
                    return NameMouseFollowing;

                default:
                    // Only the two named positions map to a string; any other value, such as an
                    // integer cast to the enum, throws.
                    throw new ArgumentException($"Unsupported value : {position}");
            }
        }

        public static CameraWindowPosition FromSettingValue(string settingValue, CameraWindowPosition defaultValue)
        {
            switch (settingValue)
            {
                case NameRecordingAreaCorner:
                    return CameraWindowPosition.RecordingAreaCorner;

                case NameMouseFollowing:
                    return CameraWindowPosition.MouseFollowing;

                // Unknown, misspelled or null strings fall back to the caller's default instead of
                // throwing, so a stored value matching neither constant still loads.
                default:
                    return defaultValue;
            }
        }
    }
}
