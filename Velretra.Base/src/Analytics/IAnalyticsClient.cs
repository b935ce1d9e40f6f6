/*
 * Defines sending one hit of a given type without waiting. The optional parameters are extra, and
 * the override replaces the client's default app info.
 */
using System.Collections.Generic;
using Velretra.Base.Setting.Store;
using GoogleMeasurementProtocol.Parameters;

namespace Velretra.Base.Analytics
{
    public interface IAnalyticsClient {
        void SendBackground(string hitType, IEnumerable<Parameter> parameters = null, AnalyticsAppInfo appInfoOverride = null);
    }
}
