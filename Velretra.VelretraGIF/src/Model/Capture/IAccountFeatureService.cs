using System;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// What the account's plan allows.
/// </summary>
public interface IAccountFeatureService
{
    Task StartFetchingContractInfoIfNeeded();

    /// <summary>
    /// The plan's limit with GifConstants.ExtraRecordingDuratoin added.
    /// </summary>
    TimeSpan GetMaxRecordingTime();

    bool IsFileURLClipboardFormatAvailable();
}
