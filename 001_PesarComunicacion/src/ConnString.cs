/*
 * Reads weight frames from a serial port and reports them through a BackgroundWorker. The port's
 * DataReceived handler appends incoming bytes to buffer. Under bloqueo it lets
 * ProcesarString.recuperarPeso parse a frame laid out by formato into valores and raise a flag.
 * GetWeights opens the port, checks that flag every 20 ms, reports a copy of valores and closes
 * the port when the worker is cancelled.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;

namespace Pesar.Comunicacion
{
    public class ConnString : IIndicador, IConexion
    {
        private SerialPort port = new SerialPort();

        /// <summary>
        /// Accumulates bytes until a frame is parsed; indice counts the bytes held.
        /// </summary>
        private byte[] buffer = new byte[100];

        private bool newWeightToRead = false;

        private int indice = 0;

        /// <summary>
        /// The parser writes into this instance in place, and Peso exposes this same instance
        /// rather than a copy.
        /// </summary>
        private Weights valores = new Weights();
        private object bloqueo = new object();
        private PortProperties properties = new PortProperties();
        /// <summary>
        /// Frame layout. Set it before GetWeights, because the handler reads it on every arrival.
        /// </summary>
        public FormatoString formato = new FormatoString();


        public Weights Peso
        {
            get
            {
                return valores;
            }
            set
            {
                valores = value;
            }
        }
        public PortProperties Properties
        {
            get
            {
                return properties;
            }
            set
            {
                properties = value;
            }
        }
        private bool iniciarCaptura()
        {
            // Removing the handler first keeps it from being attached twice when capture starts
            // again.
            port.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            port.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            // Raises DataReceived as soon as one byte is waiting.
            port.ReceivedBytesThreshold = 1;
            port.PortName = properties.com;
            port.BaudRate = properties.baudrate;
            port.Parity = properties.parity;
            port.DataBits = properties.dataBits;
            port.StopBits = properties.stopBits;
            try
            {
                // Any failure to open returns false, which makes GetWeights cancel.
                port.Open();
                return true;
            }
            catch
            {
                return false;
            }
           
        }
        public bool terminarCaptura()
        {
            try
            {
                port.Close();
                return true;
            }
            catch
            {
                return false;
            }
            
        }
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            int bytesToread = sp.BytesToRead;
            // If the new bytes do not fit after those held, the partial frame is dropped and
            // filling restarts at 0. With indice 90 and 20 bytes waiting, the buffer is cleared
            // and the bytes land at 0.
            if (indice + bytesToread > buffer.Length)
            {
                indice = 0;
                Array.Clear(buffer, 0, buffer.Length);
            }

            // With more than 100 bytes waiting, only 100 are read now and the rest stays in the
            // port for the next event.
            if (bytesToread > buffer.Length)
            {
                bytesToread = buffer.Length;
                Array.Clear(buffer, 0, buffer.Length);
                indice = 0;
            }

            sp.Read(buffer, indice, bytesToread);
            
            indice += bytesToread;
            
            // The buffer and indice are compacted in place. The handler runs on a port thread
            // while GetWeights reads valores on the worker thread, so both take the lock.
            lock (bloqueo)
            {
                if(ProcesarString.recuperarPeso(ref buffer, ref indice, formato, ref valores))
                {
                    dispararLectura();
                }
            }
        }

        
        private void dispararLectura()
        {
            newWeightToRead = true;
        }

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
                        peso.Bruto = valores.Bruto;
                        peso.Neto = valores.Neto;
                        peso.Tara = valores.Tara;
                        peso.Movimiento = valores.Movimiento;
                        // A serial indicator has no slave address, so every reading is tagged 1.
                        peso.IdEquipo = 1;
                        worker.ReportProgress(0, peso);
                        newWeightToRead = false;
                    }
                }
            }
            while (!worker.CancellationPending);

            e.Cancel = true;
            terminarCaptura();
        }
    }
}
