// Ejemplo corto: hace la parte del programa anfitrion (el formulario) con las bibliotecas Pesar.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Pesar.AccesoST;
using Pesar.Comunicacion;

namespace Pesar.Ejemplo
{
    public static class Programa
    {
        private const string Uso =
            "uso: ejemplo entrenamiento\n" +
            "     ejemplo serie <puerto>\n" +
            "     ejemplo tcp <host> <puerto>\n" +
            "     ejemplo modbus <puerto> <esclavo> <dirBruto>\n" +
            "     ejemplo modbustcp <host> <puerto> <esclavo> <dirBruto>\n" +
            "     ejemplo clave <contrasena>";

        public static int Main(string[] args)
        {
            try
            {
                // A missing argument throws IndexOutOfRangeException and a bad number throws
                // FormatException or OverflowException. Both, and an unknown command, end in the
                // usage text with exit code 2.
                switch (args[0])
                {
                    case "clave":
                        Console.WriteLine(EncoderServicioTecnico.Instancia.getPasswordEncoded(args[1]));
                        return 0;
                    case "entrenamiento":
                        return Correr(new ConnEntrenamiento());
                    case "serie":
                        var serie = new ConnString();
                        serie.Properties.com = args[1];
                        return Correr(serie);
                    case "tcp":
                        var tcp = new ConnTCPIP();
                        tcp.State.host = args[1];
                        tcp.State.port = int.Parse(args[2]);
                        return Correr(tcp);
                    case "modbus":
                        // args[2] is the slave and args[3] the gross address. byte.Parse rejects a
                        // slave above 255 with OverflowException.
                        var modbus = new ConnModbus(Indicadores(args[2], args[3]));
                        modbus.properties.com = args[1];
                        return Correr(modbus);
                    case "modbustcp":
                        var modbusTcp = new ConnModbusTCPIP(Indicadores(args[3], args[4]));
                        modbusTcp.State.host = args[1];
                        modbusTcp.State.port = int.Parse(args[2]);
                        return Correr(modbusTcp);
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is OverflowException)
            {
            }
            Console.Error.WriteLine(Uso);
            return 2;
        }

        /// <summary>
        /// Un indicador Modbus que lee solo el bruto en dirBruto.
        /// </summary>
        private static List<IndicadorModbus> Indicadores(string esclavo, string dirBruto)
        {
            // Only the gross is enabled. Every other IndicadorModbus field keeps its default.
            return new List<IndicadorModbus> { new IndicadorModbus { Slave = byte.Parse(esclavo), HabilitBruto = true, DirBruto = ushort.Parse(dirBruto) } };
        }

        /// <summary>
        /// Corre GetWeights en un BackgroundWorker, muestra cada lectura y, con Enter o al terminar
        /// la entrada, cancela y espera a que el worker termine. Si la conexion no abre o se corta,
        /// el worker termina solo.
        /// </summary>
        private static int Correr(IConexion conexion)
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            var terminado = new ManualResetEventSlim();
            // GetWeights receives the DoWorkEventArgs so it can report the run as cancelled.
            worker.DoWork += (s, e) => conexion.GetWeights(worker, e);
            // With no synchronization context in a console app, this handler runs on a thread-pool
            // thread.
            worker.ProgressChanged += (s, e) =>
            {
                var p = (Weights)e.UserState;
                Console.WriteLine("equipo {0}  bruto {1}  tara {2}  neto {3}  movimiento {4}", p.IdEquipo, p.Bruto, p.Tara, p.Neto, p.Movimiento);
            };
            worker.RunWorkerCompleted += (s, e) => terminado.Set();
            worker.RunWorkerAsync();

            Console.WriteLine("Leyendo; Enter para terminar.");
            // ReadLine also returns when input ends (null), so closing stdin cancels too.
            System.Threading.Tasks.Task.Run(() =>
            {
                Console.ReadLine();
                worker.CancelAsync();
            });
            // The exit code is 0 even when the connection never opened, because only completion is
            // awaited.
            terminado.Wait();
            Console.WriteLine("Lectura terminada.");
            return 0;
        }
    }
}
