using System;
using System.Collections.Generic;
using Velretra.Analytics;
using Velretra.Base.Setting.Store;
using Velretra.Data.Api;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Service;
using Velretra.GyStation.UI.App.Notification.Definitions;

namespace Velretra.GyStation.UI.App.Notification
{
    /// <summary>
    /// Shows each notice once, as a balloon, when its conditions hold, and sends its analytics
    /// event. No condition depends on the plan or the variant, so apiClient and clientInfo go
    /// unused.
    /// </summary>
    public class NotificationScheduler
    {
        private readonly ISettingStore _settingStore;
        private readonly IShellService _shellService;
        private readonly IAnalyticsSender _analyticsSender;
        private readonly HashSet<string> _shownIds = new HashSet<string>();

        public NotificationScheduler(ISettingStore settingStore, IApiClient apiClient, IShellService shellService, IAnalyticsSender analyticsSender, ClientInfo clientInfo)
        {
            _settingStore = settingStore;
            _shellService = shellService;
            _analyticsSender = analyticsSender;
        }

        /// <summary>
        /// An unknown installation time counts as now.
        /// </summary>
        public void ShowDueNotifications(IReadOnlyList<NotificationDefinition> definitions, int captureCount)
        {
            var now = DateTimeOffset.Now;
            var installedAt = _settingStore.LoadInstallationTimes().InitialInstallTime ?? now;
            foreach (var definition in definitions)
            {
                if (_shownIds.Contains(definition.Id) || now - installedAt < definition.SinceInstallation || captureCount < definition.MinCaptureCount)
                {
                    continue;
                }
                _shownIds.Add(definition.Id);
                _shellService.SendBalloonMessage(definition.Title, definition.Content, definition.Url);
                if (definition.AnalyticsEventName != null)
                {
                    _analyticsSender.SendEvent(definition.AnalyticsEventName, new Dictionary<string, object>());
                }
            }
        }
    }
}
