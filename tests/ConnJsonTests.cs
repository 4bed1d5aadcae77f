/*
 * Tests ConnJson, which stores connection configurations as JSON files in a Conexion folder. Each
 * test starts with that folder deleted. One test writes the sample file and reads it back in three
 * ways: typed connections, lookup by id and type, and the extended read that keeps only string
 * connections. Another test reads a hand-written extended file. The last test shows that parsing
 * text directly throws on bad input and touches no folder.
 */
using System;
using System.IO;
using System.Linq;
using Pesar.Comunicacion;
using Xunit;

namespace Pesar.Tests
{
    /// <summary>
    /// Todas usan la carpeta Conexion bajo el directorio base de la prueba, por eso estan en una
    /// sola clase (xunit las corre una tras otra) y la dejan vacia al terminar.
    /// </summary>
    public class ConnJsonTests : IDisposable
    {
        /// <summary>
        /// The same path the tests expect ConnJson to write its sample to and read files from.
        /// </summary>
        private readonly string carpeta = Path.Combine(AppContext.BaseDirectory, "Conexion");

        public ConnJsonTests()
        {
            // xunit builds a new instance for each test, so this removes anything an earlier
            // failed run left behind before the test starts.
            Dispose();
        }

        public void Dispose()
        {
            if (Directory.Exists(carpeta))
            {
                Directory.Delete(carpeta, true);
            }
        }

        [Fact]
        public void GuardaElEjemploYLoLeeDeLaCarpeta()
        {
            // Creates the folder and the sample file; the assertions below rely on it being
            // serializado.json.
            ConnJson.Instancia.GuardarEjemplo();

            Assert.True(File.Exists(Path.Combine(carpeta, "serializado.json")));
            var conexiones = ConnJson.Instancia.ObtenerConexiones();
            Assert.Equal(2, conexiones.Count);
            var texto = Assert.IsType<ConnStringJson>(conexiones[0]);
            // A tuple compares the four fields in one assertion: id 2, name "String", type String
            // and fixed length.
            Assert.Equal((2, "String", ConnJson.Tipo_Conn.String, false), (texto.IdConfig, texto.Nombre, texto.Tipo, texto.LongVariable));
            Assert.Equal(new[] { 3, 2, 4, 1 }, new[] { texto.Car_Inic, texto.Car_Fin, texto.Car_Mov, texto.Mov }.Select(b => (int)b));
            // Expected values follow the order of the array, so 12 is Long_Cadena, the next two
            // 10s are Long_Bruto and Pos_Bruto, and so on.
            Assert.Equal(new[] { 12, 10, 10, 13, 15, 11, 12, 15, 11 }, new[] { texto.Long_Cadena, texto.Long_Bruto, texto.Pos_Bruto, texto.Long_Tara, texto.Pos_Tara, texto.Long_Neto, texto.Pos_Neto, texto.Long_Estado, texto.Pos_Estado });
            var modbus = Assert.IsType<ConnModbusJson>(conexiones[1]);
            Assert.Equal((0, "Modbus", ConnJson.Tipo_Conn.Modbus), (modbus.IdConfig, modbus.Nombre, modbus.Tipo));
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { modbus.Dir_Bruto, modbus.Dir_Tara, modbus.Dir_Neto, modbus.Dir_Estado }.Select(d => (int)d));
            Assert.True(modbus.Leer_Bruto && modbus.Leer_Tara && modbus.Leer_Neto && modbus.Leer_Estado && modbus.Flag_Mov);

            // getConn needs both the id and the type to match. Id 2 asked as Modbus gives null,
            // and so does an id that is not in the file.
            Assert.Equal("String", ConnJson.Instancia.getConn(2, ConnJson.Tipo_Conn.String).Nombre);
            Assert.Null(ConnJson.Instancia.getConn(2, ConnJson.Tipo_Conn.Modbus));
            Assert.Null(ConnJson.Instancia.getConn(9, ConnJson.Tipo_Conn.String));
            // El ejemplo trae tambien los campos extendidos; su entrada Modbus se salta.
            Assert.Equal("String", Assert.Single(ConnJson.Instancia.ObtenerConexionesCompleta()).Nombre);
        }

        [Fact]
        public void LeeLaConfiguracionCompletaYSaltaModbus()
        {
            Directory.CreateDirectory(carpeta);
            // The file name differs from the sample name, so the extended read finds any such file
            // in the folder. The second entry has Tipo 1 and carries only three fields.
            File.WriteAllText(Path.Combine(carpeta, "completa.json"),
                "[{\"IdConfig\":5,\"Tipo\":0,\"Nombre\":\"Binario\",\"Ayuda\":\"con signo\",\"LongVariable\":false,\"Car_Inic\":2,\"Car_Fin\":13," +
                "\"Long_Cadena\":18,\"estadoBinario\":true,\"Long_Estado\":1,\"Pos_Estado\":1,\"Mov\":8,\"Car_Mov\":77,\"Sig\":2,\"Pos_Signo\":1," +
                "\"Long_Neto\":6,\"Pos_Neto\":10,\"Long_Bruto\":6,\"Pos_Bruto\":3,\"Long_Tara\":0,\"Pos_Tara\":0,\"CadenaConPuntoDec\":false}," +
                "{\"IdConfig\":6,\"Tipo\":1,\"Nombre\":\"Modbus\"}]");

            var conexiones = ConnJson.Instancia.ObtenerConexionesCompleta();

            // Single shows that the Modbus entry is dropped instead of failing on its missing
            // fields.
            var c = Assert.IsType<ConnStringJsonCompleto>(Assert.Single(conexiones));
            Assert.Equal((5, ConnJson.Tipo_Conn.String, "Binario", "con signo"), (c.IdConfig, c.Tipo, c.Nombre, c.Ayuda));
            Assert.Equal((false, true, false), (c.LongVariable, c.estadoBinario, c.CadenaConPuntoDec));
            Assert.Equal(new[] { 2, 13, 8, 77 }, new[] { c.Car_Inic, c.Car_Fin, c.Mov, c.Car_Mov }.Select(b => (int)b));
            Assert.Equal(new[] { 18, 1, 1, 2, 1, 6, 10, 6, 3, 0, 0 }, new[] { c.Long_Cadena, c.Long_Estado, c.Pos_Estado, c.Sig, c.Pos_Signo, c.Long_Neto, c.Pos_Neto, c.Long_Bruto, c.Pos_Bruto, c.Long_Tara, c.Pos_Tara });
        }

        [Fact]
        public void UnCampoFaltanteOUnObjetoEnLugarDeArregloLanzan()
        {
            // This array lacks Pos_Tara while every other string field is present, so one missing
            // field is enough to throw.
            Assert.ThrowsAny<Exception>(() => ConnJson.Instancia.getConexionesFromTexto(
                "[{\"IdConfig\":1,\"Tipo\":0,\"Nombre\":\"x\",\"LongVariable\":false,\"Car_Inic\":2,\"Car_Fin\":3,\"Car_Mov\":0,\"Long_Bruto\":10," +
                "\"Long_Cadena\":62,\"Long_Estado\":10,\"Long_Neto\":10,\"Long_Tara\":10,\"Mov\":4,\"Pos_Bruto\":13,\"Pos_Estado\":49,\"Pos_Neto\":39}]"));
            // A single object instead of an array also throws.
            Assert.ThrowsAny<Exception>(() => ConnJson.Instancia.getConexionesFromTexto("{\"IdConfig\":1,\"Tipo\":1}"));
            // Parsing from text creates no Conexion folder.
            Assert.False(Directory.Exists(carpeta));
        }
    }
}
