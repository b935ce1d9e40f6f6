/*
 * Implements a two-press cancel: the first press sets a Confirming state with a three-second
 * duration, and a second press while the value is still Confirming turns it into Requested. All
 * state lives in one TransientState, which Subscribe and Dispose simply pass through to.
 */
using System;
using System.Reactive.Concurrency;
using Velretra.VelretraGIF.UI.Common;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// キャンセルの確認を管理します。
    /// </summary>
    sealed class CancelConfirmation : IObservable<CancelInteraction>, IDisposable
    {
        /// <summary>
        /// Passed with the Confirming state; a second Press must come while the value is still
        /// Confirming for the cancel to be confirmed.
        /// </summary>
        public static readonly TimeSpan ConfirmationDuration = TimeSpan.FromSeconds(3);

        readonly TransientState<CancelInteraction> _state;

        /// <summary>
        /// <see cref="CancelConfirmation" /> のインスタンスを生成します。
        /// </summary>
        public CancelConfirmation(IScheduler scheduler = null)
        {
            _state = new TransientState<CancelInteraction>(CancelInteraction.Ready, scheduler);
        }

        /// <summary>
        /// キャンセル操作の現在の状態を取得します。
        /// </summary>
        public CancelInteraction Value => _state.Value;

        /// <summary>
        /// 現在の状態に適切なアクションを実施し、
        /// 操作がまだ確認中であるか、
        /// ユーザーがキャンセルを確認したかを知らせるメッセージをコンシューマーに展開します。
        /// </summary>
        /// <returns>
        /// キャンセルの確認があれば true。それ以外は false。
        /// </returns>
        public bool Press()
        {
            // まだ確認ダイアログを開いていない場合は開き、
            if (_state.Value != CancelInteraction.Confirming)
            {
                // Any state other than Confirming, including Requested, starts a fresh
                // confirmation, so a press after a confirmed cancel asks again rather than
                // returning true.
                _state.Set(CancelInteraction.Confirming, ConfirmationDuration);
                return false;
            }

            // 既に開いている場合は確認ダイアログを閉じ、
            _state.Set(CancelInteraction.Requested);
            return true;
        }

        /// <summary>
        /// ユーザーが応答する前に確認ダイアログを閉じます。
        /// </summary>
        public void DismissConfirmation()
        {
            // Guarded so dismissing never clears a Requested cancel; only a pending confirmation
            // is reset.
            if (_state.Value == CancelInteraction.Confirming)
                _state.Reset();
        }

        /// <summary>
        /// キャンセル操作の状態をデフォルトの状態に更新します。
        /// </summary>
        public void Reset()
        {
            _state.Reset();
        }

        public IDisposable Subscribe(IObserver<CancelInteraction> observer)
        {
            return _state.Subscribe(observer);
        }

        public void Dispose()
        {
            _state.Dispose();
        }
    }
}
