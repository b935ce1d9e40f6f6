/*
 * Supplies the Sentry user as a persistent device ID. The first Create generates a random GUID
 * string and stores it in the setting store, and later calls reuse the stored value.
 */
using System;
using SharpRaven.Data;
using Velretra.Base.Setting.Store;
using System.Runtime.CompilerServices;

namespace Velretra.Error
{
    public class RandomDeviceIdUserFactory : ISentryUserFactory
    {
        private readonly ISettingStore _settingStore;

        public RandomDeviceIdUserFactory(ISettingStore settingStore)
        {
            _settingStore = settingStore;
        }

        private string GenerateRandomDeviceId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Locks on the instance, so two concurrent first calls cannot each generate and store a
        /// different ID.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public SentryUser Create()
        {
            var deviceId = _settingStore.LoadSentryDeviceId(null);
            if (deviceId == null)
            {
                deviceId = GenerateRandomDeviceId();
                _settingStore.StoreSentryDeviceId(deviceId);
            }

            return new SentryUser(deviceId);
        }
    }
}
