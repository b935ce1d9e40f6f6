using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// Describes what was captured, under the keys "app", "title" and "url"; sent with the upload.
/// </summary>
public interface IMetadataService
{
    Task<Dictionary<string, string>> GetMetadataAsync(CaptureArea area);

    Task<Dictionary<string, string>> GetForegroundWindowMetadata();
}
