/*
 * Exposes three configuration strings read from a JSON resource embedded in this assembly. Each
 * property goes through GetVelretraConfig. It deserializes under a shared lock with strict member
 * matching and snake-case names.
 */
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Velretra.Base;

/// <summary>
/// Lazily loads the service keys from the embedded velretra_config.json once per process and serves
/// them from a cached object afterwards.
/// </summary>
public static class VelretraConfig
{
    public static string SentryDsn => GetVelretraConfig().SentryDsn;
    public static string AnalyticsMeasurementId => GetVelretraConfig().AnalyticsMeasurementId;
    public static string AnalyticsApiSecret => GetVelretraConfig().AnalyticsApiSecret;

    private static object _lock = new();
    private static VelretraConfigData _loadedConfig = null;

    private static VelretraConfigData GetVelretraConfig()
    {
        // Only one thread deserializes at a time. If loading throws, nothing is cached and the
        // next read tries again.
        lock (_lock)
        {
            if (_loadedConfig is not null) return _loadedConfig;

            var settings = new JsonSerializerSettings
            {
                //未定義のプロパティはエラーとする
                MissingMemberHandling = MissingMemberHandling.Error,
                //外部モジュールのクラスをリフレクションで使用する場合、
                //リネーム耐性があるように snake case でnamingするのがいいと
                //Firebase に書いてあった
                ContractResolver = new DefaultContractResolver()
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };
            // The name must match the manifest resource name exactly. A missing resource yields a
            // null stream, and StreamReader then throws ArgumentNullException.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("velretra_config.json"))
            using (var reader = new StreamReader(stream))
            {
                // Snake case maps a key such as analytics_api_secret to AnalyticsApiSecret, and a
                // key with no matching property throws.
                return _loadedConfig = JsonConvert.DeserializeObject<VelretraConfigData>(reader.ReadToEnd(), settings);
            }
        }
    }

    private class VelretraConfigData
    {
        public string SentryDsn { get; set; }
        public string AnalyticsMeasurementId { get; set; }
        public string AnalyticsApiSecret { get; set; }
    }
}
