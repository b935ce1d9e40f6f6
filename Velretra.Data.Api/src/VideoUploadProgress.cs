using System;

namespace Velretra.Data.Api
{
    /// <summary>
    /// 動画アップロードの進捗を表します。
    /// </summary>
    public abstract record VideoUploadProgress
    {
        /// <summary>
        /// A private constructor limits derivation to Sending and WaitingForResponse, so these are
        /// the only two progress states.
        /// </summary>
        private VideoUploadProgress()
        {
        }

        /// <summary>
        /// 現在の送信進捗を表します。
        /// </summary>
        /// <param name="TransferredBytes">送信済み bytes。</param>
        /// <param name="TotalBytes">送信対象の全 bytes。</param>
        /// <param name="Rate">上り転送速度。</param>
        public sealed record Sending(long TransferredBytes, long TotalBytes, UploadTransferRate Rate) : VideoUploadProgress;

        /// <summary>
        /// ボディ送信は完了し、レスポンスを待っている状態を表します。
        /// </summary>
        /// <param name="TotalBytes">送信対象の全 bytes。</param>
        /// <param name="TransferDuration">送信開始からレスポンス待ち開始時点までの経過時間。</param>
        public sealed record WaitingForResponse(long TotalBytes, TimeSpan TransferDuration) : VideoUploadProgress;
    }
}
