/*
 * Holds a value that can be changed for a while and then reverts on its own. Set writes a value
 * and, given a duration, schedules Reset on the scheduler; Reset restores the constructor's
 * default. Observers subscribe straight to the underlying ReactiveProperty.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Reactive.Bindings;

namespace Velretra.VelretraGIF.UI.Common {
	// NOTE: 一定時間だけ別の値を出し、その後デフォルトの値に戻す処理を自動化するクラス。
	/// <summary>
	/// 一時的に値を変える(しかも一定時間経過すると自動的に戻る)処理を統一するヘルパー
	/// </summary>
	/// <typeparam name="TValue"></typeparam>
	internal sealed class TransientState<TValue> : IObservable<TValue>, IDisposable {
		private readonly ReactiveProperty<TValue> _value;
		private readonly TValue _defaultValue;
		private readonly IScheduler _scheduler;
		public TValue Value => _value.Value;

		/// <summary>
		/// Assigning a new disposable disposes the old one, so each Set or Reset cancels any revert
		/// still pending from an earlier Set.
		/// </summary>
		private readonly SerialDisposable _revert = new SerialDisposable();

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="defaultValue">初期値。Resetで戻るのはこの値</param>
		public TransientState(TValue defaultValue, IScheduler scheduler = null) {
			_defaultValue = defaultValue;
			// Without a scheduler the automatic Reset runs on Scheduler.Default's thread, not the
			// caller's.
			_scheduler = scheduler ?? Scheduler.Default;
			_value = new ReactiveProperty<TValue>(
				defaultValue,
				mode: ReactivePropertyMode.Default
			);
		}

		/// <summary>
		/// TValueの値を変更し、指定時間後に戻す
		/// </summary>
		/// <param name="value"></param>
		/// <param name="duration">nullなら値が戻らない</param>
		public void Set(TValue value, TimeSpan? duration = default) {
			_value.Value = value;
			// For example, Set(x, 2 s) and then Set(y) within those 2 s cancels the first revert,
			// so y stays until the next Reset.
			_revert.Disposable = duration switch {
				{ } d => Observable.Timer(d, _scheduler).Subscribe(_ => Reset()),
				null => Disposable.Empty
			};
		}

		/// <summary>
		/// 初期値に戻す
		/// </summary>
		public void Reset() {
			_revert.Disposable = Disposable.Empty;
			_value.Value = _defaultValue;
		}

		public IDisposable Subscribe(IObserver<TValue> observer) => _value.Subscribe(observer);

		public void Dispose() {
			_revert.Dispose();
			_value.Dispose();
		}
	}
}
