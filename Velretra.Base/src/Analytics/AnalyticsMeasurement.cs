/*
 * Offers a static entry point for analytics events. A process-wide client handles every send; it
 * discards hits until SetClient installs a real one. SendEvent turns category, action and the
 * optional label and value into protocol parameters and forwards them as an "event" hit. Swapping
 * the client and sending both take the same lock, so a send always uses one consistent client
 * reference.
 */
using System.Collections.Generic;
using Velretra.Base.Setting.Store;
using GoogleMeasurementProtocol;
using GoogleMeasurementProtocol.Parameters;
using GoogleMeasurementProtocol.Parameters.AppTracking;
using GoogleMeasurementProtocol.Parameters.CustomDimensions;
using GoogleMeasurementProtocol.Parameters.General;
using GoogleMeasurementProtocol.Parameters.Session;
using GoogleMeasurementProtocol.Parameters.SystemInfo;
using GoogleMeasurementProtocol.Requests;
using GoogleMeasurementProtocol.Parameters.User;
using GoogleMeasurementProtocol.Parameters.EventTracking;

namespace Velretra.Base.Analytics
{
    public static class AnalyticsMeasurement {
        /// <summary>
        /// Defaults to a client that ignores every hit, so sends before SetClient do nothing.
        /// </summary>
        private static IAnalyticsClient _client = new NullAnalyticsClient();
        private static object _lock = new object();

        public static void SetClient(IAnalyticsClient client) {
            lock (_lock) {
                _client = client;
            }
        }

        private static void Send(string hitType, IEnumerable<Parameter> parameters, AnalyticsAppInfo appInfoOverride) {
            lock (_lock) {
                _client.SendBackground(hitType, parameters, appInfoOverride);
            }
        }

        public static void SendEvent (string category, string action, string label = null, int? value = null, AnalyticsAppInfo appInfoOverride = null)
        {
            var parameters = new List<Parameter>()
                {
                    new EventCategory (category),
                    new EventAction (action),
                };

            // Label and value are added only when given; for example, SendEvent("a", "b") produces
            // just two parameters.
            if (label != null) {
                parameters.Add (new EventLabel (label));
            }
            if (value != null) {
                parameters.Add (new EventValue (value.Value));
            }

            Send("event", parameters, appInfoOverride);
        }
    }

    /// <summary>
    /// No-op client used until a real one is set; every hit is discarded.
    /// </summary>
    public class NullAnalyticsClient : IAnalyticsClient {
        public void SendBackground(string hitType, IEnumerable<Parameter> parameters = null, AnalyticsAppInfo appInfoOverride = null) {
        }
        public NullAnalyticsClient() {
        }
    }
}
