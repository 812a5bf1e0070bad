// Stand-in for the cloud client WNDMX.MXProxy and its sign-in. The cloud is a host that is not here: ServiceURL
// (the program's CloudServer setting) is a folder on this machine holding the devices' recordings <devName>.csv,
// read by the device stand-in's WindRecording. Any non-empty user name and password sign in; the sign-in is kept
// until the program ends (Logout ends the session, not the saved sign-in).
using System;
using System.IO;
using Wind.Data;
using WND3000.Client;
using WNDMX.WCService;

namespace WNDMX
{
    public class MXProxy
    {
        private static string _savedUserName;

        public string ServiceURL { get; set; }

        public string UserName { get; private set; }

        public MXServiceClient Client { get; private set; }

        /// <summary>
        /// True when there is a saved sign-in.
        /// </summary>
        public bool CheckIDInfo()
        {
            UserName = _savedUserName;
            return UserName != null;
        }

        internal LoginResult SignIn(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                return LoginResult.LoginFailed;
            _savedUserName = userName;
            UserName = userName;
            return LoginResult.Success;
        }

        public LoginResult Connect()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServiceURL ?? string.Empty);
            if (!Directory.Exists(folder))
                return LoginResult.Timeout;
            if (!CheckIDInfo())
                return LoginResult.NotLoggedIn;
            Client = new MXServiceClient(folder);
            return LoginResult.Success;
        }

        public void Logout()
        {
            Client = null;
        }
    }

    /// <summary>
    /// A session with the cloud.
    /// </summary>
    public class MXServiceClient
    {
        private readonly string _folder;
        private WindRecording _lidar;

        internal MXServiceClient(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// The lidar's identity, null when the cloud has no such lidar.
        /// </summary>
        public WDLidarInfo AccessLidar(string devName, int access)
        {
            _lidar = WindRecording.Open(_folder, devName);
            return _lidar == null ? null : new WDLidarInfo() { DevID = devName };
        }

        public void BeginQueryRealtimeWindData(DateTime from, DateTime to)
        {
            _lidar.BeginQuery(from, to);
        }

        public WindDataBin ReadNextRealtimeWindData()
        {
            return _lidar.ReadNext();
        }
    }
}

namespace WNDMX.WCService
{
    public class WDLidarInfo
    {
        public string DevID { get; set; }
    }
}
