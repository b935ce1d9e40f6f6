using System;

namespace Velretra.Data.Api
{
    /// <summary>
    /// A recorded video to upload; an audio path is null when that track was not recorded.
    /// </summary>
    public class Video
    {
        public string FilePath { get; set; }

        public string SystemAudioFilePath { get; set; }

        public string MicAudioFilePath { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public double Scale { get; set; }

        public TimeSpan Duration { get; set; }
    }
}
