/*
 * Lists the reasons a serial port connection can be closed.
 */
namespace Zennorio.Core.SerialPort
{
    public enum CloseReason
    {
        None,
        Finished,
        UserAction,
        SerialError,
    }
}
