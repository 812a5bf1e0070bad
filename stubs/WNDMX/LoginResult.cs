// Stand-in for the cloud client's sign-in results (the cloud is a host that is not here).
namespace WNDMX
{
    public enum LoginResult
    {
        Success,
        CommonLogin = Success,

        /// <summary>
        /// No saved sign-in.
        /// </summary>
        NotLoggedIn,
        UserIsLoggedOut = NotLoggedIn,
        UnknownUser = NotLoggedIn,
        FailedExpiredTimeStamp = NotLoggedIn,

        /// <summary>
        /// The sign-in was refused.
        /// </summary>
        LoginFailed,
        AuthenticationFailed = LoginFailed,
        UnauthorizedAccess = LoginFailed,

        /// <summary>
        /// The cloud did not answer.
        /// </summary>
        Timeout,
        NetTimeout = Timeout,
        ErrorSystem = Timeout
    }
}
