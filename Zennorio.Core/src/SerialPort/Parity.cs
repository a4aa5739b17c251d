/*
 * Parity modes that serial port parameters can specify.
 */
namespace Zennorio.Core.SerialPort
{
    public enum Parity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }
}
