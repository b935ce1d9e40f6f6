/*
 * Tries to initialize the video encoder as an environment check: success reports Supported, while
 * an exception is either rethrown or, on an N edition of Windows, written to the console and
 * answered with the media feature pack info dialog before returning Unsupported.
 */
using System;
using Velretra.Base.Utils;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Capture;

namespace Velretra.VelretraGIF.UI.Init
{
    public class MediaFoundationCheckHandler
    {
        readonly IVideoEncoder _videoEncoder;
        readonly WindowNavigator _windowNavigator;
        readonly WindowsVersionChecker _versionChecker;

        public MediaFoundationCheckHandler(
            IVideoEncoder videoEncoder,
            WindowNavigator windowNavigator,
            WindowsVersionChecker versionChecker)
        {
            _videoEncoder = videoEncoder;
            _windowNavigator = windowNavigator;
            _versionChecker = versionChecker;
        }

        /// <summary>
        /// VideoEncoderによる処理を実行してみて、 <br />
        /// Media Feature Packまわりで例外が起きたら自前のUIでユーザに知らせる
        ///  <br />
        /// それ以外の例外はそのまま再スロー
        /// </summary>
        /// <exception cref="Exception">Media Feature Packよりも前の原因による例外</exception>
        public EnvironmentCheckResult CheckAndAlertIfNeeded()
        {
            try
            {
                _videoEncoder.Initialize();
                return EnvironmentCheckResult.Supported;
            }
            catch (Exception e)
            {
                // Nエディション判定
                if (!_versionChecker.IsNEdition())
                {
                    // A bare throw keeps the original stack trace; only N editions are treated as
                    // a media feature pack problem, so any other failure reaches the caller.
                    throw;
                }

                Console.WriteLine(e);
                _windowNavigator.ShowMediaFeaturePackInfoDialog();
            }
            return EnvironmentCheckResult.Unsupported;
        }
    }
}
