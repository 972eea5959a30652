/*
 * Keeps one WindowsState shared process-wide, read and replaced through a static property.
 */
namespace DALRITRO.Client.SCComm
{
    class ClientWindowsStateInfo
    {
        /// <summary>
        /// Holds the type's default value until the setter first assigns it.
        /// </summary>
        static WindowsState _windowsState;

        public static WindowsState WindowsState
        {
            get { return _windowsState; }
            set { _windowsState = value; }
        }
    }
}
