/*
 * Serial settings that ConnString copies onto its port before opening it; com has no default.
 */
using System.IO.Ports;

namespace Pesar.Comunicacion
{
    public class PortProperties
    {
        public string com;
        public int baudrate = 9600;
        public Parity parity;
        public int dataBits = 8;
        public StopBits stopBits = StopBits.One;
    }
}
