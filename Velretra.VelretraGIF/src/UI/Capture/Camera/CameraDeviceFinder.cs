/*
 * Enumerates video capture devices through Windows device enumeration and returns the enabled ones
 * as CameraDevice values, with any device marked as default placed ahead of the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public class CameraDeviceFinder
    {
        public virtual async Task<ImmutableList<CameraDevice>> FindCameraDevices()
        {
            var videoCaptureDevicesInformation = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            var videoCaptureDevicesInformationDefault = new List<DeviceInformation>();
            var videoCaptureDevicesInformationOthers = new List<DeviceInformation>();
            // Splitting into two lists keeps enumeration order within each group, so devices A, B
            // (default), C come out as B, A, C.
            foreach (var camera in videoCaptureDevicesInformation)
            {
                if (camera.IsDefault)
                {
                    videoCaptureDevicesInformationDefault.Add(camera);
                }
                else
                {
                    videoCaptureDevicesInformationOthers.Add(camera);
                }
            }

            return videoCaptureDevicesInformationDefault
                .Concat(videoCaptureDevicesInformationOthers)
                .Where(x => x.IsEnabled)
                .Select(x => new CameraDevice(x.Id, x.Name))
                .ToImmutableList();

        }
    }
}
