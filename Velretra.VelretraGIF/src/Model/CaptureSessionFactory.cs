/*
 * Builds capture sessions by handing the same injected services to each new CaptureSession, plus
 * per-call pieces: a fresh encoder from the video encoder factory and a feature service created
 * for the Teams flag.
 */
using System;
using Velretra.Base;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.Error;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

namespace Velretra.VelretraGIF.Model;

public class CaptureSessionFactory(
    ISettingStore settingStore,
    IPathProvider pathProvider,
    IScreenCapturer screenCapturer,
    Func<IVideoEncoder> videoEncoderFactory,
    IAudioEncoder audioEncoder,
    IApiClient apiClient,
    IMetadataService metadataService,
    AccountFeatureServiceFactory accountFeatureServiceFactory,
    IErrorCollectService errorCollectService,
    CaptureHistorySender captureHistorySender)
{
    /// <summary>
    /// Recorders are passed as delegates, so the session itself decides when, and how often, a
    /// recorder is actually constructed.
    /// </summary>
    public ICaptureSession Create(bool isTeams) => new CaptureSession(
        settingStore,
        pathProvider,
        () => new ScreenRecorder(screenCapturer, new MotionJpegWriter(pathProvider)),
        () => new HardwareEncodingScreenRecorder(settingStore, pathProvider),
        videoEncoderFactory(),
        audioEncoder,
        apiClient,
        metadataService,
        accountFeatureServiceFactory.Create(isTeams),
        errorCollectService,
        captureHistorySender,
        isTeams);
}
