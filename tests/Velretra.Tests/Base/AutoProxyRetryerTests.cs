/*
 * Tests that AutoProxyRetryer runs an operation with a proxy choice and, if it fails with an HTTP
 * request error, a failing status or a configuration error, runs it once more with the opposite
 * choice. The choice that worked is kept in the store's UseIeConfig setting, and it decides where
 * the next retryer starts.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Velretra.Base.Exceptions;
using Velretra.Base.Setting.Store;
using Velretra.Base.Utils;
using Xunit;

namespace Velretra.Tests.Base;

public class AutoProxyRetryerTests : RegistryScope
{
    [Fact]
    public async Task RetriesWithTheOtherProxyChoiceAndKeepsTheOneThatWorked()
    {
        var store = new SettingStore();
        var tries = new List<bool>();

        var result = await new AutoProxyRetryer(store).InvokeAsync(useProxy =>
        {
            tries.Add(useProxy);
            if (tries.Count == 1) throw new HttpRequestException("proxy refused");
            return Task.FromResult("ok");
        });

        Assert.Equal("ok", result);
        // A fresh store starts with the proxy. That try fails, the direct try succeeds, and false
        // is kept.
        Assert.Equal(new[] { true, false }, tries);
        Assert.False(store.LoadUseIeConfig());

        tries.Clear();
        await Assert.ThrowsAsync<FailHttpStatusException>(() => new AutoProxyRetryer(store).InvokeAsync<string>(useProxy =>
        {
            tries.Add(useProxy);
            throw new FailHttpStatusException(HttpStatusCode.BadGateway, "Bad Gateway", "");
        }));
        // Now the retryer starts from the kept false. Both choices fail with 502, so the error
        // comes out and the setting stays false.
        Assert.Equal(new[] { false, true }, tries);
        Assert.False(store.LoadUseIeConfig());
    }

    [Fact]
    public async Task ConfigurationErrorRetriesWithoutProxy()
    {
        var store = new SettingStore();
        store.StoreUseIeConfig(true);
        var tries = new List<bool>();

        await new AutoProxyRetryer(store).InvokeAsync(useProxy =>
        {
            tries.Add(useProxy);
            // A proxy configuration that cannot be read counts as a failure, so the retryer goes
            // on without the proxy and stores that choice.
            if (useProxy) throw new ConfigurationErrorsException("no IE settings");
            return Task.FromResult(0);
        });

        Assert.Equal(new[] { true, false }, tries);
        Assert.False(store.LoadUseIeConfig());
    }
}
