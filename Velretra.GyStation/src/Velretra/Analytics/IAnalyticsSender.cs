/*
 * Contract for sending one named analytics event with parameters.
 */
using System.Collections.Generic;

namespace Velretra.Analytics
{
    public interface IAnalyticsSender
    {
        void SendEvent(string eventName, Dictionary<string, object> parameters);
    }
}
