/*
 * Receives weight frames from an indicator over a plain TCP connection and reports them through a
 * BackgroundWorker. StartClient connects to State.host and State.port and starts a task. The task
 * copies each chunk read from the stream into buffer and, under bloqueo, lets
 * ProcesarString.recuperarPeso parse it with formato into valores. GetWeights checks the resulting
 * flag every 20 ms and reports a new Weights built from valores. It stops when the worker is
 * cancelled or the reading task ends, then closes the client.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Pesar.Comunicacion
{
    public class ConnTCPIP : IConexion, IIndicador
    {
        /// <summary>
        /// Set host before GetWeights; port defaults to 502.
        /// </summary>
        private StateObject state = new StateObject();

        /// <summary>
        /// Accumulates received bytes for the parser; indice counts the bytes held.
        /// </summary>
        private byte[] buffer = new byte[500];

        private bool newWeightToRead = false;

        private int indice = 0;

        private Weights valores = new Weights();

        private object bloqueo = new object();

        /// <summary>
        /// The reading task; when it completes, the GetWeights loop ends.
        /// </summary>
        private Task recepcion;

        public FormatoString formato = new FormatoString();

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

        private Weights peso = new Weights();

        public Weights Peso
        {
            get
            {
                return peso;
            }
            set
            {
                peso = value;
            }
        }

        public class StateObject
        {
            public TcpClient client;
            public const int BufferSize = 256;
            /// <summary>
            /// Holds each raw chunk, at most 256 bytes, before it is appended to the outer buffer.
            /// </summary>
            public byte[] buffer = new byte[BufferSize];
            public string host = "";
            public int port=502;

        }
        private bool StartClient()
        {
            try
            {
                // Conectar al servidor
                state.client = new TcpClient(state.host, state.port);
                NetworkStream stream = state.client.GetStream();

                // Recibir datos de manera asíncrona
                recepcion = Task.Run(() =>
                {
                    try
                    {
                        int bytesRead;
                        // Read blocks until data arrives and returns 0 when the indicator closes
                        // the connection, which ends the loop and the task.
                        while ((bytesRead = stream.Read(State.buffer, 0, State.buffer.Length)) > 0)
                        {
                            if (bytesRead > 0)
                            {
                                int bytesToread = bytesRead;
                                // If the chunk does not fit after the bytes held, writing restarts
                                // at 0 over the old bytes, which are not cleared. With indice 400
                                // and 200 new bytes, the new bytes go to 0..199 and bytes 200..499
                                // keep earlier data.
                                if (indice + bytesToread > buffer.Length)
                                {
                                    indice = 0;
                                }

                                if (bytesToread > buffer.Length)
                                {
                                    bytesToread = buffer.Length;
                                    indice = 0;
                                }
                                Array.Copy(State.buffer, 0, buffer, indice, bytesToread);

                                indice += bytesToread;

                                lock (bloqueo)
                                {
                                    if (ProcesarString.recuperarPeso(ref buffer, ref indice, formato, ref valores))
                                    {
                                        dispararLectura();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read failure is logged and ends the task, and that also ends
                        // GetWeights.
                        Console.WriteLine("Error en la recepción de datos: " + ex.Message);
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                // The TcpClient constructor connects at once, so an unreachable host ends up here
                // and GetWeights cancels.
                Console.WriteLine("Error al iniciar el cliente: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Closing the client ends the connection the reading task uses.
        /// </summary>
        private bool stopClient()
        {
            // Implementación para detener el cliente TCP
            try
            {
                if (state.client != null)
                {
                    state.client.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al detener el cliente: " + ex.Message);
                return false;
            }
        }

        private void dispararLectura()
        {
            newWeightToRead = true;
        }

        /// <summary>
        /// Reports Peso, made anew for every reading, so the receiver keeps each reading as it was.
        /// The loop also ends when the reception ends: the indicator closed the connection or a
        /// read failed.
        /// </summary>
        public void GetWeights(BackgroundWorker worker, DoWorkEventArgs e)
        {
            if (!StartClient())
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
                        Peso = new Weights();
                        Peso.Bruto = valores.Bruto;
                        Peso.Neto = valores.Neto;
                        Peso.Tara = valores.Tara;
                        Peso.Movimiento = valores.Movimiento;
                        // Tagged 1, since this connection serves one indicator.
                        Peso.IdEquipo = 1;
                        worker.ReportProgress(0, Peso);
                        newWeightToRead = false;
                    }
                }
            }
            while (!worker.CancellationPending && !recepcion.IsCompleted);

            e.Cancel = true;
            stopClient();
        }
    }
}
