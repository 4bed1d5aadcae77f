// Sustituto (stand-in) de un indicador de pesaje, no parte del producto: escribe tramas de texto
// por un puerto serie o por TCP en 127.0.0.1, para probar Pesar.Comunicacion sin el equipo real.
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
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
            "     IndicadorSimulado texto-tcp <puerto> <bruto> <tara> [mov]";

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
                            catch (IOException)
                            {
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }
        }
    }
}
