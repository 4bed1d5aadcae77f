/*
 * Runs the training connection through the host helper with a 50 ms interval until three readings
 * arrive. It then checks the simulated weights, the moving-then-stable pattern and that the worker
 * ends cancelled.
 */
using Pesar.Comunicacion;
using Xunit;

namespace Pesar.Tests
{
    public class EntrenamientoTests
    {
        [Fact]
        public void EntregaPesosSimuladosYTerminaCancelado()
        {
            var conexion = new ConnEntrenamiento { Interval = 50 };

            var lecturas = Anfitrion.Correr(conexion, l => l.Count >= 3, out bool cancelado);

            Assert.True(lecturas.Count >= 3);
            foreach (var p in lecturas)
            {
                Assert.InRange(p.Bruto, 0f, 999.99f);
                // Exact float equality is expected because tara is bruto divided by four.
                Assert.Equal(p.Bruto / 4f, p.Tara);
                Assert.Equal(p.Bruto - p.Tara, p.Neto);
            }
            // La primera lectura del ciclo trae un peso nuevo en movimiento; la siguiente lo repite estable.
            Assert.True(lecturas[0].Movimiento);
            Assert.False(lecturas[1].Movimiento);
            Assert.Equal(lecturas[0].Bruto, lecturas[1].Bruto);
            Assert.True(cancelado);
        }
    }
}
