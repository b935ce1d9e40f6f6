/*
 * Looks up localized UI and error strings by key, falling back to English. The static constructor
 * fixes the culture once and fills per-culture tables for English and Japanese. Search tries the
 * fixed culture first, then English, then returns the key's name. Only five keys have text in
 * either table, so all the other keys always fall through to their names.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Velretra.Error
{
    public class Multilingual
    {
        public enum Key
        {
            CaptureImage,
            CaptureGif,
            Exit,
            ErrorUnsupportedWindowsVersion,
            ErrorProxy,
            Error50X,
            ErrorX264Exe,
            ErrorUploadingVideoTimedOut,
            ErrorRequiredFileNotFound,
            ErrorVelretraIdStoreFailed,
            SaveLocation,
            UrlCopiedTitle,
            UrlCopiedMessage
        }

        private static CultureInfo _cultureInfo;
        private static CultureInfo _cultureInfoEn;
        private static Dictionary<CultureInfo, Dictionary<Key, string> > _multilingualDictionary;

        static Multilingual()
        {
            // Captured once, from whichever thread first touches the class, so Search never sees
            // later changes to CurrentUICulture.
            _cultureInfo = Thread.CurrentThread.CurrentUICulture;
            _cultureInfoEn = new CultureInfo("en");

            _multilingualDictionary = new Dictionary<CultureInfo, Dictionary<Key, string> >();
            _multilingualDictionary[_cultureInfoEn] = new Dictionary<Key, string>();
            _multilingualDictionary[_cultureInfoEn][Key.ErrorUnsupportedWindowsVersion] = "This version of Windows is not supported. Velretra Video requires Windows 7 or later.";
            _multilingualDictionary[_cultureInfoEn][Key.ErrorProxy] = "Could not connect to Velretra. Please check your network and proxy settings.";
            _multilingualDictionary[_cultureInfoEn][Key.ErrorRequiredFileNotFound] = "Required files are missing to run Velretra Video. Reinstall Velretra and launch Velretra Video from Desktop shortcut.";
            _multilingualDictionary[_cultureInfoEn][Key.ErrorVelretraIdStoreFailed] = "Failed to save this device's ID.\r\n\r\nPlease contact Velretra support with the following details.\r\n(Press Ctrl+C to copy the contents of this dialog.)";
            _multilingualDictionary[_cultureInfoEn][Key.SaveLocation] = "Save location";

            // Tables are matched by culture equality, so only a UI culture of exactly ja-JP
            // selects these entries; a neutral ja culture falls back to English.
            var cultureInfoJa = new CultureInfo("ja-JP");
            _multilingualDictionary[cultureInfoJa] = new Dictionary<Key, string>();
            _multilingualDictionary[cultureInfoJa][Key.ErrorUnsupportedWindowsVersion] = "このバージョンのWindowsには対応していません。Velretra VideoはWindows 7以降で動作します。";
            _multilingualDictionary[cultureInfoJa][Key.ErrorProxy] = "Velretraに接続できませんでした。ネットワークとプロキシの設定を確認してください。";
            _multilingualDictionary[cultureInfoJa][Key.ErrorRequiredFileNotFound] = "Velretra Videoを実行するために必要なファイルが見つかりませんでした。Gyazoを再インストールして、デスクトップのショートカットからGyazo Videoを起動してください";
            _multilingualDictionary[cultureInfoJa][Key.ErrorVelretraIdStoreFailed] = "端末の識別情報を保存できませんでした。\r\n\r\nお手数ですが、以下の内容を添えてサポートまでお問い合わせください。\r\n（Ctrl+C を押すとこのダイアログの内容をコピーできます）";
            _multilingualDictionary[cultureInfoJa][Key.SaveLocation] = "保存先";
        }

        /// <summary>
        /// Example: with UI culture fr-FR, Key.ErrorProxy misses the first lookup, is found in the
        /// English table and returns the English proxy text. Key.Exit is in neither table and
        /// returns "Exit".
        /// </summary>
        public static string Search(Key key)
        {
            if (_multilingualDictionary.ContainsKey(_cultureInfo)
                && _multilingualDictionary[_cultureInfo].ContainsKey(key))
            {
                return _multilingualDictionary[_cultureInfo][key];
            }

            if(_multilingualDictionary.ContainsKey(_cultureInfoEn)
                && _multilingualDictionary[_cultureInfoEn].ContainsKey(key))
            {
                return _multilingualDictionary[_cultureInfoEn][key];
            }

            return key.ToString();
        }
    }
}
