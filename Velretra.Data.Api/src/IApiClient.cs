/*
 * Declares the upload and lookup calls. Two MP4 uploads and two plain-file uploads each come in
 * Standard and Teams variants with identical signatures, and a device-info fetch sits beside them.
 * Video uploads report typed VideoUploadProgress states, while file uploads report bare long
 * values. Every upload takes a CancellationToken and yields a FileUploadResult.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velretra.Data.Api
{
    public interface IApiClient
    {
        /// <summary>
        /// Besides the video, the call takes audio-processing switches, a metadata dictionary, a
        /// launch origin and a velretraId.
        /// </summary>
        Task<FileUploadResult> UploadMp4AsyncForStandard(Video video, bool isCameraUsed, bool reduceMicNoise, bool volumeNormalization, string velretraId, Dictionary<string, string> metaData, string launchOrigin, bool useIeProxyConfig, System.IProgress<VideoUploadProgress> progress, System.Threading.CancellationToken cancellationToken);

        Task<FileUploadResult> UploadMp4AsyncForTeams(Video video, bool isCameraUsed, bool reduceMicNoise, bool volumeNormalization, string velretraId, Dictionary<string, string> metaData, string launchOrigin, bool useIeProxyConfig, System.IProgress<VideoUploadProgress> progress, System.Threading.CancellationToken cancellationToken);

        Task<FileUploadResult> UploadFileForStandard(string filePath, string velretraId, System.IProgress<long> progress, bool useProxyConfig, System.Threading.CancellationToken cancellationToken);

        Task<FileUploadResult> UploadFileForTeams(string filePath, string velretraId, System.IProgress<long> progress, bool useProxyConfig, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Returns the device and account flags for the given velretraId.
        /// </summary>
        Task<DeviceResult> FetchDeviceInfo(string velretraId, bool useIeProxyConfig);
    }
}
