/*
 * View model for a dialog about a missing media feature pack: the constructor fixes a support
 * link, picks a download link from the Windows version reported by WindowsVersionChecker, and sets
 * two visibility flags from whether a link was found. Each property raises PropertyChanged only
 * when its value actually changes, so bindings refresh once per real update.
 */
using System.ComponentModel;
using Velretra.Base.Utils;

namespace Velretra.VelretraGIF.UI.Init
{
    public class MediaFeaturePackInfoDialogViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Read only by GetMediaFeaturePackUrl, which only the constructor calls.
        /// </summary>
        readonly WindowsVersionChecker _versionChecker;

        string _mediaFeaturePackUrl;
        string _supportUrl;
        bool _isKnownUrlTextVisible;
        bool _isUnknownUrlTextVisible;

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            // The setters already run inside the constructor; when nothing has subscribed yet,
            // this check makes the notification a no-op.
            if (PropertyChanged == null)
                return;
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public string MediaFeaturePackUrl
        {
            get => _mediaFeaturePackUrl;
            set
            {
                // Ordinal string equality; setting the same text again raises no event.
                if (_mediaFeaturePackUrl == value)
                    return;
                _mediaFeaturePackUrl = value;
                OnPropertyChanged("MediaFeaturePackUrl");
            }
        }

        public string SupportUrl
        {
            get => _supportUrl;
            set
            {
                if (_supportUrl == value)
                    return;
                _supportUrl = value;
                OnPropertyChanged("SupportUrl");
            }
        }

        public bool IsKnownUrlTextVisible
        {
            get => _isKnownUrlTextVisible;
            set
            {
                if (_isKnownUrlTextVisible == value)
                    return;
                _isKnownUrlTextVisible = value;
                OnPropertyChanged("IsKnownUrlTextVisible");
            }
        }

        public bool IsUnknownUrlTextVisible
        {
            get => _isUnknownUrlTextVisible;
            set
            {
                if (_isUnknownUrlTextVisible == value)
                    return;
                _isUnknownUrlTextVisible = value;
                OnPropertyChanged("IsUnknownUrlTextVisible");
            }
        }

        public MediaFeaturePackInfoDialogViewModel(
            WindowsVersionChecker versionChecker)
        {
            _versionChecker = versionChecker;

            SupportUrl = "https://help.example/media-feature-pack";
            MediaFeaturePackUrl = GetMediaFeaturePackUrl();
            // Exactly one of the two flags ends up true: a null link shows the unknown-URL text,
            // any link shows the known-URL text.
            IsKnownUrlTextVisible = MediaFeaturePackUrl != null;
            IsUnknownUrlTextVisible = MediaFeaturePackUrl == null;
        }
        
        /// <summary>
        /// Checks from newest Windows to oldest and returns on the first match; a version matching
        /// none of the checks returns null.
        /// </summary>
        private string GetMediaFeaturePackUrl()
        {
            if (_versionChecker.IsWin10OrLater())
            {
                int buildNumber = _versionChecker.GetBuildNumber();
                // GetBuildNumber is the OS build: 14393 (version 1607) and later match the first
                // branch, 10586 (version 1511) the second, and earlier builds get the last link.
                if (buildNumber >= 14393)
                {
                    return "https://www.microsoft.com/en-us/download/details.aspx?id=53356";
                }
                if (buildNumber >= 10586)
                {
                    return "https://www.microsoft.com/en-us/download/details.aspx?id=49919";
                }
                return "https://www.microsoft.com/en-us/download/details.aspx?id=48231";
            }
            
            if (_versionChecker.IsWin81())
            {
                return "https://www.microsoft.com/en-us/download/details.aspx?id=40744";
            }
            
            if (_versionChecker.IsWin8())
            {
                return "https://www.microsoft.com/en-us/download/details.aspx?id=30685";
            }

            if (_versionChecker.IsWin7())
            {
                // Windows 7 gets a link only with a service pack version of 1 or higher; otherwise
                // control falls through to the null return.
                if (_versionChecker.GetServicePackVersion() >= 1)
                {
                    return "https://www.microsoft.com/en-us/download/details.aspx?id=16546";
                }
            }

            return null;
        }
    }
}
