/*
 * Runs ConnModbus over a socat serial pair and ConnModbusTCPIP over loopback against the simulated
 * slaves, reading through the same host helper. Registers are given as "slave:dir=value" and
 * stored with the low word at dir and the high word at dir + 1. The tests check how 32-bit values
 * and the decimal point are decoded, what each slave reports, that a silent slave is skipped, and
 * that the worker stops on its own when there is no port or nothing is listening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pesar.Comunicacion;
using Pesar.IndicadorSimulado;
using Xunit;

namespace Pesar.Tests
{
    public class ModbusTests
    {
        // Esclavo 1: bruto en 0, tara en 2 y estado en 4, con 2 decimales. Esclavo 2: solo neto en 10.
        private static IndicadorModbus Uno()
        {
            // PuntoDec 2 divides the raw values by 100, so 12345 becomes 123.45 and 2000 becomes
            // 20.0.
            return new IndicadorModbus { Slave = 1, HabilitBruto = true, DirBruto = 0, HabilitTara = true, DirTara = 2, HabilitEstado = true, DirEstado = 4, PuntoDec = 2 };
        }

        private static IndicadorModbus Dos()
        {
            return new IndicadorModbus { Slave = 2, HabilitNeto = true, DirNeto = 10 };
        }

        /// <summary>
        /// Corre la conexion Modbus RTU (par socat) o Modbus TCP (127.0.0.1) contra los esclavos
        /// simulados con esos registros, como lo haria el anfitrion.
        /// </summary>
        private static List<Weights> Correr(string transporte, string[] registros, List<IndicadorModbus> indicadores, Func<List<Weights>, bool> listo, out bool cancelado)
        {
            var tabla = Indicador.Tabla(registros, 0);
            using (var fin = new CancellationTokenSource())
            {
                if (transporte == "rtu")
                {
                    using (var par = new ParSerie())
                    {
                        // The simulator uses end B while the library opens A. Cancelling fin ends
                        // the simulator loop at its next 20 ms read timeout.
                        Task.Run(() => Indicador.ModbusRtu(par.B, tabla, fin.Token));
                        var serie = new ConnModbus(indicadores);
                        serie.properties.com = par.A;
                        var leidas = Anfitrion.Correr(serie, listo, out cancelado);
                        // Cancelled inside the using block, so the simulator stops before socat is
                        // killed.
                        fin.Cancel();
                        return leidas;
                    }
                }
                // The port is free only at this moment; the simulator binds it right after.
                int puerto = Anfitrion.PuertoLibre();
                Task.Run(() => Indicador.ModbusTcp(puerto, tabla, fin.Token));
                // Task.Run returns before the listener starts, so this pause lets the connection
                // find it listening.
                Thread.Sleep(200);
                var tcp = new ConnModbusTCPIP(indicadores);
                tcp.State.host = "127.0.0.1";
                tcp.State.port = puerto;
                var lecturas = Anfitrion.Correr(tcp, listo, out cancelado);
                fin.Cancel();
                return lecturas;
            }
        }

        private static (double, double, double) Pesos(Weights p)
        {
            // Rounding to two places absorbs float error, such as 123.45 not being exact.
            return (Math.Round(p.Bruto, 2), Math.Round(p.Tara, 2), Math.Round(p.Neto, 2));
        }

        [Theory]
        [InlineData("rtu")]
        [InlineData("tcp")]
        public void LeeDosIndicadoresPorTurno(string transporte)
        {
            var lecturas = Correr(transporte, new[] { "1:0=12345", "1:2=2000", "1:4=4", "2:10=500" }, new List<IndicadorModbus> { Uno(), Dos() },
                l => l.Any(p => p.IdEquipo == 1) && l.Any(p => p.IdEquipo == 2), out bool cancelado);

            var uno = lecturas.First(p => p.IdEquipo == 1);
            // Slave 1 has no neto register, yet neto is 103.45, which is 123.45 minus 20.0.
            Assert.Equal((123.45, 20.0, 103.45), Pesos(uno));
            // The state register holds 4, which is read as moving.
            Assert.True(uno.Movimiento);
            // Slave 2 reads only neto 500, and the reading shows bruto 500 and tara 0.
            Assert.Equal((500.0, 0.0, 500.0), Pesos(lecturas.First(p => p.IdEquipo == 2)));
            // El esclavo 2 no tiene estado: no hereda el movimiento del esclavo 1.
            Assert.False(lecturas.First(p => p.IdEquipo == 2).Movimiento);
            Assert.True(cancelado);
        }

        [Theory]
        [InlineData("rtu")]
        [InlineData("tcp")]
        public void UnEsclavoQueNoContestaNoDetieneALosDemasYLaPalabraAltaSeDecodifica(string transporte)
        {
            // El esclavo 3 esta en la lista pero no en la linea; 100000 es 0x0001 alta y 0x86A0 baja.
            var lecturas = Correr(transporte, new[] { "2:10=100000" }, new List<IndicadorModbus> { new IndicadorModbus { Slave = 3, HabilitBruto = true }, Dos() },
                l => l.Count >= 2, out bool cancelado);

            Assert.True(lecturas.Count >= 2);
            // The simulator returns no answer for slave 3, so every reading comes from slave 2.
            // Its value 100000 only decodes right if the high word at 11 is combined with the low
            // word at 10.
            Assert.All(lecturas, p => Assert.Equal((2, 100000.0, 0.0, 100000.0), (p.IdEquipo, Math.Round(p.Bruto, 2), Math.Round(p.Tara, 2), Math.Round(p.Neto, 2))));
        }

        [Fact]
        public void UnIndicadorConSoloTaraNuncaSeReporta()
        {
            // Slave 1 can only read tara, though its register exists. Three readings are awaited
            // so that a skipped slave 1 would show.
            var lecturas = Correr("rtu", new[] { "1:2=2000", "2:10=500" }, new List<IndicadorModbus> { new IndicadorModbus { Slave = 1, HabilitTara = true, DirTara = 2 }, Dos() },
                l => l.Count >= 3, out bool cancelado);

            Assert.True(lecturas.Count >= 3);
            Assert.All(lecturas, p => Assert.Equal(2, p.IdEquipo));
        }

        [Fact]
        public void SinPuertoOSinNadaEscuchandoElWorkerTerminaSolo()
        {
            var serie = new ConnModbus(new List<IndicadorModbus> { Dos() });
            // The device cannot be opened, so GetWeights has to end the worker itself.
            serie.properties.com = "/dev/pesar-no-existe";
            // TerminaSolo is true only if the worker ends cancelled within 3000 ms without
            // CancelAsync being called.
            Assert.True(Anfitrion.TerminaSolo(serie, 3000));

            var tcp = new ConnModbusTCPIP(new List<IndicadorModbus> { Dos() });
            tcp.State.host = "127.0.0.1";
            // Nothing listens on this just-freed port, so the connect attempt fails.
            tcp.State.port = Anfitrion.PuertoLibre();
            Assert.True(Anfitrion.TerminaSolo(tcp, 3000));
        }
    }
}
