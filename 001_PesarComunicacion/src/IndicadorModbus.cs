/*
 * Register map of one Modbus indicator that ConnModbusTCPIP polls. It holds the slave address, the
 * holding register of each weight and of the status word, which of them to read, the decimal
 * places and the motion mask.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Timers;

namespace Pesar.Comunicacion
{
    public class IndicadorModbus : IIndicador
    {
        public byte Slave { get; set; }

        public ushort DirNeto { get; set; }

        public ushort DirBruto { get; set; }

        public ushort DirTara { get; set; }

        public ushort DirEstado { get; set; }
        /// <summary>
        /// DefaultValue only informs designers and serializers. Every flag still starts false, so
        /// nothing is read until it is enabled.
        /// </summary>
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

        private short flagMov=0x4;
        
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

        /// <summary>
        /// Always returns null, and set is ignored.
        /// </summary>
        public Weights Peso
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
    }
}
