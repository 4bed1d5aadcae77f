/*
 * Polls one or more Modbus TCP weight indicators in turn and hands each good reading to a
 * BackgroundWorker. GetWeights connects and starts a timer whose handler reads the current
 * indicator's enabled registers into the shared bruto, tara, neto and movimiento fields, raises a
 * flag under bloqueo and moves on to the next indicator. The worker loop checks that flag every 20
 * ms and reports a copy of the fields. On cancellation, terminarCaptura sets stopRead and waits
 * until the timer handler clears it, which stops the polling, and then disconnects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Timers;

namespace Pesar.Comunicacion
{
    public class ConnModbusTCPIP : IConexion
    {
        private ProtocoloModBusTcp ModTcp = new ProtocoloModBusTcp();

        /// <summary>
        /// SetTimer replaces this instance when capture starts; this first instance has no Elapsed
        /// handler and is not started.
        /// </summary>
        private System.Timers.Timer timer1 = new System.Timers.Timer(100);

        /// <summary>
        /// The timer thread sets this under bloqueo after a good reading, and the worker clears it
        /// once the reading is reported.
        /// </summary>
        private bool newWeightToRead = false;

        /// <summary>
        /// Handshake between terminarCaptura and OnTimedEvent: true asks for a stop, and the
        /// handler clears it once it has stopped re-enabling the timer. It is volatile so the
        /// spinning thread sees the change.
        /// </summary>
        private volatile bool stopRead = false;

        private object bloqueo = new object();

        /// <summary>
        /// Indicators are polled in list order. The list must not be empty once capture starts,
        /// because ElementAt(numEqui) is used without a check.
        /// </summary>
        private List<IndicadorModbus> equipos_variable = new List<IndicadorModbus>();

        /// <summary>
        /// Index of the indicator the next tick reads; it wraps to 0 after the last one.
        /// </summary>
        private int numEqui = 0;
        /// <summary>
        /// Last values read or derived. All indicators share them, and GetWeights copies them under
        /// bloqueo.
        /// </summary>
        private float neto = 0;
        private float bruto = 0;
        private float tara = 0;

        private bool movimiento = false;

        /// <summary>
        /// Slave address of the indicator last read, reported as Weights.IdEquipo.
        /// </summary>
        private byte IdEquipo = 0;

        public StateObject State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }
        public List<IndicadorModbus> Equipos_variable
        {
            get
            {
                return equipos_variable;
            }
            set
            {
                equipos_variable = value;
            }
        }

        /// <summary>
        /// Set host and port before GetWeights, which connects with them.
        /// </summary>
        private StateObject state = new StateObject();

        /// <summary>
        /// Milliseconds from the end of one poll to the next. Only SetTimer reads it, so a change
        /// takes effect on the next start.
        /// </summary>
        private int interval = 100;

        public int Interval
        {
            get
            {
                return interval;
            }
            set
            {
                interval = value;
            }
        }

        /// <summary>
        /// Connection target; 502 is the usual Modbus TCP port.
        /// </summary>
        public class StateObject
        {
            public string host = "";
            public int port = 502;
        }

        public ConnModbusTCPIP(List<IndicadorModbus> equipos)
        {
            equipos_variable = equipos;
        }

        /// <summary>
        /// When the connection fails, no timer is started and false makes GetWeights cancel.
        /// </summary>
        private bool iniciarCaptura()
        {
            ModTcp.connect(state.host, (ushort)state.port);
            
            if (ModTcp.connected)
            {
                SetTimer();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// The spin ends only when OnTimedEvent runs and clears stopRead, so the timer must be
        /// running. That handler returns without re-enabling the timer, so no read overlaps the
        /// disconnect.
        /// </summary>
        private bool terminarCaptura()
        {
            stopRead = true;
            do
            { }
            while (stopRead);
            //Apaga timer
            timer1.Stop();
            ModTcp.disconnect();

            return !ModTcp.connected;
        }
        /// <summary>
        /// Swaps the two bytes of a 16-bit value, e.g. 0x3412 becomes 0x1234. This gives the
        /// intended value of a register sent high byte first when BitConverter reads it on a
        /// little-endian machine.
        /// </summary>
        private ushort SwapUInt16(ushort inValue)
        {
            return (ushort)(((inValue & 0xff00) >> 8) |
                            ((inValue & 0x00ff) << 8));
        }
        /// <summary>
        /// Joins two registers into a signed 32-bit count, with the first register as the low word.
        /// Bytes 00 01 00 02 give low 1 and high 2, so 2&lt;&lt;16|1 = 131073. A high word with its
        /// top bit set gives a negative value, and any length other than 4 gives 0.
        /// </summary>
        private int intFromByteArr(byte[] arr)
        {
            if (arr.Length != 4)
            {
                return 0;
            }
            else
            {
                ushort parteLow = BitConverter.ToUInt16(arr, 0);
                ushort parteHigh = BitConverter.ToUInt16(arr, 2);
                parteLow = SwapUInt16(parteLow);
                parteHigh = SwapUInt16(parteHigh);
                return (parteHigh << 16) | parteLow;
            }
        }
        private void SetTimer()
        {
            // Each start gets a fresh timer with interval. AutoReset keeps it periodic, but
            // OnTimedEvent disables it while it works, so ticks never overlap.
            timer1 = new System.Timers.Timer(interval);
            // Hook up the Elapsed event for the timer. 
            timer1.Elapsed += OnTimedEvent;
            timer1.AutoReset = true;
            timer1.Enabled = true;

        }
        /// <summary>
        /// Reads the enabled registers of indicator numEqui in the order gross, tare, net, status.
        /// The first failed read returns false at once, and fields already read stay updated.
        /// </summary>
        private bool leerValores()
        {
            byte[] respuesta = new byte[4];
            int recu = 0;
            // Bit mask of the weights read in this call (0x01 gross, 0x02 tare, 0x04 net); the
            // switch below uses it to derive the missing ones.
            byte pesosLeidos = 0;
            
            
            if (!ModTcp.connected)
            {
                return false;
            }
            
            IdEquipo = equipos_variable.ElementAt(numEqui).Slave; 
            if (equipos_variable.ElementAt(numEqui).HabilitBruto)
            {
                // Cleared first, so only a response from this read counts as success.
                respuesta = null;
                ModTcp.ReadHoldingRegister(1, equipos_variable.ElementAt(numEqui).Slave, equipos_variable.ElementAt(numEqui).DirBruto, 2, ref respuesta);
                if (respuesta != null)
                {
                    recu = intFromByteArr(respuesta);
                    // Scales the raw count by the decimal places: 12345 with PuntoDec 2 gives
                    // 123.45.
                    bruto = recu / (float)Math.Pow(10.0, equipos_variable.ElementAt(numEqui).PuntoDec);
                    pesosLeidos |= 0x01;
                }
                else
                {
                    return false;
                }
            }
            if (equipos_variable.ElementAt(numEqui).HabilitTara)
            {
                respuesta = null;
                ModTcp.ReadHoldingRegister(1, equipos_variable.ElementAt(numEqui).Slave, equipos_variable.ElementAt(numEqui).DirTara, 2, ref respuesta);
                if (respuesta != null)
                {
                    recu = intFromByteArr(respuesta);
                    tara = recu / (float)Math.Pow(10.0, equipos_variable.ElementAt(numEqui).PuntoDec);
                    pesosLeidos |= 0x02;
                }
                else
                {
                    return false;
                }
            }
            if (equipos_variable.ElementAt(numEqui).HabilitNeto)
            {
                respuesta = null;
                ModTcp.ReadHoldingRegister(1, equipos_variable.ElementAt(numEqui).Slave, equipos_variable.ElementAt(numEqui).DirNeto, 2, ref respuesta);
                if (respuesta != null)
                {
                    recu = intFromByteArr(respuesta);
                    neto = recu / (float)Math.Pow(10.0, equipos_variable.ElementAt(numEqui).PuntoDec);
                    pesosLeidos |= 0x04;
                }
                else
                {
                    return false;
                }
            }
            movimiento = false; //sin leer el estado no queda el movimiento del indicador anterior
            if (equipos_variable.ElementAt(numEqui).HabilitEstado)
            {
                respuesta = null;
                // Only one register is read. FlagMov is a mask on its value: with the default 0x4,
                // a status of 0x0006 means motion.
                ModTcp.ReadHoldingRegister(1, equipos_variable.ElementAt(numEqui).Slave, equipos_variable.ElementAt(numEqui).DirEstado, 1, ref respuesta);
                if (respuesta != null)
                {
                    ushort estado = BitConverter.ToUInt16(respuesta, 0);
                    estado = SwapUInt16(estado);
                    if ((estado & equipos_variable.ElementAt(numEqui).FlagMov) != 0)
                    {
                        movimiento = true;
                    }
                    else
                    {
                        movimiento = false;
                    }

                }
                else
                {
                    return false;
                }
            }
            // Fills in the weights not read from those that were. Gross 120 and net 100 (0x05)
            // give tare 20, and gross alone sets net equal to it with tare 0. With 0x00 or 0x02,
            // gross and net keep the values of the previous reading, from whichever indicator it
            // came.
            switch (pesosLeidos)
            {
                case 0x00:
                    break;
                case 0x01:
                    tara = 0;
                    neto = bruto;
                    break;
                case 0x02:
                    break;
                case 0x03:
                    neto = bruto - tara;
                    break;
                case 0x04:
                    tara = 0;
                    bruto = neto;
                    break;
                case 0x05:
                    tara = bruto - neto;
                    break;
                case 0x06:
                    bruto = neto + tara;
                    break;
                case 0x07:
                    break;
                default:
                    return false;
            }

                return true;
            
        }
        /// <summary>
        /// Runs on a thread-pool thread on each tick.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Disabled first, so a slow Modbus exchange cannot let the next tick start before this
            // one ends.
            timer1.Enabled = false;

            // A pending stop is acknowledged by clearing stopRead, which releases terminarCaptura,
            // and the timer stays disabled.
            if (stopRead)
            {
                stopRead = false;
                return;
            }
            lock (bloqueo)
            {
                // Una lectura nueva reemplaza a la que no se informo, aunque falle: sus valores ya
                // no son los de esa lectura.
                newWeightToRead = false;
                if (leerValores())
                {
                    dispararLectura();
                }
            }
            // Advances even after a failed read, so one silent indicator does not block the rest;
            // with three indicators the order is 0, 1, 2, 0.
            numEqui++;
            if (numEqui >= equipos_variable.Count)
            {
                numEqui = 0;
            }
            timer1.Enabled = true;
        }
        private void dispararLectura()
        {
            newWeightToRead = true;
        }
        /// <summary>
        /// Runs on the worker thread and polls the flag every 20 ms. Each reading is reported once,
        /// although readings taken between two polls collapse into one. Each report gets a new
        /// Weights instance.
        /// </summary>
        public void GetWeights(BackgroundWorker worker, DoWorkEventArgs e)
        {
            if (!iniciarCaptura())
            {
                e.Cancel = true;
                return;
            }
            do
            {
                System.Threading.Thread.Sleep(20);
                lock (bloqueo)
                {
                    if (newWeightToRead)
                    {
                        Weights peso = new Weights();
                        peso.Bruto = bruto;
                        peso.Neto = neto;
                        peso.Tara = tara;
                        peso.Movimiento = movimiento;
                        peso.IdEquipo = IdEquipo;
                        worker.ReportProgress(0, peso);
                        newWeightToRead = false;
                    }
                }
            }
            while (!worker.CancellationPending);

            // Cancel is also set on the normal exit, so the completion event always reports
            // Cancelled.
            e.Cancel = true;
            terminarCaptura();
        }
    }
}
