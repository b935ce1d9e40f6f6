using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

public interface IAudioEncoder
{
    /// <summary>
    /// The bit rate is in kbps.
    /// </summary>
    Task Encode(string inputFilePath, string outputFilePath, int bitRate, CancellationToken cancellationToken);
}
