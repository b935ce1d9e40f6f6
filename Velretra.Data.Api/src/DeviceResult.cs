/*
 * Holds device and account flags plus an optional expiry time, as returned by
 * IApiClient.FetchDeviceInfo.
 */
using System;

namespace Velretra.Data.Api
{
    public class DeviceResult
    {
        public bool LongVideo { get; set; }

        public bool IsOcrEnabled { get; set; }

        public DateTime? ProExpiresAt { get; set; }

        public bool IsSignedUp { get; set; }

        public bool IsStaff { get; set; }
    }
}
