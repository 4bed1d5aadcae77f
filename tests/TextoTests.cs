/*
 * Runs the serial and TCP connection classes against a simulated indicator, and checks that a
 * worker whose connection fails to open or drops ends by itself. Each reading test starts the
 * indicator task with a cancellation token and passes Anfitrion.Correr a predicate on the readings
 * list. It then cancels the token to stop the indicator and checks the first reading.
 */
using System.Threading;
using System.Threading.Tasks;
using Pesar.Comunicacion;
using Pesar.IndicadorSimulado;
using Xunit;

namespace Pesar.Tests
{
    public class TextoTests
    {
        /// <summary>
        /// Shared check: the first reading must match the frame built from 1234.5 and 200 (net
        /// 1034.5, movement on) with equipment id 1, and the cancelado flag must be set.
        /// </summary>
        private static void VerificarLectura(System.Collections.Generic.List<Weights> lecturas, bool cancelado)
        {
            Assert.NotEmpty(lecturas);
            var p = lecturas[0];
            Assert.Equal((1234.5f, 200f, 1034.5f, true, (byte)1), (p.Bruto, p.Tara, p.Neto, p.Movimiento, p.IdEquipo));
            Assert.True(cancelado);
        }

        [Fact]
        public void LeeTramasDeUnIndicadorEnPuertoSerie()
        {
            using (var par = new ParSerie())
            using (var fin = new CancellationTokenSource())
            {
                // The indicator writes on B while the connection reads A, the other end of the
                // pair.
                var indicador = Task.Run(() => Indicador.TextoSerie(par.B, Indicador.Trama(1234.5m, 200m, true), fin.Token));
                var conexion = new ConnString();
                conexion.Properties.com = par.A;

                var lecturas = Anfitrion.Correr(conexion, l => l.Count > 0, out bool cancelado);

                fin.Cancel();
                VerificarLectura(lecturas, cancelado);
            }
        }

        [Fact]
        public void LeeTramasDeUnIndicadorPorTcp()
        {
            int puerto = Anfitrion.PuertoLibre();
            using (var fin = new CancellationTokenSource())
            {
                var indicador = Task.Run(() => Indicador.TextoTcp(puerto, Indicador.Trama(1234.5m, 200m, true), fin.Token));
                // Gives the indicator task a moment to start before the connection is set up.
                Thread.Sleep(200);
                var conexion = new ConnTCPIP();
                conexion.State.host = "127.0.0.1";
                conexion.State.port = puerto;

                var lecturas = Anfitrion.Correr(conexion, l => l.Count > 0, out bool cancelado);

                fin.Cancel();
                VerificarLectura(lecturas, cancelado);
            }
        }

        [Fact]
        public void SiLaConexionNoAbreOSeCortaElWorkerTerminaSolo()
        {
            var serie = new ConnString();
            serie.Properties.com = "/dev/pesar-no-existe";
            // A device path that does not exist must still let the worker stop by itself.
            Assert.True(Anfitrion.TerminaSolo(serie, 3000));

            // Nothing listens on this port yet, so the connection is refused; the same port is
            // used again below for the indicator.
            int puerto = Anfitrion.PuertoLibre();
            var rechazada = new ConnTCPIP();
            rechazada.State.host = "127.0.0.1";
            rechazada.State.port = puerto;
            Assert.True(Anfitrion.TerminaSolo(rechazada, 3000));

            // El indicador se detiene y cierra la conexion al llegar la primera lectura.
            using (var fin = new CancellationTokenSource())
            {
                var indicador = Task.Run(() => Indicador.TextoTcp(puerto, Indicador.Trama(10m, 0m, false), fin.Token));
                Thread.Sleep(200);
                var cortada = new ConnTCPIP();
                cortada.State.host = "127.0.0.1";
                cortada.State.port = puerto;
                // fin.Cancel is passed in, and the next assertion checks that it ran, which stops
                // the indicator and cuts the connection.
                Assert.True(Anfitrion.TerminaSolo(cortada, 5000, fin.Cancel));
                Assert.True(fin.IsCancellationRequested);
            }
        }
    }
}
