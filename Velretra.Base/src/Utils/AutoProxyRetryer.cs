/*
 * Runs an HTTP operation with a flag that chooses whether the system proxy configuration is used.
 * After a proxy-related or configuration failure it retries once with another flag. A successful
 * flag that differs from the stored one is saved for later runs.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;

namespace Velretra.Base.Utils;

public class AutoProxyRetryer
{
    private readonly ISettingStore _settingStore;

    public AutoProxyRetryer(ISettingStore settingStore)
    {
        _settingStore = settingStore;
    }

    /// <summary>
    /// HTTP 失敗(プロキシ系)が発生した時はプロキシ設定を変更してリトライする
    /// </summary>
    public async Task<TResult> InvokeAsync<TResult>(Func<bool, Task<TResult>> func)
    {
        // A missing stored value counts as true, so a first-try success with true writes nothing.
        var useIeProxyConfigStoreValue = _settingStore.LoadUseIeConfig() ?? true;
        var useIeProxyConfig = useIeProxyConfigStoreValue;
        var tryCount = 0;

        while (true)
        {
            tryCount++;
            try
            {
                var result = await func(useIeProxyConfig);

                // 成功した時は、設定を変更した場合は保存しておく
                if (useIeProxyConfig != useIeProxyConfigStoreValue)
                    _settingStore.StoreUseIeConfig(useIeProxyConfig);

                return result;
            }
            // プロキシのせいで失敗するエラー
            catch (Exception e) when (e is HttpRequestException or FailHttpStatusException)
            {
                // The second failure rethrows, so func runs at most twice. Example: stored false
                // fails with HttpRequestException, then true succeeds and true is stored. Other
                // exception types propagate at once.
                if (tryCount == 2) throw;

                // プロキシをトグルしてリトライする
                useIeProxyConfig = !useIeProxyConfig;
            }
            catch (ConfigurationException)
            {
                if (tryCount == 2) throw;

                // GyazoクライアントはビルドによってI/Eの設定を読めないことがあるので、
                // そのときはI/Eの設定を使わない
                useIeProxyConfig = false;
            }
        }
    }
}
