// Stand-in for the WND3000 lidar device's client. The device is a host that is not here: the stand-in device
// is the recording <devName>.csv in the folder named by the environment variable WND3000_DEVICE_DIR.
using System;
using Wind.Data;
using WNDDAU.Data;

namespace WND3000.Client
{
    public class WND3000Proxy
    {
        public const string DeviceFolderVariable = "WND3000_DEVICE_DIR";

        private WindRecording _device;

        /// <summary>
        /// Connects to the device; null when there is no such device.
        /// </summary>
        public WDLidarInfo Connect(string devName, int port)
        {
            string folder = Environment.GetEnvironmentVariable(DeviceFolderVariable);
            _device = string.IsNullOrEmpty(folder) ? null : WindRecording.Open(folder, devName);
            return _device == null ? null : new WDLidarInfo() { DevID = devName };
        }

        public void BeginQueryWindData(DateTime from, DateTime to)
        {
            _device.BeginQuery(from, to);
        }

        public WindDataBin ReadNextRealtimeWindData()
        {
            return _device.ReadNext();
        }

        public void Disconnect()
        {
            _device = null;
        }
    }
}
