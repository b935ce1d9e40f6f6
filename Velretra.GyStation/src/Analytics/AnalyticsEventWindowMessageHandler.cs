using System;
using Newtonsoft.Json;
using Velretra.Analytics;

namespace Velretra.GyStation.Analytics
{
    /// <summary>
    /// Sends the analytics event another program passes in an AnalyticsSendEvent window message,
    /// written as a PendingAnalyticsEvent in JSON.
    /// </summary>
    public class AnalyticsEventWindowMessageHandler
    {
        private readonly IAnalyticsSender _analyticsSender;

        public AnalyticsEventWindowMessageHandler(IAnalyticsSender analyticsSender)
        {
            _analyticsSender = analyticsSender;
        }

        public void HandleEventMessage(string data)
        {
            PendingAnalyticsEvent analyticsEvent;
            try
            {
                analyticsEvent = JsonConvert.DeserializeObject<PendingAnalyticsEvent>(data ?? "");
            }
            catch (JsonException)
            {
                // A malformed message is dropped, so it cannot stop the resident program.
                return;
            }
            if (string.IsNullOrEmpty(analyticsEvent?.EventName))
            {
                return;
            }
            _analyticsSender.SendEvent(analyticsEvent.EventName, analyticsEvent.Parameters);
        }
    }
}
