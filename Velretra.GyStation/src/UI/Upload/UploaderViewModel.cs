/*
 * Chains each file onto the task of the previous one, so uploads run one at a time in call order
 * while UploadFile returns at once. A pending count turns IsUploading on and, when it falls back
 * to zero, off again with OnAllFilesUploadedEvent raised. Each upload reports progress, goes
 * through AutoProxyRetryer, keeps any returned account id, then copies or opens the links as the
 * settings say.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Reactive.Bindings;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.GyStation.Model.Service;
using Velretra.Model;

namespace Velretra.GyStation.UI.Upload
{
    /// <summary>
    /// Uploads the files it is given, one after another, showing the progress of the current one.
    /// Each URL is copied and opened by the settings, as the capture programs do; a failed upload
    /// goes to the error service.
    /// </summary>
    public class UploaderViewModel
    {
        private readonly IApiClient _apiClient;
        private readonly ISettingStore _settingStore;
        private readonly IShellService _shellService;
        private readonly IErrorService _errorService;
        /// <summary>
        /// The tail of the chain; it starts completed, so the first upload begins at once.
        /// </summary>
        private Task _uploads = Task.CompletedTask;
        private int _pendingCount;

        public UploaderViewModel(IApiClient apiClient, ISettingStore settingStore, IShellService shellService, IErrorService errorService)
        {
            _apiClient = apiClient;
            _settingStore = settingStore;
            _shellService = shellService;
            _errorService = errorService;
        }

        public event EventHandler OnAllFilesUploadedEvent;

        public ReactiveProperty<bool> IsUploading { get; } = new ReactiveProperty<bool>(false);

        public ReactiveProperty<string> FileName { get; } = new ReactiveProperty<string>("");

        /// <summary>
        /// The current file's progress, from 0 to 100.
        /// </summary>
        public ReactiveProperty<int> Progress { get; } = new ReactiveProperty<int>(0);

        public void UploadFile(string filePath, bool isTeams)
        {
            // Counted before chaining, so the count covers files queued but not yet started.
            _pendingCount++;
            IsUploading.Value = true;
            _uploads = UploadAfter(_uploads, filePath, isTeams);
        }

        private async Task UploadAfter(Task previous, string filePath, bool isTeams)
        {
            // Upload's exceptions are caught below, so a failed file does not stop the files
            // queued after it.
            await previous;
            try
            {
                await Upload(filePath, isTeams);
            }
            catch (Exception e)
            {
                _errorService.NewError(e);
            }
            // Only the last pending file ends the batch; a file queued meanwhile keeps the count
            // above zero.
            if (--_pendingCount == 0)
            {
                IsUploading.Value = false;
                OnAllFilesUploadedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        private async Task Upload(string filePath, bool isTeams)
        {
            FileName.Value = Path.GetFileName(filePath);
            Progress.Value = 0;
            // Math.Max keeps an empty file from dividing by zero; with 10,000 bytes, 2,500 sent
            // gives 25.
            var length = Math.Max(1, new FileInfo(filePath).Length);
            // Progress<T> reports on the synchronization context it was created on.
            var progress = new Progress<long>(bytes => Progress.Value = (int)(bytes * 100 / length));
            // An empty id is passed when none is stored yet.
            var velretraId = _settingStore.LoadVelretraId("");
            // The lambda takes the proxy choice from AutoProxyRetryer and picks the Teams or the
            // standard upload.
            var result = await new AutoProxyRetryer(_settingStore).InvokeAsync(useIeProxyConfig => isTeams
                ? _apiClient.UploadFileForTeams(filePath, velretraId, progress, useIeProxyConfig, CancellationToken.None)
                : _apiClient.UploadFileForStandard(filePath, velretraId, progress, useIeProxyConfig, CancellationToken.None));
            // A returned id replaces the stored one, so the next upload sends it.
            if (result.VelretraId != null)
            {
                _settingStore.StoreVelretraId(result.VelretraId);
            }

            // The extension is taken without its dot, e.g. "gif" for clip.gif.
            var url = new ImageUrl(result.VelretraUrl, result.Token, Path.GetExtension(filePath).TrimStart('.'), isTeams, result.TeamName);
            if (_settingStore.LoadCopyURLToClipboard() ?? DefaultSetting.CopyURLToClipboard)
            {
                await _shellService.SetClipboardText(url.UrlForClipboard);
            }
            // The browser also opens when the upload returned an id, even with the setting off.
            if ((_settingStore.LoadOpenBrowser() ?? DefaultSetting.OpenBrowser) || result.VelretraId != null)
            {
                _shellService.OpenUrlInBrowser(url.UrlForBrowser);
            }
        }
    }
}
