using System;
using System.Collections.Generic;

namespace Velretra.GyStation.UI.App.Notification.Definitions
{
    /// <summary>
    /// A notice the scheduler shows once both conditions hold: the time since the first
    /// installation and the number of captures in the history.
    /// </summary>
    public class NotificationDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }
        public TimeSpan SinceInstallation { get; set; }
        public int MinCaptureCount { get; set; }

        /// <summary>
        /// Sent to the analytics service when the notice is shown.
        /// </summary>
        public string AnalyticsEventName { get; set; }
    }

    public static class NotificationDefinitions
    {
        /// <summary>
        /// The notices the resident program schedules; the program has none of its own yet.
        /// </summary>
        public static IReadOnlyList<NotificationDefinition> AllNotifications { get; } = new NotificationDefinition[0];
    }
}
