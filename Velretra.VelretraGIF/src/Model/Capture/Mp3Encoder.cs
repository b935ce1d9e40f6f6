/*
 * Converts an audio file to MP3 by running the LAME command-line encoder, found next to the
 * application's assembly, at the given bit rate, and waits for it to exit. A missing executable or
 * a non-zero exit code is reported as an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.Base.Exceptions;
using Velretra.Base.Utils;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class Mp3Encoder : IAudioEncoder
    {
        private readonly IPathProvider _pathProvider;

        public Mp3Encoder(IPathProvider pathProvider)
        {
            _pathProvider = pathProvider;
        }

        public async Task Encode(string inputFilePath, string outputFilePath, int bitRate, CancellationToken cancellationToken)
        {
            string lameExePath = Path.Combine(_pathProvider.GetAssemblyContainingDirectory(), "lame.exe");
            if (!File.Exists(lameExePath))
            {
                throw new RequiredFileNotFoundException(lameExePath);
            }

            using var p = new Process();
            p.StartInfo.FileName = lameExePath;
            // Both paths are quoted so that spaces in them survive, and the bit rate is passed as
            // LAME's -b option.
            p.StartInfo.Arguments = $"-b {bitRate} \"{inputFilePath}\" \"{outputFilePath}\"";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
            // If cancellation is requested, the wait ends with an OperationCanceledException and
            // the exit code is not checked.
            await p.WaitForExitAsync(cancellationToken: cancellationToken);

            if (p.ExitCode != 0)
            {
                throw new Exception($"LAME exit with non-zero exit code. exit code = {p.ExitCode}");
            }
        }
    }
}
