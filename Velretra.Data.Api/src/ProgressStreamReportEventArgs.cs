using System;

namespace Velretra.Data.Api
{
    /// <summary>
    /// Carries the position a ProgressStream has reached after a read.
    /// </summary>
    public class ProgressStreamReportEventArgs : EventArgs
    {
        public ProgressStreamReportEventArgs(long streamPosition)
        {
            StreamPosition = streamPosition;
        }

        public long StreamPosition { get; }
    }
}
