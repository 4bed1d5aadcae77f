// Sustituto (stand-in) de indicadores de pesaje, no parte del producto: escribe tramas de texto
// por un puerto serie o por TCP en 127.0.0.1, y hace de esclavos Modbus RTU (puerto serie) y
// Modbus TCP (127.0.0.1), para probar Pesar.Comunicacion sin los equipos reales.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Pesar.IndicadorSimulado
{
    public static class Indicador
    {
        private const string Uso =
            "uso: IndicadorSimulado texto-serie <dispositivo> <bruto> <tara> [mov]\n" +
            "     IndicadorSimulado texto-tcp <puerto> <bruto> <tara> [mov]\n" +
            "     IndicadorSimulado modbus-rtu <dispositivo> <esclavo>:<dir>=<valor> ...\n" +
            "     IndicadorSimulado modbus-tcp <puerto> <esclavo>:<dir>=<valor> ...";

        public static int Main(string[] args)
        {
            try
            {
                switch (args[0])
                {
                    case "texto-serie":
                        TextoSerie(args[1], Trama(Numero(args[2]), Numero(args[3]), args.Length > 4 && args[4] == "mov"), CancellationToken.None);
                        return 0;
                    case "texto-tcp":
                        TextoTcp(int.Parse(args[1]), Trama(Numero(args[2]), Numero(args[3]), args.Length > 4 && args[4] == "mov"), CancellationToken.None);
                        return 0;
                    case "modbus-rtu":
                        ModbusRtu(args[1], Tabla(args, 2), CancellationToken.None);
                        return 0;
                    case "modbus-tcp":
                        ModbusTcp(int.Parse(args[1]), Tabla(args, 2), CancellationToken.None);
                        return 0;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException)
            {
            }
            Console.Error.WriteLine(Uso);
            return 2;
        }

        private static decimal Numero(string texto)
        {
            return decimal.Parse(texto, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trama en el formato por defecto de FormatoString (62 bytes): 0x02 en 0; bruto en 13, tara
        /// en 26 y neto (bruto - tara) en 39, a la derecha en 10 caracteres; estado en 49 con 10
        /// digitos (4 en movimiento, si no 0); 0x03 en 61; espacios en el resto.
        /// </summary>
        public static byte[] Trama(decimal bruto, decimal tara, bool mov)
        {
            string texto = "\u0002" + new string(' ', 12) + Campo(bruto) + "   " + Campo(tara) + "   " + Campo(bruto - tara)
                + (mov ? 4 : 0).ToString("D10") + "  \u0003";
            return Encoding.ASCII.GetBytes(texto);
        }

        private static string Campo(decimal valor)
        {
            return valor.ToString(CultureInfo.InvariantCulture).PadLeft(10);
        }

        /// <summary>
        /// Escribe la trama cada 200 ms en el dispositivo serie (9600 8N1) hasta que se detiene.
        /// </summary>
        public static void TextoSerie(string dispositivo, byte[] trama, CancellationToken fin)
        {
            using (var puerto = new SerialPort(dispositivo, 9600, Parity.None, 8, StopBits.One))
            {
                puerto.Open();
                while (!fin.IsCancellationRequested)
                {
                    puerto.Write(trama, 0, trama.Length);
                    fin.WaitHandle.WaitOne(200);
                }
            }
        }

        /// <summary>
        /// Escucha en 127.0.0.1:puerto y manda la trama cada 200 ms a cada cliente que se conecta.
        /// </summary>
        public static void TextoTcp(int puerto, byte[] trama, CancellationToken fin)
        {
            Escuchar(puerto, fin, stream =>
            {
                while (!fin.IsCancellationRequested)
                {
                    stream.Write(trama, 0, trama.Length);
                    fin.WaitHandle.WaitOne(200);
                }
            });
        }

        /// <summary>
        /// Registros de cada "esclavo:dir=valor": el valor de 32 bits queda con su palabra baja en
        /// dir y la alta en dir + 1.
        /// </summary>
        public static Dictionary<(byte, int), ushort> Tabla(string[] args, int desde)
        {
            var tabla = new Dictionary<(byte, int), ushort>();
            for (int i = desde; i < args.Length; i++)
            {
                string[] partes = args[i].Split(':', '=');
                byte esclavo = byte.Parse(partes[0]);
                int dir = int.Parse(partes[1]);
                int valor = int.Parse(partes[2]);
                tabla[(esclavo, dir)] = (ushort)valor;
                tabla[(esclavo, dir + 1)] = (ushort)(valor >> 16);
            }
            return tabla;
        }

        /// <summary>
        /// PDU de respuesta del esclavo a la PDU pedida: funcion 3 con los registros de la tabla,
        /// excepcion 01 para otra funcion, 02 para una direccion fuera de la tabla; null si el
        /// esclavo no esta en la tabla, que no contesta, como en una linea compartida.
        /// </summary>
        public static byte[] Responder(Dictionary<(byte, int), ushort> tabla, byte esclavo, byte[] pdu)
        {
            if (!tabla.Keys.Any(k => k.Item1 == esclavo))
            {
                return null;
            }
            if (pdu.Length != 5 || pdu[0] != 3)
            {
                return new byte[] { (byte)(pdu[0] | 0x80), 1 };
            }
            int dir = (pdu[1] << 8) | pdu[2];
            int cantidad = (pdu[3] << 8) | pdu[4];
            var respuesta = new byte[2 + 2 * cantidad];
            respuesta[0] = 3;
            respuesta[1] = (byte)(2 * cantidad);
            for (int i = 0; i < cantidad; i++)
            {
                if (!tabla.TryGetValue((esclavo, dir + i), out ushort valor))
                {
                    return new byte[] { 0x83, 2 };
                }
                respuesta[2 + 2 * i] = (byte)(valor >> 8);
                respuesta[3 + 2 * i] = (byte)valor;
            }
            return respuesta;
        }

        /// <summary>
        /// Esclavos Modbus RTU en el dispositivo serie (9600 8N1). Una pausa de 20 ms sin bytes
        /// cierra la trama recibida; una trama con CRC malo no recibe respuesta.
        /// </summary>
        public static void ModbusRtu(string dispositivo, Dictionary<(byte, int), ushort> tabla, CancellationToken fin)
        {
            using (var puerto = new SerialPort(dispositivo, 9600, Parity.None, 8, StopBits.One))
            {
                puerto.ReadTimeout = 20;
                puerto.Open();
                var trama = new List<byte>();
                while (!fin.IsCancellationRequested)
                {
                    try
                    {
                        trama.Add((byte)puerto.ReadByte());
                        continue;
                    }
                    catch (TimeoutException)
                    {
                    }
                    if (trama.Count >= 4 && Crc(trama, trama.Count - 2) == (trama[trama.Count - 2] | (trama[trama.Count - 1] << 8)))
                    {
                        byte[] respuesta = Responder(tabla, trama[0], trama.GetRange(1, trama.Count - 3).ToArray());
                        if (respuesta != null)
                        {
                            var salida = new List<byte> { trama[0] };
                            salida.AddRange(respuesta);
                            ushort crc = Crc(salida, salida.Count);
                            salida.Add((byte)crc);
                            salida.Add((byte)(crc >> 8));
                            puerto.Write(salida.ToArray(), 0, salida.Count);
                        }
                    }
                    trama.Clear();
                }
            }
        }

        /// <summary>
        /// CRC-16 de Modbus (0xA001 reflejado, inicio 0xFFFF) de los primeros largo bytes.
        /// </summary>
        private static ushort Crc(List<byte> datos, int largo)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < largo; i++)
            {
                crc ^= datos[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Los mismos esclavos por Modbus TCP en 127.0.0.1:puerto: cabecera MBAP, la unidad es el
        /// esclavo y la transaccion vuelve igual.
        /// </summary>
        public static void ModbusTcp(int puerto, Dictionary<(byte, int), ushort> tabla, CancellationToken fin)
        {
            Escuchar(puerto, fin, stream =>
            {
                var cabecera = new byte[7];
                while (Leer(stream, cabecera))
                {
                    var pdu = new byte[((cabecera[4] << 8) | cabecera[5]) - 1];
                    if (!Leer(stream, pdu))
                    {
                        return;
                    }
                    byte[] respuesta = Responder(tabla, cabecera[6], pdu);
                    if (respuesta != null)
                    {
                        var salida = new byte[7 + respuesta.Length];
                        Array.Copy(cabecera, salida, 4);
                        salida[4] = (byte)((respuesta.Length + 1) >> 8);
                        salida[5] = (byte)(respuesta.Length + 1);
                        salida[6] = cabecera[6];
                        respuesta.CopyTo(salida, 7);
                        stream.Write(salida, 0, salida.Length);
                    }
                }
            });
        }

        private static bool Leer(NetworkStream stream, byte[] datos)
        {
            int leidos = 0;
            while (leidos < datos.Length)
            {
                int n = stream.Read(datos, leidos, datos.Length - leidos);
                if (n == 0)
                {
                    return false;
                }
                leidos += n;
            }
            return true;
        }

        /// <summary>
        /// Acepta clientes en 127.0.0.1:puerto y atiende a cada uno en su propio hilo hasta que el
        /// cliente cierra o se detiene el indicador.
        /// </summary>
        private static void Escuchar(int puerto, CancellationToken fin, Action<NetworkStream> atender)
        {
            var escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            using (fin.Register(escucha.Stop))
            {
                while (!fin.IsCancellationRequested)
                {
                    TcpClient cliente;
                    try
                    {
                        cliente = escucha.AcceptTcpClient();
                    }
                    catch (Exception) when (fin.IsCancellationRequested)
                    {
                        return;
                    }
                    new Thread(() =>
                    {
                        using (cliente)
                        {
                            try
                            {
                                atender(cliente.GetStream());
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }
        }
    }
}
