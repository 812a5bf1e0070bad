// The interface that the optional updater AutoUpdate.exe (a separate program, not here) implements.
// Without AutoUpdate.exe beside it, the program starts its main window.
namespace AutoUpdateInterface
{
    public interface InterfaceAutoUpdateMng
    {
        /// <summary>
        /// True when a newer version is waiting to be installed.
        /// </summary>
        bool IsUpdate();
    }
}
