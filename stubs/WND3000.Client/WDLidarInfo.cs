// Stand-in for the lidar device client's WNDDAU.Data.WDLidarInfo: the identity of a connected device.
namespace WNDDAU.Data
{
    public class WDLidarInfo
    {
        public string DevID { get; set; }
    }
}
