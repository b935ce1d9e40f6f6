/*
 * Shows an animated sound icon. Update takes the frame paths for an enabled state, one path for
 * the disabled state, and a SoundLevel. For Disabled or Unavailable it shows the single path; for
 * any other level it starts a DispatcherTimer that changes frame every 200 ms. Each tick picks the
 * next frame from the current and previous indices, so the animation bounces between the ends of
 * the list instead of wrapping. The paths, the level and both indices are shared between Update,
 * the tick handler and ShouldDisplayError.
 */
using Velretra.VelretraGIF.Model.Capture;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// サウンドコントロール用のViewModel
    /// </summary>
    public class SoundAnimatedIconControlViewModel : IDisposable
    {
        /// <summary>
        /// サウンドが有効の時のアイコンのパス
        /// </summary>
        private List<string> _iconPathsForSoundEnabled;

        /// <summary>
        /// サウンドが無効の時のアイコンのパス
        /// </summary>
        private string _iconPathForSoundDisabled;

        /// <summary>
        /// 現在表示するアイコンのパス
        /// </summary>
        public Reactive.Bindings.ReactiveProperty<string> CurrentIconPath { get; } = new Reactive.Bindings.ReactiveProperty<string>();

        /// <summary>
        /// サウンドアイコンのアニメーションインターバル
        /// </summary>
        private static readonly TimeSpan ImageChangeInterval = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// エラーが発生しているかどうか
        /// </summary>
        public Reactive.Bindings.ReactiveProperty<bool> IsErrorVisible { get; } = new Reactive.Bindings.ReactiveProperty<bool>();

        /// <summary>
        /// 最後に表示した有効アイコンのインデックス
        /// </summary>
        private int _lastEnabledImageIndex;

        /// <summary>
        /// 現在の表示されているアイコンのインデックス
        /// </summary>
        private int _currentEnabledImageIndex;

        /// <summary>
        /// インターバルスケジューラー
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer = new DispatcherTimer();

        /// <summary>
        /// 現在のサウンドレベル
        /// </summary>
        private SoundLevel _currentSoundLevel = SoundLevel.Disabled.Instance;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SoundAnimatedIconControlViewModel()
        {
            // Starts with no error shown; only an Unavailable level passed to Update turns it on.
            this.IsErrorVisible.Value = false;

            // インターバルスケジューラーを設定
            _timer.Interval = ImageChangeInterval;
            // The timer is only set up here and starts once Update gets an enabled level; a
            // DispatcherTimer raises Tick on the dispatcher of the thread that created it.
            _timer.Tick += _timer_Tick;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Stopping the timer ends all further frame changes.
            _timer.Stop();
        }

        /// <summary>
        /// サウンドの状態を更新する
        /// </summary>
        /// <param name="iconPathsForSoundEnabled"></param>
        /// <param name="iconPathForSoundDisabled"></param>
        /// <param name="soundLevel"></param>
        public void Update(List<string> iconPathsForSoundEnabled, string iconPathForSoundDisabled, SoundLevel soundLevel)
        {
            // インターバルスケジューラーを停止
            _timer.Stop();

            // Stored before the switch so ShouldDisplayError sees the latest level, even when a
            // static case returns early.
            _iconPathsForSoundEnabled = iconPathsForSoundEnabled;
            _iconPathForSoundDisabled = iconPathForSoundDisabled;
            _currentSoundLevel = soundLevel;

            // The timer was stopped above, so both static cases return with no animation running,
            // and only other levels reach the code after the switch.
            switch (soundLevel)
            {
                case SoundLevel.Disabled _:
                    // Both indices go back to 0, so the next enabled Update starts from the first
                    // frame.
                    _lastEnabledImageIndex = 0;
                    _currentEnabledImageIndex = 0;
                    this.CurrentIconPath.Value = iconPathForSoundDisabled;
                    this.IsErrorVisible.Value = false;
                    return;

                case SoundLevel.Unavailable _:
                    _lastEnabledImageIndex = 0;
                    _currentEnabledImageIndex = 0;
                    this.CurrentIconPath.Value = iconPathForSoundDisabled;
                    // Same static icon as Disabled but with the error shown; the Error of this
                    // level is what ShouldDisplayError returns.
                    this.IsErrorVisible.Value = true;
                    return;
            }

            // An enabled level keeps the indices from earlier updates, so switching between
            // enabled levels resumes from the current frame instead of restarting.
            this.CurrentIconPath.Value = iconPathsForSoundEnabled[this._currentEnabledImageIndex];
            this.IsErrorVisible.Value = false;

            // インターバルスケジューラーを開始
            _timer.Start();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // An Unavailable level never starts the timer, so only Disabled and a missing list
            // need guarding here; a single frame has nothing to animate.
            if (_currentSoundLevel is SoundLevel.Disabled || this._iconPathsForSoundEnabled == null || this._iconPathsForSoundEnabled.Count < 2)
            {
                return;
            }

            switch (this._currentSoundLevel)
            {
                // 低い場合はボリュームマックスにならないので最小値に寄せる
                case SoundLevel.Low _:
                    // Low only steps down toward frame 0 and then holds there: starting at 3, the
                    // ticks give 2, 1, 0, 0.
                    if (this._currentEnabledImageIndex != 0)
                    {
                        this._lastEnabledImageIndex = this._currentEnabledImageIndex;
                        this._currentEnabledImageIndex -= 1;
                    }
                    break;
                // Trace with four frames starting at index 0: 1, 2, 3, then 2, 1, 2, 3, 2 and so
                // on, so after the first step the index bounces between 1 and the last index.
                default:
                    // 最終リソースから逆再生
                    if (this._currentEnabledImageIndex >= this._iconPathsForSoundEnabled.Count - 1)
                    {
                        this._lastEnabledImageIndex = this._currentEnabledImageIndex;
                        this._currentEnabledImageIndex -= 1;
                    }
                    // 最小値0アクティブの場合、2を下回ることができないので再生方向を上にする
                    else if (this._currentEnabledImageIndex <= 1)
                    {
                        this._lastEnabledImageIndex = this._currentEnabledImageIndex;
                        this._currentEnabledImageIndex += 1;
                    }
                    // これから + として増える場合はインデックスを増やす
                    else if (this._currentEnabledImageIndex >= this._lastEnabledImageIndex)
                    {
                        this._lastEnabledImageIndex = this._currentEnabledImageIndex;
                        this._currentEnabledImageIndex += 1;
                    }
                    // それ以外は減らす
                    else
                    {
                        this._lastEnabledImageIndex = this._currentEnabledImageIndex;
                        this._currentEnabledImageIndex -= 1;
                    }
                    break;
            }
            // Runs after either branch, so a Low level resting at 0 assigns the same path again on
            // every tick.
            this.CurrentIconPath.Value = this._iconPathsForSoundEnabled[this._currentEnabledImageIndex];

        }

        /// <summary>
        /// Returns true and the Unavailable level's Error for that level; every other level gives
        /// false and null.
        /// </summary>
        public bool ShouldDisplayError(out Exception exception)
        {
            if (this._currentSoundLevel is SoundLevel.Unavailable unavailable)
            {
                exception = unavailable.Error;
                return true;
            }
            exception = null;
            return false;
        }
    }
}
