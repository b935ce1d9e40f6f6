namespace Velretra.Data.Api
{
    /// <summary>
    /// アップロード転送速度を表します。
    /// </summary>
    public abstract record UploadTransferRate
    {
        /// <summary>
        /// A private constructor means only the nested Unavailable and Measured records can derive,
        /// so callers can switch over exactly these two cases.
        /// </summary>
        private UploadTransferRate()
        {
        }

        /// <summary>
        /// 転送速度が未計測であることを表します。
        /// </summary>
        public sealed record Unavailable : UploadTransferRate;

        /// <summary>
        /// 上り転送速度を bytes/sec で表します。
        /// </summary>
        public sealed record Measured(double BytesPerSecond) : UploadTransferRate;
    }
}
