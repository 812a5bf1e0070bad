// Stand-in for the cloud client's sign-in results (the cloud is a host that is not here).
namespace WNDMX
{
    public enum LoginResult
    {
        Success,

        /// <summary>
        /// No saved sign-in.
        /// </summary>
        NotLoggedIn,

        /// <summary>
        /// The sign-in was refused.
        /// </summary>
        LoginFailed,

        /// <summary>
        /// The cloud did not answer.
        /// </summary>
        Timeout
    }
}
