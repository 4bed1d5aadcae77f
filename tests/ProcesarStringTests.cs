/*
 * Checks ProcesarString.recuperarPeso against byte buffers built here from fixed-length,
 * variable-length and binary-status frames. Fija and PorDefecto lay out the frame text, and Bufer
 * turns it into bytes plus a fill count. Procesar passes both by ref, so each test can see how a
 * call consumes the buffer and moves indice from one call to the next.
 */
using System.Text;
using Pesar.Comunicacion;
using Xunit;

namespace Pesar.Tests
{
    /// <summary>
    /// Reglas de tramas de recuperarPeso, sobre buferes armados aqui con cada formato.
    /// </summary>
    public class ProcesarStringTests
    {
        /// <summary>
        /// Start and end markers of the default format, written as control characters that Latin1
        /// maps to single bytes.
        /// </summary>
        private const string Ini = "\u0002";
        private const string Fin = "\u0003";

        // Arma una trama de largo fijo: espacios, y cada texto en su posicion.
        private static string Fija(int largo, params (int pos, string texto)[] campos)
        {
            // A text that runs past largo makes CopyTo throw, so each position plus its text
            // length must fit inside the frame.
            var c = new string(' ', largo).ToCharArray();
            foreach (var (pos, texto) in campos)
            {
                texto.CopyTo(0, c, pos, texto.Length);
            }
            return new string(c);
        }

        private static string PorDefecto(string bruto, string tara, string neto, string estado)
        {
            // Fields are right-aligned to ten characters: start at 0, gross at 13, tare at 26, net
            // at 39, a ten-character status at 49 and the end marker at 61, for 62 characters in
            // all.
            return Fija(62, (0, Ini), (13, bruto.PadLeft(10)), (26, tara.PadLeft(10)), (39, neto.PadLeft(10)), (49, estado), (61, Fin));
        }

        private static bool Procesar(ref byte[] bufer, ref int indice, FormatoString formato, out Weights valores)
        {
            // A fresh Weights for each call keeps values from an earlier frame out of the result.
            valores = new Weights();
            return ProcesarString.recuperarPeso(ref bufer, ref indice, formato, ref valores);
        }

        private static byte[] Bufer(string texto, out int indice)
        {
            var bufer = new byte[200];
            // Latin1 gives one byte per character, so indice is the text length in bytes and the
            // rest of the 200-byte buffer stays zero.
            indice = Encoding.Latin1.GetBytes(texto, 0, texto.Length, bufer, 0);
            return bufer;
        }

        [Fact]
        public void FormatoPorDefectoDescartaLoPrevioYLeeUnaTramaPorLlamada()
        {
            var formato = new FormatoString();
            // Initial indice is 3 + 62 + 62 = 127, and the leading "xyz" comes before the first
            // start marker.
            var bufer = Bufer("xyz" + PorDefecto("1234.5", "200", "1034.5", "0000000004") + PorDefecto("50,25", "0", "50,25", "0000000000"), out int indice);

            Assert.True(Procesar(ref bufer, ref indice, formato, out var p));
            Assert.Equal((1234.5f, 200f, 1034.5f, true), (p.Bruto, p.Tara, p.Neto, p.Movimiento));
            // An indice of 62 means the leading bytes and the consumed frame are gone and only the
            // second frame is left.
            Assert.Equal(62, indice);
            Assert.True(Procesar(ref bufer, ref indice, formato, out p));
            // The comma in 50,25 is read as a decimal separator, and an all-zero status means no
            // movement.
            Assert.Equal((50.25f, 0f, 50.25f, false), (p.Bruto, p.Tara, p.Neto, p.Movimiento));
            Assert.Equal(0, indice);
            // With indice at 0 there is nothing left to read.
            Assert.False(Procesar(ref bufer, ref indice, formato, out p));
        }

        [Fact]
        public void UnCampoQueNoEsNumeroDaFalsoYPesosEnCero()
        {
            var bufer = Bufer(PorDefecto("12a4.5", "200", "1034.5", "0000000000"), out int indice);
            // Weights start at 1 so the assertion shows the call clears them when it fails.
            var p = new Weights { Bruto = 1, Tara = 1, Neto = 1 };

            Assert.False(ProcesarString.recuperarPeso(ref bufer, ref indice, new FormatoString(), ref p));
            Assert.Equal((0f, 0f, 0f), (p.Bruto, p.Tara, p.Neto));
        }

