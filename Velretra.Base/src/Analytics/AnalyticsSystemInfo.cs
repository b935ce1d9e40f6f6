/*
 * Holds the screen and language details sent with each hit. The resolution is formatted from width
 * and height, for example 1920 and 1080 give "1920x1080".
 */
namespace Velretra.Base.Analytics
{
    public class AnalyticsSystemInfo {
        public int PrimaryScreenResolutionWidth { get; set; }
        public int PrimaryScreenResolutionHeight { get; set; }

        public string PrimaryScreenResolution
        {
            get { return string.Format("{0}x{1}", PrimaryScreenResolutionWidth, PrimaryScreenResolutionHeight); }
        }

        public string UserLanguage { get; set; }
    }
}
