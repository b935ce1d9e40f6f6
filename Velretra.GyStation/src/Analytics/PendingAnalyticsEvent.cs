using System.Collections.Generic;

namespace Velretra.GyStation.Analytics
{
    /// <summary>
    /// An analytics event to send once the user acts, e.g. clicks a notification; it travels as
    /// JSON in the notification's click URL.
    /// </summary>
    public class PendingAnalyticsEvent
    {
        public string EventName { get; set; }

        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }
}
