// Replacement for the GoogleMeasurementProtocol package (not served here): builds a
// Measurement Protocol hit and posts it as a form to the collect endpoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GoogleMeasurementProtocol.Parameters;
using GoogleMeasurementProtocol.Parameters.User;
using GoogleMeasurementProtocol.Requests;

namespace GoogleMeasurementProtocol
{
    public class GoogleAnalyticsRequestFactory
    {
        /// <summary>
        /// Where hits are posted; a setting so that a test or a proxy can point it elsewhere.
        /// </summary>
        public static Uri CollectEndpoint { get; set; } = new Uri("https://www.google-analytics.com/collect");

        private readonly string _trackingId;

        public GoogleAnalyticsRequestFactory(string trackingId)
        {
            _trackingId = trackingId;
        }

        public IGoogleAnalyticsRequest CreateRequest(string hitType, IEnumerable<Parameter> parameters)
        {
            return new PostRequest(CollectEndpoint, _trackingId, hitType, parameters.ToList());
        }
    }
}

namespace GoogleMeasurementProtocol.Requests
{
    public interface IGoogleAnalyticsRequest
    {
        Task PostAsync(ClientId clientId);
    }

    internal class PostRequest : IGoogleAnalyticsRequest
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly Uri _endpoint;
        private readonly string _trackingId;
        private readonly string _hitType;
        private readonly List<Parameter> _parameters;

        internal PostRequest(Uri endpoint, string trackingId, string hitType, List<Parameter> parameters)
        {
            _endpoint = endpoint;
            _trackingId = trackingId;
            _hitType = hitType;
            _parameters = parameters;
        }

        /// <summary>
        /// Sends protocol version, tracking id, hit type, client id and each parameter by its name.
        /// </summary>
        public async Task PostAsync(ClientId clientId)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("v", "1"),
                new KeyValuePair<string, string>("tid", _trackingId),
                new KeyValuePair<string, string>("t", _hitType),
            };
            fields.AddRange(_parameters.Prepend(clientId).Select(p => new KeyValuePair<string, string>(p.Name, p.Value)));
            using (var response = await Client.PostAsync(_endpoint, new FormUrlEncodedContent(fields)).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
