// Stand-in for Windows.Devices.Enumeration, the operating system's device enumeration. The cameras
// are the operating system's: the stand-in knows none, so a search finds no device.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Devices.Enumeration;

public enum DeviceClass
{
    VideoCapture = 4,
}

public class DeviceInformation
{
    public string Id { get; }
    public string Name { get; }
    public bool IsDefault { get; }
    public bool IsEnabled { get; }

    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(DeviceClass deviceClass) =>
        Task.FromResult<IReadOnlyList<DeviceInformation>>(new List<DeviceInformation>());
}
