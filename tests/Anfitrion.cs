using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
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
    }
}
