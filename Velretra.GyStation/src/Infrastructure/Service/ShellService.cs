using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Velretra.Base;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.GyStation.Analytics;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Service;
using Velretra.GyStation.Properties;
using Velretra.UI.Common;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using Newtonsoft.Json;
using Windows.UI.Notifications;
using ClientInfo = Velretra.GyStation.Model.App.ClientInfo;

namespace Velretra.GyStation.Infrastructure.Service
{
    class ShellService : IShellService
    {
        /// <summary>
        /// Supplies the directory that the launched executables are looked up in.
        /// </summary>
        private readonly IPathProvider _pathProvider;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Read only by GetLaunchExePath, as the last fallback when neither the caller nor the
        /// client type fixes the variant.
        /// </summary>
        private readonly ISettingStore _settingStore;
        /// <summary>
        /// Decides the default icon when isTeams is null, and the executable variant for
        /// LaunchVariant.Auto.
        /// </summary>
        private readonly ClientInfo _clientInfo;

        /// <summary>
        /// Win32 move used by SaveResourceToDisk to replace the cached icon file in one call
        /// instead of writing into it directly; the result is not examined.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool MoveFileEx(
            string lpExistingFileName,
            string lpNewFileName,
            MoveFileFlags dwFlags);

        /// <summary>
        /// Bit values passed straight to MoveFileEx; this class combines only ReplaceExisting and
        /// CopyAllowed.
        /// </summary>
        [Flags]
        private enum MoveFileFlags : int
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32,
        }
        
        public ShellService(IPathProvider pathProvider, INotificationService notificationService, ISettingStore settingStore, ClientInfo clientInfo)
        {
            _pathProvider = pathProvider;
            _notificationService = notificationService;
            _settingStore = settingStore;
            _clientInfo = clientInfo;
        }

        /// <summary>
        /// Hands the url to the shell so that its registered handler (browser or custom scheme)
        /// opens it, and does nothing when BrowserUrlValidator rejects it.
        /// </summary>
        public void OpenUrlInBrowser(string url)
        {
            if (!BrowserUrlValidator.IsAllowed(url))
            {
                return;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                    CreateNoWindow = false
                };
                var process = new Process { StartInfo = psi };
                process.Start();
            }
            catch (Win32Exception e)
            {
                // Only this one native error code gets the Internet Explorer retry below; any
                // other Win32 failure propagates to the caller.
                if (e.NativeErrorCode != unchecked((int)0x800401F5))
                {
                    throw;
                }
                
                // Windows 10 2004アップデート適用後、gyaro customschemeに反応しなくなってしまう
                // ログを確認すると明示的にブラウザで開いている場合は e.NativeErrorCode=-2147221003 が出ている
                // 普段の利用で https スキームが開けない場合はブラウザの設定を見直す必要があるので、このままの挙動で問題ない
                // 該当するケースは上記原因によるもの、ブラウザが存在していないの二通りしか見つけられていない
                var psi = new ProcessStartInfo
                {
                    FileName = "IExplore.exe",
                    Arguments = url,
                    WindowStyle = ProcessWindowStyle.Normal,
                    UseShellExecute = true,
                    CreateNoWindow = false
                };
                var process = new Process { StartInfo = psi };
                process.Start();
            }
        }

        /// <summary>
        /// async void, so callers cannot await it or observe its exceptions. Without a url, or on
        /// Windows before 10, it falls back to the plain notification service; otherwise it builds
        /// a toast with optional inline image and edit button, and falls back if the toast fails.
        /// </summary>
        public async void SendBalloonMessage(string title, string content, string url, string urlButtonLabel, bool? isTeams, string option, string inlineImagePath, PendingAnalyticsEvent clickAnalyticsEvent)
        {
            Icon icon = null;
            // A null isTeams means the caller does not know the variant, so the installed client
            // decides the icon.
            if (isTeams == null)
            {
                icon = _clientInfo.IsTeamsInstalled
                    ? Resources.IconVelretraTeams
                    : Resources.IconGyazowin;
            }
            else
            {
                icon = (bool)isTeams
                    ? Resources.IconVelretraTeams
                    : Resources.IconGyazowin;
            }

            // Built before the branch because both the plain notification and the toast open this
            // link on click.
            var clickCustomSchemeUrl = BuildClickCustomSchemeUrl(url, clickAnalyticsEvent);

            if (string.IsNullOrEmpty(url) || Environment.OSVersion.Version.Major < 10)
            {
                _notificationService.Notify(title, content, icon, clickCustomSchemeUrl);
                return;
            }

            // GyStationが起動した直後はSendBalloonMessageが呼ばれても、
            // ToastContentBuilder().Show()の呼び出しに失敗するのと思う。
            //
            // 但し、text部分だけが更新され、アイコンなどは古いGyStation時点のものが使用される。
            // その後、GyStation再起動して、再度、SendBalloonMessageを呼び出すときちんと反映されているようだ。
            //
            // Forms.MessageBox.ShowなどでSendBalloonMessageを起動前に待たせていた場合は問題なく動作する。
            // 下記コードの await Task.Delay(TimeSpan.FromMilliseconds(1)); で一旦 awaitしないと動作しないようだ。
            await Task.Delay(TimeSpan.FromMilliseconds(1));

            try
            {
                // Here a null isTeams counts as not Teams, whereas the icon above consults the
                // installed client.
                var iconFileName = isTeams == true
                    ? "VelretraTeams_icon.png" : "Gyazowin_icon.png";
                var iconFilePath = Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velretra", "ResourceCache"),
                    iconFileName
                );
                try
                {
                    // Copies the packaged PNG to a fixed cache path because the toast logo and the
                    // registry IconUri need a file path, not a pack URI; a failed copy is ignored,
                    // and the toast then references whatever file is already there.
                    this.SaveResourceToDisk(new Uri($"pack://application:,,,/Resources/{iconFileName}", UriKind.Absolute), iconFilePath);
                }
                catch (Exception e)
                {
                }

                try
                {
                    // Any exception, including one from reflection or a missing registry key, is
                    // swallowed so that the toast is still attempted.
                    this.RewriteNotificationAppInfoRegistry(appName: "Velretra", iconFilePath);
                }
                catch (Exception e)
                {
                    // レジストリ更新失敗しても無視
                }

                // The first button and the whole toast both activate the same click link, so
                // clicking either opens the url and records the analytics event.
                var notification = new ToastContentBuilder()
                    .AddText(title)
                    .AddText(content)
                    .AddAppLogoOverride(new Uri(iconFilePath))
                    .AddButton(
                        string.IsNullOrWhiteSpace(urlButtonLabel)
                            ? Resources.NotificationButtonOpenInBrowser
                            : urlButtonLabel,
                        ToastActivationType.Protocol,
                        clickCustomSchemeUrl
                    )
                    .SetProtocolActivation(new Uri(clickCustomSchemeUrl));

                if (inlineImagePath != null)
                {
                    // Requires an absolute path; a relative one makes Uri throw, which falls
                    // through to the plain notification below.
                    var uri = new Uri(inlineImagePath, UriKind.Absolute);
                    notification.AddInlineImage(uri);
                }

                // Any option other than "draw" or "trim" adds no edit button.
                if (option == "draw")
                {
                    var openUrl = BuildActionUrl(url, "draw");
                    var openUrlOnButtonClick = BuildButtonActionCustomSchemeUrl(openUrl);
                    notification.AddButton(Resources.NotificationButtonEditImage, ToastActivationType.Protocol, openUrlOnButtonClick);
                }
                else if (option == "trim")
                {
                    var openUrl = BuildActionUrl(url, "trim");
                    var openUrlOnButtonClick = BuildButtonActionCustomSchemeUrl(openUrl);
                    notification.AddButton(Resources.NotificationButtonEditVideo, ToastActivationType.Protocol, openUrlOnButtonClick);
                }

                // The expiration is three seconds after showing.
                notification.Show(toast => { toast.ExpirationTime = DateTimeOffset.Now + TimeSpan.FromSeconds(3); });
            }
            catch (Exception e)
            {
                _notificationService.Notify(title, content, icon, clickCustomSchemeUrl);
            }
        }

        /// <summary>
        /// Takes the url and analytics event as query values: url is set only when it is not blank,
        /// and the event is serialized to JSON, UTF-8 encoded and Base64 encoded so it survives as
        /// one opaque value. With neither, the result is the bare click link with no query.
        /// </summary>
        private string BuildClickCustomSchemeUrl(string url = null, PendingAnalyticsEvent clickAnalyticsEvent = null)
        {
            var builder = new UriBuilder("gystation://notification/click");
            var q = HttpUtility.ParseQueryString(builder.Query);
            if (!string.IsNullOrWhiteSpace(url))
            {
                q["url"] = url;
            }

            if (clickAnalyticsEvent != null)
            {
                var clickAnalyticsEventJson = JsonConvert.SerializeObject(clickAnalyticsEvent);
                var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(clickAnalyticsEventJson));
                q["analyticsEvent"] = encoded;
            }

            // ToString on the parsed collection URL-encodes the values, so a url with its own
            // query string is carried intact inside this one.
            builder.Query = q.ToString();

            return builder.ToString();
        }

        /// <summary>
        /// Tries to attach a scaled thumbnail of the file, falling back to a toast without an image
        /// if the file is missing or thumbnailing throws. Because SendBalloonMessage is async void,
        /// exceptions it raises after its first await are not caught by this try.
        /// </summary>
        public async void SendBalloonMessageWithThumbnail(string title, string content, string url, string urlButtonLabel, bool? isTeams, string option, string filepath, PendingAnalyticsEvent clickAnalyticsEvent)
        {
            if (!string.IsNullOrEmpty(filepath) && File.Exists(filepath))
            {
                try
                {
                    var thumbnailPath = await GenerateThumbnailAsync(filepath);
                    SendBalloonMessage(title, content, url, urlButtonLabel, isTeams, option, inlineImagePath: thumbnailPath, clickAnalyticsEvent: clickAnalyticsEvent);
                    // Runs right after SendBalloonMessage returns at its first await, so the
                    // delayed deletion starts while the toast is still being built.
                    ScheduleThumbnailCleanup(thumbnailPath);
                }
                catch (Exception)
                {
                    SendBalloonMessage(title, content, url, urlButtonLabel, isTeams, option, inlineImagePath: null, clickAnalyticsEvent);
                }
            }
            else
            {
                SendBalloonMessage(title, content, url, urlButtonLabel, isTeams, option, inlineImagePath: null, clickAnalyticsEvent);
            }
        }

        /// <summary>
        /// Decodes and resizes on the thread pool and writes a PNG under a GUID name in the temp
        /// folder, so concurrent notifications never share a file; the caller owns deleting it.
        /// </summary>
        private async Task<string> GenerateThumbnailAsync(string originalImagePath)
        {
            return await Task.Run(() =>
            {
                var thumbnailPath = Path.Combine(Path.GetTempPath(), $"velretra_thumb_{Guid.NewGuid()}.png");
                using (var originalImage = Image.FromFile(originalImagePath))
                {
                    using var thumbnail = ResizeImageMaintainAspect(originalImage, 364, 180);
                    thumbnail.Save(thumbnailPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                return thumbnailPath;
            });
        }

        /// <summary>
        /// Always returns a bitmap of exactly maxWidth by maxHeight with the image scaled to fit
        /// and centred on a transparent background, never enlarged. Example with 1000x200 into
        /// 364x180: scaleX is 0.364 and scaleY is 0.9, so the scale is 0.364, giving 364x72 (72.8
        /// truncated) drawn at offset 0,54.
        /// </summary>
        private Image ResizeImageMaintainAspect(Image image, int maxWidth, int maxHeight)
        {
            double scaleX = (double)maxWidth / image.Width;
            double scaleY = (double)maxHeight / image.Height;
            double scale = Math.Min(scaleX, scaleY);

            // Caps the scale so that small images keep their size and are only padded, not blurred
            // by upscaling.
            if (scale > 1.0)
            {
                scale = 1.0;
            }
            
            int newWidth = (int)(image.Width * scale);
            int newHeight = (int)(image.Height * scale);
            
            var resized = new Bitmap(maxWidth, maxHeight);
            using (var graphics = Graphics.FromImage(resized))
            {
                graphics.Clear(Color.Transparent);

                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                int offsetX = (maxWidth - newWidth) / 2;
                int offsetY = (maxHeight - newHeight) / 2;

                graphics.DrawImage(image, offsetX, offsetY, newWidth, newHeight);
            }
            return resized;
        }

        /// <summary>
        /// Fire-and-forget: nothing awaits the continuation, and a failed delete, for example while
        /// the file is still open, is silently ignored.
        /// </summary>
        private void ScheduleThumbnailCleanup(string thumbnailPath)
        {
            // サムネイルは通知が表示されている間だけ必要なため、5分後に削除する
            Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ =>
            {
                try
                {
                    if (File.Exists(thumbnailPath))
                    {
                        File.Delete(thumbnailPath);
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Points the toast app entry at a display name and icon by writing its registry values
        /// directly. The subkey name comes from a non-public parameterless static method of
        /// ToastNotificationManagerCompat found by reflection, so when that method does not exist
        /// the call returns without writing anything.
        /// </summary>
        private void RewriteNotificationAppInfoRegistry(string appName, string iconFilePath)
        {
            var mi = typeof(ToastNotificationManagerCompat).GetMethod("GetRegistrySubKey",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
                null, Type.EmptyTypes, null
            );
            if (mi == null)
            {
                return;
            }

            // この辺を動的に呼んでるので、API互換性崩れても実行環境次第でエラーにならなかったりする。
            //   https://github.com/windows-toolkit/WindowsCommunityToolkit/pull/209/files
            var subKey = (string)mi.Invoke(null, null);

            // Writes under HKEY_CURRENT_USER, so only the current user's entry changes; failures
            // go to the caller's catch.
            using (var key = Registry.CurrentUser.OpenSubKey(subKey, writable: true))
            {
                // DisplayNameはすぐ反映されたのだが、IconUriを書いても、原因不明だが反映されなかった。
                key.SetValue("DisplayName", appName);
                key.SetValue("IconUri", iconFilePath);
            }
        }

        /// <summary>
        /// Copies a WPF pack resource to outputFilePath by writing a temp file first and then
        /// replacing the target, so a reader never sees a half-written icon. Throws
        /// ArgumentException when the resource does not exist.
        /// </summary>
        private void SaveResourceToDisk(Uri packUri, string outputFilePath)
        {
            // Creates the cache folder first, because the replace step cannot create directories.
            MakeContainingFolder(outputFilePath);
            var res = System.Windows.Application.GetResourceStream(packUri);
            if (res == null)
            {
                throw new ArgumentException($"Resource not found for {packUri}");
            }

            // The temp file lies in the temp folder, which may be on another volume than AppData,
            // which is why CopyAllowed is passed to MoveFileEx.
            var tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var stream = res.Stream)
            {
                using (var fileStream = new FileStream(tempFilePath, FileMode.Create))
                {
                    stream.CopyTo(fileStream);
                }
            }

            // 別ファイルに書いて置き換える。(たまに破損して、GyStation起動時にアイコン読み込みエラーになる)
            MoveFileEx(
                tempFilePath, outputFilePath,
                MoveFileFlags.ReplaceExisting | MoveFileFlags.CopyAllowed
            );

            // Cleans up the temp file if the move left it behind; after a successful move it is
            // already gone, and File.Delete does not throw for a missing file.
            File.Delete(tempFilePath);
        }

        private void MakeContainingFolder(string filePath)
        {
            var parentDirectory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(parentDirectory))
            {
                Directory.CreateDirectory(parentDirectory);
            }
        }

        /// <summary>
        /// Adds the action as an extra path segment, adds the two utm parameters and drops any
        /// token parameter, keeping scheme, host and port. Example: an absolute url with path /abc
        /// and query token=x gives path /abc/draw with query
        /// utm_source=velretra_win&amp;utm_campaign=notification.
        /// </summary>
        private string BuildActionUrl(string url, string actionName)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // 開けるURLでない場合、そのままurlを返して呼び出し元に異常系の処理をお願いする
                return url;
            }

            var queries = HttpUtility.ParseQueryString(uri.Query);
            queries["utm_source"] = "velretra_win";
            queries["utm_campaign"] = "notification";
            queries.Remove("token");

            var path = uri.AbsolutePath + "/" + actionName;
            var queryString = queries.ToString();
            return uri.GetLeftPart(UriPartial.Authority) + path + "?" + queryString;
        }

        /// <summary>
        /// Passes no analytics event, so the link carries only the url parameter.
        /// </summary>
        private string BuildButtonActionCustomSchemeUrl(string openUrl)
        {
            // ボタンクリックのアナリティクスは取らない
            return BuildClickCustomSchemeUrl(openUrl);
        }

        public async Task SetClipboardText(string text)
        {
            // クリップボードの書き込みは他アプリに奪われることがある。ライブラリが検知して、リトライを提供する。
            // https://stackoverflow.com/questions/29149758/copying-to-clipboard-sometimes-throws-exception-with-thread-statis
            var clipboardAccessor = new ClipboardAccessor();
            await clipboardAccessor.SetClipboardTextRetrying(text);
        }

        /// <summary>
        /// Starts the capture executable for the resolved variant with origin, browser and
        /// capture-mode flags, and completes only when it exits. Example: ShortcutKey,
        /// invertOpenBrowser true and Fullscreen give "/lsk /invert_open_browser /fullscreen". The
        /// token is passed to WaitForExitAsync with the KillProcess cancel behavior.
        /// </summary>
        public async Task LaunchVelretra(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser, CaptureMode captureMode, CancellationToken cancellationToken)
        {
            var velretraPath = GetLaunchExePath(
                personalExeName: "Gyazowin.exe",
                teamsExeName: "VelretraTeams.exe",
                variant
            );
            if (!File.Exists(velretraPath))
            {
                throw new RequiredFileNotFoundException(velretraPath);
            }

            using (var process = new Process())
            {
                process.StartInfo.FileName = velretraPath;
                var args = new List<string>();
                AddLaunchOriginOption(args, launchOrigin);

                if (invertOpenBrowser)
                {
                    args.Add("/invert_open_browser");
                }

                if (captureMode == CaptureMode.Fullscreen)
                {
                    args.Add("/fullscreen");
                }
                else if (captureMode == CaptureMode.Window)
                {
                    args.Add("/window");
                }
                else if (captureMode == CaptureMode.ForegroundWindow)
                {
                    args.Add("/foreground_window");
                }

                // AddLaunchOriginOption always adds one flag or throws, so args is never empty at
                // this point.
                if (args.Count > 0)
                {
                    process.StartInfo.Arguments = string.Join(" ", args);
                }

                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = false;
                process.Start();

                await process.WaitForExitAsync(Velretra.Base.Utils.ProcessExtensions.CancelBehavior.KillProcess, cancellationToken);
            }
        }

        /// <summary>
        /// Like LaunchVelretra, but first raises VelretraGifLaunching with the final argument
        /// string, and a handler that sets Handled stops the process from starting here.
        /// </summary>
        public async Task LaunchVelretraGif(LaunchOrigin launchOrigin, LaunchVariant variant, bool invertOpenBrowser, bool captureFullscreen, CancellationToken cancellationToken)
        {
            var velretraGifPath = GetLaunchExePath(
                personalExeName: "VelretraVideo.exe",
                teamsExeName: "VelretraTeamsVideo.exe",
                variant
            );
            if (!File.Exists(velretraGifPath))
            {
                throw new RequiredFileNotFoundException(velretraGifPath);
            }

            using (var process = new Process())
            {
                var args = new List<string>();
                AddLaunchOriginOption(args, launchOrigin);

                if (invertOpenBrowser)
                {
                    args.Add("/invert_open_browser");
                }

                if (captureFullscreen)
                {
                    args.Add("/fullscreen");
                }

                // The variant is taken from the resolved file name, so subscribers see Teams or
                // Personal even when Auto was requested.
                var launching = new VelretraGifLaunchingEventArgs
                {
                    Variant = Path.GetFileName(velretraGifPath) == "VelretraTeamsVideo.exe" ? LaunchVariant.Teams : LaunchVariant.Personal,
                    Arguments = string.Join(" ", args)
                };
                VelretraGifLaunching?.Invoke(this, launching);
                if (launching.Handled)
                {
                    return;
                }

                if (args.Count > 0)
                {
                    process.StartInfo.Arguments = string.Join(" ", args);
                }

                process.StartInfo.FileName = velretraGifPath;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = false;
                process.Start();

                await process.WaitForExitAsync(Velretra.Base.Utils.ProcessExtensions.CancelBehavior.KillProcess, cancellationToken);
            }
        }

        /// <summary>
        /// Raised only by LaunchVelretraGif, on the calling thread, before the process starts.
        /// </summary>
        public event EventHandler<VelretraGifLaunchingEventArgs> VelretraGifLaunching;

        /// <summary>
        /// Does not wait for the program to exit.
        /// </summary>
        public void LaunchVelretraGifWarmup(LaunchVariant variant)
        {
            var velretraGifPath = GetLaunchExePath(
                personalExeName: "VelretraVideo.exe",
                teamsExeName: "VelretraTeamsVideo.exe",
                variant
            );
            if (!File.Exists(velretraGifPath))
            {
                throw new RequiredFileNotFoundException(velretraGifPath);
            }

            // Disposing the Process object releases only the local handle; the started program
            // keeps running.
            using (var process = new Process())
            {
                process.StartInfo.Arguments = "/warmup";
                process.StartInfo.FileName = velretraGifPath;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = false;
                process.Start();
            }
        }

        /// <summary>
        /// Starts the replay executable and returns without waiting, unlike the capture launchers.
        /// </summary>
        public void LaunchInstantReplay(LaunchOrigin launchOrigin, LaunchVariant variant, bool isBackground)
        {
            var velretraReplayPath = GetLaunchExePath(
                personalExeName: "VelretraReplay.exe",
                teamsExeName: "VelretraTeamsReplay.exe",
                variant
            );
            if (!File.Exists(velretraReplayPath))
            {
                throw new RequiredFileNotFoundException(velretraReplayPath);
            }

            using (var process = new Process())
            {
                var args = new List<string>();
                AddLaunchOriginOption(args, launchOrigin);

                if (isBackground)
                {
                    args.Add("/background");
                }

                if (args.Count > 0)
                {
                    process.StartInfo.Arguments = string.Join(" ", args);
                }

                process.StartInfo.FileName = velretraReplayPath;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = false;
                process.Start();
            }
        }

        /// <summary>
        /// Resolves in fixed priority: an explicit Personal or Teams variant wins; for Auto, the
        /// client type Normal or Teams decides; otherwise the stored shortcut-key app variant, or
        /// its default when nothing is stored, picks Teams only when it equals Teams, and every
        /// other value picks the personal executable.
        /// </summary>
        public string GetLaunchExePath(string personalExeName, string teamsExeName, LaunchVariant variant)
        {
            var personalExePath = Path.Combine(_pathProvider.GetAssemblyContainingDirectory(), personalExeName);
            var teamsExePath = Path.Combine(_pathProvider.GetAssemblyContainingDirectory(), teamsExeName);

            // LaunchVariant.Auto は定期実行するタスクからの起動時のように、起動端末が分からない場合に使用される

            if (variant == LaunchVariant.Personal)
            {
                return personalExePath;
            }

            if (variant == LaunchVariant.Teams)
            {
                return teamsExePath;
            }
            
            if (_clientInfo.Type == ClientType.Normal)
            {
                return personalExePath;
            }
            
            if (_clientInfo.Type == ClientType.Teams)
            {
                return teamsExePath;
            }
            
            if ((_settingStore.LoadShortcutKeyAppVariant() ?? DefaultSetting.ShortcutKeyAppVariant) != ShortcutKeyAppVariant.Teams)
            {
                return personalExePath;
            }

            return teamsExePath;
        }

        /// <summary>
        /// Opens the settings screen by starting GyStation.exe from the same directory with
        /// /option, without waiting.
        /// </summary>
        public void LaunchGyStationSetting()
        {
            var gyStationPath = Path.Combine(_pathProvider.GetAssemblyContainingDirectory(), "GyStation.exe");

            if (!File.Exists(gyStationPath))
            {
                throw new RequiredFileNotFoundException(gyStationPath);
            }

            using (var process = new Process())
            {
                process.StartInfo.Arguments = "/option";
                process.StartInfo.FileName = gyStationPath;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = false;
                process.Start();
            }
        }

        /// <summary>
        /// Appends exactly one short origin flag for each supported LaunchOrigin, which the launch
        /// methods put first on the command line.
        /// </summary>
        private static void AddLaunchOriginOption(List<string> args, LaunchOrigin launchOrigin)
        {
            if (launchOrigin == LaunchOrigin.TaskTray)
            {
                args.Add("/ltt");
            }
            else if (launchOrigin == LaunchOrigin.ShortcutKey)
            {
                args.Add("/lsk");
            }
            else if (launchOrigin == LaunchOrigin.ReplayNotification)
            {
                args.Add("/lrn");
            }
            else if (launchOrigin == LaunchOrigin.CustomSchemeUrl)
            {
                args.Add("/lcs");
            }
            else if (launchOrigin == LaunchOrigin.ScreenTopLauncher)
            {
                args.Add("/lstl");
            }
            else
            {
                // なるべく例外出したくないパターンだが、未知の値が入ってきた場合、誰かが追加して忘れてる状態。全てのモードが網羅できているか検証する方針とし、ここでは例外を出す。
                throw new ArgumentException($"Unsupported launch origin : {launchOrigin}");
            }
        }
    }
}
