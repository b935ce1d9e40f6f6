/*
 * Sends uploads and device lookups over HTTP through one of two long-lived HttpClient instances,
 * picked on each call by a proxy flag. Each public standard/teams pair calls a shared private
 * method that differs only by a flag. The flag picks the target URL and whether the accept-token
 * header is sent. Each upload builds a multipart form of text fields and file parts, and every
 * file part is read through a ProgressStream whose read events feed progress reporting. Any
 * non-success status raises FailHttpStatusException carrying the response body. Otherwise the
 * result comes from the body plus optional X-Velretra response headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Velretra.Data.Api;

public sealed class ApiClient(
    IHttpMessageHandlerFactory messageHandlerFactory,
    string velretraBaseUrl,
    string uploadApiUrlForStandard,
    string uploadApiUrlForTeams,
    string userAgent,
    string customCookie = "")
    : IApiClient, IDisposable
{
    private readonly string _velretraBaseUrl = velretraBaseUrl.EndsWith("/") ? velretraBaseUrl : velretraBaseUrl + "/";
    private readonly string _uploadApiUrlForStandard = uploadApiUrlForStandard;
    private readonly string _uploadApiUrlForTeams = uploadApiUrlForTeams;
    private readonly string _userAgent = userAgent;
    /// <summary>
    /// Both clients live as long as this object and are shared by all calls. Their handlers are
    /// requested with the first flag true here and false below, and with false as the second flag
    /// in both cases.
    /// </summary>
    private readonly HttpClient _proxyClient = CreateHttpClient(messageHandlerFactory.CreateHttpMessageHandler(true, false), userAgent, customCookie);
    private readonly HttpClient _nonProxyClient = CreateHttpClient(messageHandlerFactory.CreateHttpMessageHandler(false, false), userAgent, customCookie);
    /// <summary>
    /// Snake-case naming maps JSON keys such as "image_uri" or "pro_expiry" onto the PascalCase
    /// properties of the private response classes.
    /// </summary>
    private readonly JsonSerializerSettings _serializeSettings = new()
            { ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() } };

    /// <summary>
    /// Used as the timeout for every request on both clients, including the device lookup, not only
    /// uploads.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(600);

    private class UploadResponse
    {
        public string ImageUri { get; set; }
    }

    /// <summary>
    /// Intermediate shape of the device response: the expiry stays a raw string and the staff flag
    /// may be absent. FetchDeviceInfo converts both before building the public DeviceResult.
    /// </summary>
    private class DeviceResultTemp
    {
        public bool LongVideo { get; set; }
        public bool EnabledOcr { get; set; }
        public string ProExpiry { get; set; }
        public bool SignedUp { get; set; }
        public bool? IsStaff { get; set; }
    }

    public void Dispose()
    {
        // HttpClient built with the single-argument constructor also disposes its handler, so both
        // handlers are released here.
        _proxyClient.Dispose();
        _nonProxyClient.Dispose();
    }

    private static HttpClient CreateHttpClient(HttpMessageHandler messageHandler, string userAgent, string customCookie)
    {
        var httpClient = new HttpClient(messageHandler)
        {
            Timeout = UploadTimeout
        };

        httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
        // The default empty cookie skips this header entirely.
        if (!string.IsNullOrWhiteSpace(customCookie))
        {
            httpClient.DefaultRequestHeaders.Add("Cookie", customCookie);
        }

        return httpClient;
    }

    private HttpClient GetHttpClient(bool useIeProxyConfig)
    {
        return useIeProxyConfig ? _proxyClient : _nonProxyClient;
    }

    public Task<FileUploadResult> UploadMp4AsyncForStandard(
        Video video,
        bool isCameraUsed,
        bool reduceMicNoise,
        bool volumeNormalization,
        string velretraId,
        Dictionary<string, string> metaData,
        string launchOrigin,
        bool useIeProxyConfig,
        IProgress<VideoUploadProgress> progress,
        CancellationToken cancellationToken)
    {
        return UploadMp4Async(false, video, isCameraUsed, reduceMicNoise, volumeNormalization, velretraId, metaData, launchOrigin, useIeProxyConfig, progress, cancellationToken);
    }

    public Task<FileUploadResult> UploadMp4AsyncForTeams(
        Video video,
        bool isCameraUsed,
        bool reduceMicNoise,
        bool volumeNormalization,
        string velretraId,
        Dictionary<string, string> metaData,
        string launchOrigin,
        bool useIeProxyConfig,
        IProgress<VideoUploadProgress> progress,
        CancellationToken cancellationToken)
    {
        return UploadMp4Async(true, video, isCameraUsed, reduceMicNoise, volumeNormalization, velretraId, metaData, launchOrigin, useIeProxyConfig, progress, cancellationToken);
    }

    private async Task<FileUploadResult> UploadMp4Async(
        bool isTeams,
        Video video,
        bool isCameraUsed,
        bool reduceMicNoise,
        bool volumeNormalization,
        string velretraId,
        Dictionary<string, string> metaData,
        string launchOrigin,
        bool useIeProxyConfig,
        IProgress<VideoUploadProgress> progress,
        CancellationToken cancellationToken)
    {
        var httpClient = GetHttpClient(useIeProxyConfig);
            
        // Disposing the multipart content also disposes the nested StreamContent parts and the
        // file streams they wrap, once the request is done.
        using var contents = new MultipartFormDataContent();

        if (!isTeams)
        {
            // Teams uploads send no accept-token header.
            contents.Headers.Add("X-Velretra-Accept-Token", "required");
        }

        if (!string.IsNullOrWhiteSpace(launchOrigin))
        {
            contents.Headers.Add("X-Velretra-Launch-Origin", launchOrigin);
        }

        contents.Add(new StringContent(velretraId), "id");
        contents.Add(new StringContent(video.Width.ToString()), "width");
        contents.Add(new StringContent(video.Height.ToString()), "height");
        // Invariant culture keeps a "." decimal separator whatever the machine locale, so 1.5 is
        // sent as "1.5" and not "1,5".
        contents.Add(new StringContent(video.Scale.ToString(CultureInfo.InvariantCulture)), "scale");
        contents.Add(new StringContent(isCameraUsed ? "true" : "false"), "has_webcam");
        contents.Add(new StringContent(reduceMicNoise ? "true" : "false"), "reduce_mic_noise");
        contents.Add(new StringContent(volumeNormalization ? "true" : "false"), "normalize_volume");
        // The metadata dictionary is serialized with default Json.NET settings, not the snake-case
        // settings, so its keys are sent as given.
        contents.Add(new StringContent(JsonConvert.SerializeObject(metaData)), "metadata");

        // The total is the summed size of every file that will be attached, e.g. a 50,000,000-byte
        // video plus a 2,000,000-byte system audio file gives 52,000,000. The tracker gets this
        // total before any part is read.
        var totalBytesToSend = new FileInfo(video.FilePath).Length;
        if (video.SystemAudioFilePath != null)
        {
            totalBytesToSend += new FileInfo(video.SystemAudioFilePath).Length;
        }

        if (video.MicAudioFilePath != null)
        {
            totalBytesToSend += new FileInfo(video.MicAudioFilePath).Length;
        }

        using var progressTracker = new VideoUploadProgressTracker(progress, totalBytesToSend);
        // Each part reports under its own form-field name, so the tracker can tell the parts apart
        // while they share one total.
        var fileDataContent = CreateTrackedStreamContent(video.FilePath, "data", progressTracker);
        contents.Add(fileDataContent, "data", "filename.mp4");
        if (video.SystemAudioFilePath != null)
        {
            var systemAudioDataContent = CreateTrackedStreamContent(video.SystemAudioFilePath, "audio", progressTracker);
            contents.Add(systemAudioDataContent, "audio", Path.GetFileName(video.SystemAudioFilePath));
        }

        if (video.MicAudioFilePath != null)
        {
            var micAudioDataContent = CreateTrackedStreamContent(video.MicAudioFilePath, "mic_audio", progressTracker);
            contents.Add(micAudioDataContent, "mic_audio", Path.GetFileName(video.MicAudioFilePath));
        }

        var requestStartTime = DateTime.Now;
        var apiUrl = isTeams ? _uploadApiUrlForTeams : _uploadApiUrlForStandard;
        var res = await httpClient.PostAsync(apiUrl, contents, cancellationToken);
        // The body is read before the status check so a failing response's text can travel in the
        // exception.
        var resContent = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            throw new FailHttpStatusException(res.StatusCode, res.ReasonPhrase, resContent);
        }

        // This endpoint returns the resulting URL as the raw response body, not JSON.
        var velretraUrl = resContent;

        string velretraIdHeader = null;
        // Each of these headers is optional. A missing header leaves the field null, and for a
        // repeated header only the first value is kept.
        if (res.Headers.Contains("X-Velretra-Id"))
        {
            velretraIdHeader = res.Headers.GetValues("X-Velretra-Id").FirstOrDefault();
        }

        string sessionToken = null;
        if (res.Headers.Contains("X-Velretra-Session-Token"))
        {
            sessionToken = res.Headers.GetValues("X-Velretra-Session-Token").FirstOrDefault();
        }

        string teamName = null;
        if (res.Headers.Contains("X-Velretra-Team-Name"))
        {
            teamName = res.Headers.GetValues("X-Velretra-Team-Name").FirstOrDefault();
        }

        // Called only after the full response has been received and its headers read.
        progressTracker.ReportWaitingForResponse();

        var responseEndTime = DateTime.Now;
        Console.WriteLine($"UploadRequestTime = {responseEndTime - requestStartTime}");

        return new FileUploadResult
        {
            VelretraId = velretraIdHeader,
            Token = sessionToken,
            VelretraUrl = velretraUrl,
            TeamName = teamName
        };
    }

    private static StreamContent CreateTrackedStreamContent(string filePath, string partName, VideoUploadProgressTracker progressTracker)
    {
        // The StreamContent created below takes the stream. When the enclosing multipart content
        // is disposed, it is closed along with it.
        var fileStream = new ProgressStream(File.OpenRead(filePath));
        fileStream.BytesRead += (_, args) =>
        {
            // Each read reports the position within this file alone, tagged with the part name;
            // combining positions is left to the tracker.
            progressTracker.Report(partName, args.StreamPosition);
        };

        return new StreamContent(fileStream);
    }

    public Task<FileUploadResult> UploadFileForStandard(string filePath, string velretraId, IProgress<long> progress, bool useProxyConfig,
                                     CancellationToken cancellationToken)
    {
        return UploadFileAsync(filePath, velretraId, progress, useProxyConfig, cancellationToken, false);
    }

    public Task<FileUploadResult> UploadFileForTeams(string filePath, string velretraId, IProgress<long> progress, bool useProxyConfig,
                                 CancellationToken cancellationToken)
    {
        return UploadFileAsync(filePath, velretraId, progress, useProxyConfig, cancellationToken, true);
    }

    private async Task<FileUploadResult> UploadFileAsync(string filePath, string velretraId, IProgress<long> progress, bool useProxyConfig,
                                     CancellationToken cancellationToken, bool isTeams)
    {

        var httpClient = GetHttpClient(useProxyConfig);

        using var contents = new MultipartFormDataContent();
        if (!isTeams)
        {
            contents.Headers.Add("X-Velretra-Accept-Token", "required");
        }

        contents.Add(new StringContent(velretraId), "id");
        // Progress here is the byte position in the single file being sent.
        var fileStream = new ProgressStream(File.OpenRead(filePath));
        fileStream.BytesRead += (sender, args) =>
        {
            progress.Report(args.StreamPosition);
        };

        // The file name is percent-escaped before it goes into the part's disposition, e.g. "my
        // file.png" is sent as "my%20file.png".
        contents.Add(new StreamContent(fileStream), "data", Uri.EscapeDataString(Path.GetFileName(filePath)));

        // Standard uploads go to "<base>/files" and teams uploads to "<base>/teams/files".
        var apiUrl = _velretraBaseUrl + "files";
        if (isTeams)
        {
            apiUrl = _velretraBaseUrl + "teams/files";
        }
        var res = await httpClient.PostAsync(apiUrl, contents, cancellationToken);
        var resContent = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            throw new FailHttpStatusException(res.StatusCode, res.ReasonPhrase, resContent);
        }

        // Unlike the video endpoint, this one returns JSON, and the URL is read from its
        // "image_uri" key.
        var ret = JsonConvert.DeserializeObject<UploadResponse>(resContent, _serializeSettings);
        var velretraUrl = ret.ImageUri;

        string velretraIdHeader = null;
        if (res.Headers.Contains("X-Velretra-Id"))
        {
            velretraIdHeader = res.Headers.GetValues("X-Velretra-Id").FirstOrDefault();
        }

        string sessionToken = null;
        if (res.Headers.Contains("X-Velretra-Session-Token"))
        {
            sessionToken = res.Headers.GetValues("X-Velretra-Session-Token").FirstOrDefault();
        }

        return new FileUploadResult
        {
            VelretraId = velretraIdHeader,
            Token = sessionToken,
            VelretraUrl = velretraUrl
        };
    }

    public async Task<DeviceResult> FetchDeviceInfo(string velretraId, bool useIeProxyConfig)
    {
        // A blank id throws before any request is made, since it would produce the path
        // "devices/".
        if (string.IsNullOrWhiteSpace(velretraId))
        {
            throw new ArgumentException("velretraId is null or white space");
        }

        var res = await GetHttpClient(useIeProxyConfig).GetAsync(_velretraBaseUrl + $"devices/{velretraId}");
        var resContent = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            throw new FailHttpStatusException(res.StatusCode, res.ReasonPhrase, resContent);
        }

        var ret = JsonConvert.DeserializeObject<DeviceResultTemp>(resContent, _serializeSettings);
        DateTime? proExpiresAt = null;
        if (ret.ProExpiry != null)
        {
            // An expiry string that cannot be parsed is logged and left null instead of failing
            // the whole lookup.
            try
            {
                // Invariant culture makes the result independent of the local date format.
                proExpiresAt = DateTime.Parse(ret.ProExpiry, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to parse ExpiredAt : " + ex.Message);
            }
        }

        return new DeviceResult
        {
            LongVideo = ret.LongVideo,
            IsOcrEnabled = ret.EnabledOcr,
            ProExpiresAt = proExpiresAt,
            IsSignedUp = ret.SignedUp,
            IsStaff = ret.IsStaff ?? false
        };
    }
}