        [Fact]
        public void SinCaracterDeInicioLaTramaSeUbicaPorSuFin()
        {
            // Solo bruto en 0, estado numerico en 8; un fin antes del largo se descarta con lo previo.
            var formato = new FormatoString { Char_inic = 0, Char_fin = 0x0D, LargoCadena = 12, InicBruto = 0, LargoBruto = 7, LargoTara = 0, LargoNeto = 0, InicEstado = 8, LargoEstado = 2 };
            // The buffer holds 14 bytes: "9\r" and then the 12-byte frame with its terminator at
            // 11.
            var bufer = Bufer("9\r" + Fija(12, (0, "  120.5"), (8, "04"), (11, "\r")), out int indice);

            Assert.False(Procesar(ref bufer, ref indice, formato, out var p));
            // 12 bytes left means the two bytes up to the early terminator were removed.
            Assert.Equal(12, indice);
            Assert.True(Procesar(ref bufer, ref indice, formato, out p));
            // With no tare or net field, net equals gross and tare is 0; status "04" counts as
            // movement.
            Assert.Equal((120.5f, 0f, 120.5f, true), (p.Bruto, p.Tara, p.Neto, p.Movimiento));
        }

        [Fact]
        public void SinCaracterDeFinLaTramaVaDeUnInicioAlSiguienteYElMovimientoEsUnCaracter()
        {
            var formato = new FormatoString { Char_fin = 0, LargoCadena = 12, InicBruto = 1, LargoBruto = 7, LargoTara = 0, LargoNeto = 0, LargoEstado = 0, Char_mov = (byte)'M', InicEstado = 9 };
            // The first frame is 11 characters from its start marker and ends where the second
            // start marker begins; the 'M' at 9 matches Char_mov.
            var bufer = Bufer(Fija(11, (0, Ini), (1, "  75.25"), (9, "M")) + Ini + "  75.25", out int indice);

            Assert.True(Procesar(ref bufer, ref indice, formato, out var p));
            Assert.Equal((75.25f, 0f, 75.25f, true), (p.Bruto, p.Tara, p.Neto, p.Movimiento));
        }

        [Fact]
        public void LongitudVariableJuntaLosDigitosEnUnSoloPeso()
        {
            var formato = new FormatoString { LongVariable = true, Char_mov = (byte)'M' };
            var bufer = Bufer(Ini + "N -1234.5 kg" + Fin, out int indice);

            Assert.True(Procesar(ref bufer, ref indice, formato, out var p));
            // The sign and the decimals are joined into -1234.5; the 'N' does not match Char_mov,
            // so there is no movement.
            Assert.Equal((-1234.5f, 0f, -1234.5f, false), (p.Bruto, p.Tara, p.Neto, p.Movimiento));
        }

        [Fact]
        public void LongitudVariableSinCaracterDeInicioLeeCadaTramaYSinCaracterDeMovimientoNoHayMovimiento()
        {
            var formato = new FormatoString { LongVariable = true, Char_inic = 0, Char_fin = 0x0D };
            var bufer = Bufer("  12.5 kg\r 7.25 kg\r", out int indice);

            // Each frame ends at its CR, and each call returns one frame.
            Assert.True(Procesar(ref bufer, ref indice, formato, out var p));
            Assert.Equal((12.5f, false), (p.Bruto, p.Movimiento));
            Assert.True(Procesar(ref bufer, ref indice, formato, out p));
            Assert.Equal((7.25f, false), (p.Bruto, p.Movimiento));
        }

        [Fact]
        public void EstadoNumericoConLogicaDeEquilibrioInvierteElMovimiento()
        {
            var bufer = Bufer(PorDefecto("10", "0", "10", "0000000004"), out int indice);

            Assert.True(Procesar(ref bufer, ref indice, new FormatoString { LogicaEquilibrio = true }, out var p));
            // This status gives movement in the default format and is inverted here by
            // LogicaEquilibrio.
            Assert.False(p.Movimiento);
        }

        [Fact]
        public void EstadoBinarioConSignoLogicaDeEquilibrioYDecimalesImplicitos()
        {
            // Byte de estado en 1: el bit 0x01 es el signo del neto; 0x08 apagado con LogicaEquilibrio es movimiento.
            var formato = new FormatoString
            {
                Char_fin = 0x0D, LargoCadena = 16, EstadoBinario = true, InicEstado = 1, PalabraMov = 0x08, LogicaEquilibrio = true,
                InicioSigno = 1, PalabraSigno = 0x01, InicBruto = 2, LargoBruto = 6, LargoTara = 0, InicNeto = 8, LargoNeto = 6,
                CadenaConPuntoDec = false, PuntoDecimal = 2
            };
            var bufer = Bufer(Fija(16, (0, Ini), (1, "\u0001"), (2, "001000"), (8, "000500"), (15, "\r")), out int indice);

            Assert.True(Procesar(ref bufer, ref indice, formato, out var p));
            // Gross 001000 with two implied decimals is 10, and net 000500 is 5, made -5 by the
            // sign bit; tare is expected as 10 - (-5) = 15.
            Assert.Equal((10f, 15f, -5f, true), (p.Bruto, p.Tara, p.Neto, p.Movimiento));
        }
    }
}
