/*
 * Interactive-session states that SCCommService sets on session change events.
 */
namespace DALRITRO.Client.SCComm
{
    public enum WindowsState
    {
        NotLoggedOn = 0,
        LoggedOn = 1,
        LoggedOff = 2,
    }
}
