/*
 * Register map of a Modbus terminal with the same members as IndicadorModbus, but without
 * IIndicador and its Peso property. It holds the slave address, the register address and enable
 * flag of each weight and of status, the decimal places and the motion mask on the status
 * register.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Timers;

namespace Pesar.Comunicacion
{
    public class TerminalModbus
    {
        public byte Slave { get; set; }

        public ushort DirNeto { get; set; }

        public ushort DirBruto { get; set; }

        public ushort DirTara { get; set; }

        public ushort DirEstado { get; set; }
        [DefaultValue(false)]
        public bool HabilitNeto { get; set; }
        [DefaultValue(false)]
        public bool HabilitBruto { get; set; }
        [DefaultValue(false)]
        public bool HabilitTara { get; set; }
        [DefaultValue(false)]
        public bool HabilitEstado { get; set; }
        [DefaultValue(0)]
        public byte PuntoDec { get; set; }

        private short flagMov = 0x4;

        public short FlagMov
        {
            get
            {
                return flagMov;
            }
            set
            {
                flagMov = value;
            }
        }
    }
}
