using System;

namespace Velretra.VelretraGIF.Model;

public static class GifConstants
{
    /// <summary>
    /// Added on top of each recording limit, so the user gets the whole limit before the cutoff.
    /// </summary>
    public static readonly TimeSpan ExtraRecordingDuratoin = TimeSpan.FromSeconds(1);
}
