/*
 * Picks a camera preview format whose pixel subtype appears in a fixed list of convertible
 * subtypes. An initially selected format that already qualifies is kept as is. Otherwise the
 * available formats are filtered to convertible subtypes and ranked by the subtype's position in
 * that list, then by pixel-count distance from the initial format, then by frame-rate distance.
 * The top-ranked format is returned, or null when none qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    internal static class CameraPreviewFormatSelector
    {
        internal static CameraPreviewFormat Select(CameraPreviewFormat initiallySelectedPreviewFormat, IEnumerable<CameraPreviewFormat> availableFormats)
        {
            if (IsConvertible(initiallySelectedPreviewFormat))
            {
                return initiallySelectedPreviewFormat;
            }

            return availableFormats
                .Where(format => GetConvertibleSubtypePriority(format.Subtype) >= 0)
                .OrderBy(format => GetConvertibleSubtypePriority(format.Subtype))
                .ThenBy(format => GetResolutionDistance(format, initiallySelectedPreviewFormat))
                .ThenBy(format => GetFrameRateDistance(format, initiallySelectedPreviewFormat))
                .FirstOrDefault();
        }

        private static bool IsConvertible(CameraPreviewFormat format)
        {
            return GetConvertibleSubtypePriority(format.Subtype) >= 0;
        }

        /// <summary>
        /// Case-insensitive index into ConvertiblePreviewSubtypes, so a lower value is preferred
        /// and -1 means not convertible.
        /// </summary>
        private static int GetConvertibleSubtypePriority(string subtype)
        {
            return Array.FindIndex(ConvertiblePreviewSubtypes, candidate => string.Equals(candidate, subtype, StringComparison.OrdinalIgnoreCase));
        }

        private static long GetResolutionDistance(
            CameraPreviewFormat format,
            CameraPreviewFormat initiallySelectedPreviewFormat)
        {
            // Widening to long before multiplying stops the uint product from overflowing;
            // 1920x1080 against 1280x720 gives 2073600 - 921600 = 1152000.
            var resolution = (long)format.Width * format.Height;
            var selectedResolution = (long)initiallySelectedPreviewFormat.Width * initiallySelectedPreviewFormat.Height;
            return Math.Abs(resolution - selectedResolution);
        }

        private static double GetFrameRateDistance(
            CameraPreviewFormat format,
            CameraPreviewFormat initiallySelectedPreviewFormat)
        {
            return Math.Abs(GetFrameRate(format) - GetFrameRate(initiallySelectedPreviewFormat));
        }

        private static double GetFrameRate(CameraPreviewFormat format)
        {
            // A zero denominator yields a rate of 0 instead of a division by zero; 30000/1001
            // gives about 29.97.
            return format.FrameRateDenominator == 0
                ? 0
                : (double)format.FrameRateNumerator / format.FrameRateDenominator;
        }

        /// <summary>
        /// Order matters, since earlier entries win the first ranking key in Select.
        /// </summary>
        private static readonly string[] ConvertiblePreviewSubtypes =
        {
            Windows.Media.MediaProperties.MediaEncodingSubtypes.Rgb32,
            Windows.Media.MediaProperties.MediaEncodingSubtypes.Rgb24,
            Windows.Media.MediaProperties.MediaEncodingSubtypes.Yuy2,
            Windows.Media.MediaProperties.MediaEncodingSubtypes.Nv12,
            "UYVY",
            "I420",
            Windows.Media.MediaProperties.MediaEncodingSubtypes.Iyuv,
            Windows.Media.MediaProperties.MediaEncodingSubtypes.Yv12,
            "YVYU"
        };
    }
}
