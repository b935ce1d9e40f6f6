using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Velretra.Base;
using Velretra.Base.Setting.Store;

namespace Velretra.Analytics
{
    /// <summary>
    /// Posts events to the analytics service in the measurement protocol's JSON form, under the
    /// stored client id; failures never reach the caller.
    /// </summary>
    public class AnalyticsSender : IAnalyticsSender
    {
        /// <summary>
        /// Where events are posted; a setting so that a test or a proxy can point it elsewhere.
        /// </summary>
        public static Uri Endpoint { get; set; } = new Uri("https://www.google-analytics.com/mp/collect");

        private static readonly HttpClient Client = new HttpClient();

        private readonly string _clientId;

        public AnalyticsSender(ISettingStore settingStore)
        {
            // Created once and stored, as the other programs' analytics do, so every run counts as
            // the same anonymous user.
            _clientId = settingStore.LoadGoogleAnalyticsClientId(null);
            if (string.IsNullOrWhiteSpace(_clientId))
            {
                _clientId = Guid.NewGuid().ToString();
                settingStore.StoreGoogleAnalyticsClientId(_clientId);
            }
        }

        public async void SendEvent(string eventName, Dictionary<string, object> parameters)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new
                {
                    client_id = _clientId,
                    events = new[] { new { name = eventName, @params = parameters ?? new Dictionary<string, object>() } }
                });
                var url = $"{Endpoint}?measurement_id={Uri.EscapeDataString(VelretraConfig.AnalyticsMeasurementId)}&api_secret={Uri.EscapeDataString(VelretraConfig.AnalyticsApiSecret)}";
                using (var response = await Client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
