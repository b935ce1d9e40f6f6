/*
 * Reruns NotificationScheduler.ShowDueNotifications with the latest notice list and capture count
 * whenever either one changes. It also reruns it once an hour, from a loop that the first
 * ReplaceNotifications starts. CloseAsync cancels the shared token, which stops both the loop and
 * any later check, then waits for the loop to end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velretra.GyStation.Model.CaptureHistory;
using Velretra.GyStation.UI.App.Notification.Definitions;

namespace Velretra.GyStation.UI.App.Notification
{
    /// <summary>
    /// Runs the scheduler over the current notices: when they are replaced, when the history
    /// changes and every hour (for the notices that wait on time), until closed.
    /// </summary>
    public class NotificationSchedulerController
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        private readonly NotificationScheduler _scheduler;
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        /// <summary>
        /// Empty until ReplaceNotifications is called, so history updates before then show nothing.
        /// </summary>
        private IReadOnlyList<NotificationDefinition> _definitions = new NotificationDefinition[0];
        private int _captureCount;
        private Task _checking;

        public NotificationSchedulerController(NotificationScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        public void ReplaceNotifications(IReadOnlyList<NotificationDefinition> definitions)
        {
            _definitions = definitions;
            Check();
            // Only the first call starts the hourly loop; later replacements reuse it.
            _checking = _checking ?? CheckEveryHour();
        }

        public Task HandleNewHistories(List<CaptureHistory> histories)
        {
            // Only the number of histories matters to the scheduler's conditions.
            _captureCount = histories.Count;
            Check();
            return Task.CompletedTask;
        }

        public async Task CloseAsync()
        {
            _closing.Cancel();
            if (_checking != null)
            {
                // The loop catches its own cancellation, so this await completes normally.
                await _checking;
            }
        }

        private async Task CheckEveryHour()
        {
            try
            {
                while (true)
                {
                    // The delay comes before the check, so the first timed check runs one hour
                    // after the loop starts; cancelling makes the delay throw, which ends the
                    // loop.
                    await Task.Delay(CheckInterval, _closing.Token);
                    Check();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void Check()
        {
            // This guard also stops checks that HandleNewHistories or ReplaceNotifications request
            // after close.
            if (!_closing.IsCancellationRequested)
            {
                _scheduler.ShowDueNotifications(_definitions, _captureCount);
            }
        }
    }
}
