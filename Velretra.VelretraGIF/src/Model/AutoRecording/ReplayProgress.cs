using System;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    /// <summary>
    /// Joins the percentages of the three steps after a replay recording into one overall
    /// percentage, each step weighted by its usual share of the time.
    /// </summary>
    public class ReplayProgress
    {
        private static readonly int[] Weights = { 10, 50, 40 };

        private readonly Action<int> _onOverallPercent;
        private readonly int[] _percents = new int[Weights.Length];

        public IProgress<int> FinalizingProgress { get; }
        public IProgress<int> EncodeProgress { get; }
        public IProgress<int> UploadProgress { get; }

        public ReplayProgress(Action<int> onOverallPercent)
        {
            _onOverallPercent = onOverallPercent;
            FinalizingProgress = new Step(this, 0);
            EncodeProgress = new Step(this, 1);
            UploadProgress = new Step(this, 2);
        }

        private void Report(int step, int percent)
        {
            int overall;
            lock (_percents)
            {
                _percents[step] = Math.Max(0, Math.Min(100, percent));
                overall = 0;
                for (var i = 0; i < Weights.Length; i++) overall += Weights[i] * _percents[i];
            }
            _onOverallPercent(overall / 100);
        }

        /// <summary>
        /// Reports at once, on the reporting thread.
        /// </summary>
        private sealed class Step(ReplayProgress owner, int index) : IProgress<int>
        {
            public void Report(int value) => owner.Report(index, value);
        }
    }
}
