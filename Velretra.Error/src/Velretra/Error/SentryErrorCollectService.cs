/*
 * Sends exceptions, messages and breadcrumbs to Sentry through a SharpRaven client. The
 * constructor wires that client with the packet factory that blanks the server name and with the
 * device-ID user factory backed by the setting store.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using SharpRaven;
using SharpRaven.Data;
using Velretra.Base.Setting.Store;

namespace Velretra.Error
{
    public class SentryErrorCollectService : IErrorCollectService
    {
        private readonly IRavenClient _ravenClient;
        
        public SentryErrorCollectService(string sentryDsn, ISettingStore settingStore)
        {
            // Process-wide setting: it replaces the allowed protocols for every
            // ServicePointManager connection in the process, not only for Sentry's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                       SecurityProtocolType.Tls11 |
                                       SecurityProtocolType.Tls12;

            var jsonPacketFactory = new MyJsonPacketFactory(new JsonPacketFactory());
            _ravenClient = new RavenClient(
                sentryDsn,
                jsonPacketFactory,
                null,
                new RandomDeviceIdUserFactory(settingStore)
            );
        }

        public async Task SendExceptionAsync(System.Exception ex)
        {
            // Out-of-memory exceptions are dropped, and the task completes without sending
            // anything.
            if (ex is OutOfMemoryException)
            {
                return;
            }
            await _ravenClient.CaptureAsync(new SentryEvent(ex));
        }

        public async Task SendMessageAsync(string message)
        {
            await _ravenClient.CaptureAsync(new SentryEvent(new SentryMessage(message)));
        }

        public void AddTrail(string category, string message)
        {
            _ravenClient.AddTrail(new Breadcrumb(category) { Message = message, Level = BreadcrumbLevel.Info});
            // Also echoes each breadcrumb to standard output.
            Console.WriteLine("SENTRY_TRAIL | cateogry=" + category + ", message=" + message);
        }
    }
}
