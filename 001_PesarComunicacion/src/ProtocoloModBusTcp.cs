using System;
using System.IO;
using System.Net.Sockets;

namespace Pesar.Comunicacion
{
    /// <summary>
    /// Maestro Modbus TCP sobre un TcpClient, con llamadas bloqueantes y el mismo tiempo de espera
    /// de 1000 ms que ProtocoloModBus.
    /// </summary>
    class ProtocoloModBusTcp
    {
        TcpClient cliente;

        public Boolean connected = false;

        public void connect(String host, ushort port)
        {
            try
            {
                this.cliente = new TcpClient();
                this.cliente.ReceiveTimeout = 1000;
                this.cliente.SendTimeout = 1000;
                this.cliente.Connect(host, port);
                this.connected = true;
            }
            catch
            {
                this.connected = false;
            }
        }

        public void disconnect()
        {
            if (this.cliente != null)
            {
                this.cliente.Close();
            }
            this.connected = false;
        }

        /// <summary>
        /// Lee numInputs registros con la funcion 3. Con una respuesta correcta values recibe los
        /// datos tal como llegan, 2 bytes por registro con el alto primero; con una excepcion, otra
        /// transaccion, sin respuesta o con error de socket, values queda como estaba.
        /// </summary>
        public void ReadHoldingRegister(ushort id, byte unit, ushort startAddress, ushort numInputs, ref byte[] values)
        {
            byte[] Msg = new byte[12];
            Msg[0] = (byte)(id >> 8);               // Transaccion alto
            Msg[1] = (byte)(id);                    // Transaccion bajo
            Msg[5] = 6;                             // Longitud: unidad mas 5 bytes de la PDU (protocolo 0)
            Msg[6] = unit;                          // Unidad (esclavo)
            Msg[7] = 3;                             // Comando
            Msg[8] = (byte)(startAddress >> 8);     // Direccion alto
            Msg[9] = (byte)(startAddress);          // Direccion bajo
            Msg[10] = (byte)(numInputs >> 8);       // Cantidad alto
            Msg[11] = (byte)(numInputs);            // Cantidad bajo

            try
            {
                NetworkStream stream = this.cliente.GetStream();
                // Se descartan restos de una respuesta que llego tarde, para leer solo esta.
                while (stream.DataAvailable)
                {
                    stream.ReadByte();
                }
                stream.Write(Msg, 0, Msg.Length);

                byte[] cabecera = new byte[7];
                this.LeerCompleto(stream, cabecera);
                byte[] pdu = new byte[((cabecera[4] << 8) | cabecera[5]) - 1];
                this.LeerCompleto(stream, pdu);

                if ((((cabecera[0] << 8) | cabecera[1]) == id) && (pdu[0] == 3) && (pdu[1] == 2 * numInputs))
                {
                    byte[] datos = new byte[2 * numInputs];
                    Array.Copy(pdu, 2, datos, 0, datos.Length);
                    values = datos;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lee del socket hasta llenar Respuesta; ReceiveTimeout acota cada espera.
        /// </summary>
        private void LeerCompleto(NetworkStream stream, byte[] Respuesta)
        {
            int leidos = 0;
            while (leidos < Respuesta.Length)
            {
                int n = stream.Read(Respuesta, leidos, Respuesta.Length - leidos);
                if (n == 0)
                {
                    throw new IOException();
                }
                leidos += n;
            }
        }
    }
}
