using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Pesar.Comunicacion;
using Xunit;

namespace Pesar.Tests
{
    /// <summary>
    /// Hace lo que el formulario anfitrion: corre GetWeights en un BackgroundWorker, copia cada
    /// lectura que llega por ProgressChanged, y al final llama a CancelAsync y espera el fin.
    /// </summary>
    public static class Anfitrion
    {
        /// <summary>
        /// Los indicadores simulados, los workers y las recepciones ocupan hilos del pool mientras
        /// corren; con mas hilos minimos las clases de prueba en paralelo no se demoran entre si.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Iniciar()
        {
            ThreadPool.SetMinThreads(32, 32);
        }

        public static List<Weights> Correr(IConexion conexion, System.Func<List<Weights>, bool> listo, out bool cancelado, int ms = 8000)
        {
            var lecturas = new List<Weights>();
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            var terminado = new ManualResetEventSlim();
            bool fueCancelado = false;
            worker.DoWork += (s, e) => conexion.GetWeights(worker, e);
            worker.ProgressChanged += (s, e) =>
            {
                var p = (Weights)e.UserState;
                lock (lecturas)
                {
                    lecturas.Add(new Weights { Bruto = p.Bruto, Tara = p.Tara, Neto = p.Neto, Movimiento = p.Movimiento, IdEquipo = p.IdEquipo });
                }
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                fueCancelado = e.Cancelled;
                terminado.Set();
            };
            worker.RunWorkerAsync();

            var reloj = Stopwatch.StartNew();
            while (reloj.ElapsedMilliseconds < ms)
            {
                lock (lecturas)
                {
                    if (listo(lecturas))
                    {
                        break;
                    }
                }
                Thread.Sleep(20);
            }
            worker.CancelAsync();
            Assert.True(terminado.Wait(5000), "el worker no termino despues de CancelAsync");
            cancelado = fueCancelado;
            lock (lecturas)
            {
                return new List<Weights>(lecturas);
            }
        }

        /// <summary>
        /// Corre GetWeights sin pedir la cancelacion, llamando a alLeer con cada lectura; true si el
        /// worker termina solo, cancelado, antes de ms.
        /// </summary>
        public static bool TerminaSolo(IConexion conexion, int ms, System.Action alLeer = null)
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            var terminado = new ManualResetEventSlim();
            bool cancelado = false;
            worker.DoWork += (s, e) => conexion.GetWeights(worker, e);
            worker.ProgressChanged += (s, e) => alLeer?.Invoke();
            worker.RunWorkerCompleted += (s, e) =>
            {
                cancelado = e.Cancelled;
                terminado.Set();
            };
            worker.RunWorkerAsync();
            bool solo = terminado.Wait(ms);
            worker.CancelAsync();
            Assert.True(terminado.Wait(5000), "el worker no termino despues de CancelAsync");
            return solo && cancelado;
        }

        /// <summary>
        /// Un puerto de 127.0.0.1 libre en este momento, para el indicador simulado.
        /// </summary>
        public static int PuertoLibre()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto;
        }
    }

    /// <summary>
    /// Par de puertos serie virtuales hecho por socat: la biblioteca abre A y el indicador simulado B.
    /// </summary>
    public sealed class ParSerie : System.IDisposable
    {
        private readonly string carpeta = Directory.CreateTempSubdirectory("pesar").FullName;
        private readonly Process socat;
        public readonly string A;
        public readonly string B;

        public ParSerie()
        {
            A = Path.Combine(carpeta, "A");
            B = Path.Combine(carpeta, "B");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
            var reloj = Stopwatch.StartNew();
            while (!(File.Exists(A) && File.Exists(B)) && reloj.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(carpeta, true);
        }
    }
}
