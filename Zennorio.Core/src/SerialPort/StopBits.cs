/*
 * Stop bit counts that serial port parameters can specify.
 */
namespace Zennorio.Core.SerialPort
{
    public enum StopBits
    {
        None,
        One,
        Two,
        OnePointFive
    }
}
