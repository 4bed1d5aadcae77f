/*
 * Describes how ProcesarString finds and splits one weight frame. It gives the frame's start and
 * end bytes and whether its length is fixed or variable. For fixed frames it also gives where
 * gross, tare, net, sign and status sit. Offsets count from 0 at the frame's first byte. The
 * defaults describe a 62-byte frame that starts with 0x02 and ends with 0x03 at index 61.
 */
namespace Pesar.Comunicacion
{
    public class FormatoString
    {
        /// <summary>
        /// True sends frames to analizaLongitudVariable, which takes one number from the whole
        /// frame; false uses the fixed offsets below.
        /// </summary>
        private bool longVariable = false;
        /// <summary>
        /// 0 means there is no start byte: the frame is found from its end byte, or starts at the
        /// first nonzero byte held.
        /// </summary>
        private byte char_inic = 0x02;
        /// <summary>
        /// 0 means there is no end byte: a frame runs up to the next start byte.
        /// </summary>
        private byte char_fin = 0x03;
        /// <summary>
        /// Fixed frame length, including the end byte, which must sit at index LargoCadena - 1.
        /// </summary>
        private int largoCadena = 62;
        /// <summary>
        /// True reads status and sign as bit flags in single bytes at InicEstado and InicioSigno;
        /// false reads status as text.
        /// </summary>
        private bool estadoBinario = false;
        /// <summary>
        /// Number of characters in the text status field. 0 switches to detecting motion by finding
        /// Char_mov at InicEstado.
        /// </summary>
        private int largoEstado = 10;
        private int inicEstado = 49;
        /// <summary>
        /// Inverts the flag: a set bit, or a found Char_mov, then means stable instead of moving.
        /// </summary>
        private bool logicaEquilibrio = false;
        /// <summary>
        /// Mask tested against the status value; for example, text status 12 gives 12 &amp; 0x04 =
        /// 4, which means motion.
        /// </summary>
        private int palabraMov = 0x04;
        /// <summary>
        /// A value of 0 means the byte 0 marks motion; a text frame holds no such byte, so then no
        /// character signals motion.
        /// </summary>
        private byte char_mov = 0;
        /// <summary>
        /// Mask on the byte at InicioSigno. A set bit negates the net weight, and only when
        /// EstadoBinario is true.
        /// </summary>
        private int palabraSigno = 0x01;
        private int inicioSigno = 0;
        /// <summary>
        /// A length of 0 skips that weight. Each field is parsed as a decimal number, with ','
        /// taken as the decimal point.
        /// </summary>
        private int largoNeto = 10;
        private int inicNeto = 39;
        private int largoBruto = 10;
        /// <summary>
        /// Default fields: gross 13–22, tare 26–35, net 39–48, status 49–58.
        /// </summary>
        private int inicBruto = 13;
        private int largoTara = 10;
        private int inicTara = 26;
        /// <summary>
        /// False means the text carries no point, so values are divided by 10^PuntoDecimal: 12345
        /// with 2 gives 123.45.
        /// </summary>
        private bool cadenaConPuntoDec = true;
        private int puntoDecimal = 0;

        public bool LongVariable
        {
            get{
                return longVariable;}

            set { longVariable = value; }
        }
        public byte Char_inic
        {
            get{
                return char_inic;}

            set{
                char_inic = value;
            }
        }
        public byte Char_fin
        {
            get
            {
                return char_fin;
            }

            set
            {
                char_fin = value;
            }
        }
        public int LargoCadena
        {
            get
            {
                return largoCadena;
            }
            set
            {
                largoCadena = value;
            }
        }
        public bool EstadoBinario
        {
            get
            {
                return estadoBinario;
            }

            set
            {
                estadoBinario = value;
            }
        }
        public int LargoEstado
        {
            get
            {
                return largoEstado;
            }

            set
            {
                largoEstado = value;
            }
        }
        public int InicEstado
        {
            get
            {
                return inicEstado;
            }

            set
            {
                inicEstado = value;
            }
        }
        public bool LogicaEquilibrio
        {
            get
            {
                return logicaEquilibrio;
            }

            set
            {
                logicaEquilibrio = value;
            }
        }
        public int PalabraMov
        {
            get
            {
                return palabraMov;
            }

            set
            {
                palabraMov = value;
            }
        }
        public byte Char_mov
        {
            get
            {
                return char_mov;
            }

            set
            {
                char_mov = value;
            }
        }
        public int PalabraSigno
        {
            get
            {
                return palabraSigno;
            }

            set
            {
                palabraSigno = value;
            }
        }
        public int InicioSigno
        {
            get
            {
                return inicioSigno;
            }
            set
            {
                inicioSigno = value;
            }
        }
        public int LargoNeto
        {
            get
            {
                return largoNeto;
            }

            set
            {
                largoNeto = value;
            }
        }
        public int InicNeto
        {
            get
            {
                return inicNeto;
            }

            set
            {
                inicNeto = value;
            }
        }
        public int LargoBruto
        {
            get
            {
                return largoBruto;
            }

            set
            {
                largoBruto = value;
            }
        }
        public int InicBruto
        {
            get
            {
                return inicBruto;
            }

            set
            {
                inicBruto = value;
            }
        }
        public int LargoTara
        {
            get
            {
                return largoTara;
            }

            set
            {
                largoTara = value;
            }
        }
        public int InicTara
        {
            get
            {
                return inicTara;
            }

            set
            {
                inicTara = value;
            }
        }
        public bool CadenaConPuntoDec
        {
            get
            {
                return cadenaConPuntoDec;
            }

            set
            {
                cadenaConPuntoDec = value;
            }
        }
        public int PuntoDecimal
        {
            get
            {
                return puntoDecimal;
            }

            set
            {
                puntoDecimal = value;
            }
        }
    }
}
