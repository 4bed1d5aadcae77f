/*
 * Acts as a Modbus RTU master over one serial port kept in a field: open swaps in a newly
 * configured port, SendFc3 reads holding registers and SendFc16 writes them. Each send clears both
 * buffers, builds the frame with ContruirMensajeModBus and its CRC from CalcularCRC, and writes
 * it. GetResponse then waits for a reply of the exact expected length, which is accepted only if
 * VerificarRespuesta matches its CRC. A closed port, timeout, I/O error or CRC mismatch all yield
 * false rather than an exception, so open must succeed before any send. ModRTU_CRC gives the same
 * checksum for a slice, byte-swapped.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;

namespace Pesar.Comunicacion
{
    class ProtocoloModBus
    {
        /// <summary>
        /// The port shared by every method starts unconfigured and closed, so both send methods
        /// return false until open succeeds.
        /// </summary>
        SerialPort port = new SerialPort();

        public Boolean open(String com, 
                             int baudrate,
                             Parity parity, 
                             int dataBits, 
                             StopBits stopBits)
        {
            // Each open replaces the port object; the earlier one is closed first, so its device
            // is free to open again.
            this.port.Close();
            this.port = new SerialPort(com, 
                baudrate, 
                parity, 
                dataBits, 
                stopBits);
            // GetResponse also uses ReadTimeout as its own wait limit, so replies get 1000 ms in
            // total.
            this.port.ReadTimeout = 1000;
            this.port.WriteTimeout = 1000;

            try
            {
                this.port.Open();
                return true;
            }
            catch
            {
                // A port that is missing or already in use ends here; the field still holds the
                // new, closed port.
                return false;
            }
        }

        public Boolean close()
        {
            try
            {
                this.port.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills bytes 0–5 with the slave id, the function and the big-endian address and count,
        /// and puts the CRC in the last two bytes, low byte first. The caller must size the array
        /// and fill any payload first, since the CRC covers every byte but the last two. For
        /// example, Direccion 0x0102 gives bytes 01 02.
        /// </summary>
        private void ContruirMensajeModBus(byte Esclavo,
            byte Comando,
            ushort Direccion,
            ushort Longitud,
            ref byte[] Mensaje)
        {
            byte[] crc = new byte[2];
            Mensaje[0] = Esclavo;         // Agrega ID al arreglo
            Mensaje[1] = Comando;         // Agrega comando al arreglo
            Mensaje[2] = (byte)(Direccion >> 8);    // Agrega dato direccion alto
            Mensaje[3] = (byte)(Direccion);         // Agrega dato direccion bajo
            Mensaje[4] = (byte)(Longitud >> 8);     // Longitud direccion alto
            Mensaje[5] = (byte)(Longitud);          // Longitud direccion bajo
            this.CalcularCRC(Mensaje, ref crc);    // Llamada funcion de CRC
            Mensaje[Mensaje.Length - 2] = crc[0];                // Agrega CRC bajo
            Mensaje[Mensaje.Length - 1] = crc[1];                // Agrega CRC alto
        }


        /// <summary>
        /// Recomputes the CRC over all but the trailer and compares it with the last two bytes, low
        /// byte first; nothing else in the reply is checked.
        /// </summary>
        private Boolean VerificarRespuesta(byte[] Respuesta)
        {
            byte[] crc = new byte[2];
            this.CalcularCRC(Respuesta, ref crc);

            if((crc[0] == Respuesta[(Respuesta.Length - 2)]) &&
               (crc[1] == Respuesta[(Respuesta.Length - 1)]))
            {
                return true;
            }
            else
            {
                return false;
            }
        }



        private void GetResponse(ref byte[] Respuesta)
        {

            Stopwatch watch = new Stopwatch();

                watch.Start();
                // Polls BytesToRead without sleeping until the whole expected length is buffered,
                // so a shorter reply ends in the timeout below.
                while( (this.port.BytesToRead < Respuesta.Length) && (watch.ElapsedMilliseconds < this.port.ReadTimeout))
                {

                }

                if(watch.ElapsedMilliseconds >= this.port.ReadTimeout)
                {
                    watch.Stop();
                    throw new TimeoutException();
                }
                // By this point at least Respuesta.Length bytes are buffered, so one Read fills
                // the array from index 0.
                this.port.Read(Respuesta, 0, Respuesta.Length);
             
        }

        public Boolean SendFc16(Byte Esclavo, ushort Direccion, ushort Longitud, short[] ArregloAEscribir)
        {
            if(this.port.IsOpen)
            {
                // Clearing both buffers drops stale bytes, so the reply read next starts at index
                // 0.
                this.port.DiscardOutBuffer();
                this.port.DiscardInBuffer();
                // The request is 7 header bytes plus 2 per register plus 2 CRC bytes, so Longitud
                // 3 gives 15 bytes; the reply echoes id, function, address and count plus CRC,
                // which is 8 bytes.
                byte[] Msg = new byte[9 + 2 * Longitud];
                byte[] RespMsg = new byte[8];

                Msg[6] = (byte)(2  * Longitud);
                for(int Contador=0;Contador < Longitud; Contador++)
                {
                    // Each value goes high byte first; ArregloAEscribir must hold at least
                    // Longitud entries.
                    Msg[7 + 2 * Contador] = (byte)(ArregloAEscribir[Contador] >> 8);
                    Msg[8 + 2 * Contador] = (byte)(ArregloAEscribir[Contador]); 
                }
                // The payload is written before this call because the CRC computed inside covers
                // it.
                this.ContruirMensajeModBus(Esclavo, 16, Direccion, Longitud, ref Msg);

                try
                {
                    this.port.Write(Msg, 0, Msg.Length);
                    this.GetResponse(ref RespMsg);
                }
                catch(TimeoutException)
                {
                    return false;
                }
                catch(Exception)
                {
                    // The caller cannot tell a timeout from a write error; both give false.
                    return false;
                }

                if(this.VerificarRespuesta(RespMsg))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        public Boolean SendFc3(Byte Esclavo, ushort Direccion, ushort Longitud, ref short[] ArregloLeido)
        {
            if (this.port.IsOpen)
            {
                this.port.DiscardOutBuffer();
                this.port.DiscardInBuffer();

                byte[] Msg = new byte[8];
                // The reply holds the id, function and byte count, then 2 bytes per register, then
                // the CRC; Longitud 2 gives 9 bytes.
                byte[] RespMsg = new byte[5 + 2 * Longitud];

                this.ContruirMensajeModBus(Esclavo, 3, Direccion, Longitud, ref Msg);

                try
                {
                    this.port.Write(Msg, 0, Msg.Length);
                    this.GetResponse(ref RespMsg);
                }
                catch (TimeoutException)
                {
                    return false;
                }
                catch(Exception)
                {
                    return false;
                }

                if(this.VerificarRespuesta(RespMsg))
                {
                    // (Length - 5) / 2 equals Longitud, so ArregloLeido needs at least that many
                    // slots.
                    for(int Contador=0;Contador < ((RespMsg.Length - 5) / 2); Contador++)
                    {
                        // Builds each register big-endian: bytes 0x12 0x34 give 0x1234. The short
                        // cast wraps large values, so 0xFFFF becomes -1.
                        ArregloLeido[Contador] = RespMsg[2 * Contador + 3];
                        ArregloLeido[Contador] <<= 8;
                        ArregloLeido[Contador] += RespMsg[2 * Contador + 4];
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Computes CRC-16 with the Modbus settings: it starts at 0xFFFF and uses reflected
        /// polynomial 0xA001. It covers the whole array except its last two bytes, which are the
        /// CRC slot, and stores the low byte at index 0.
        /// </summary>
        private void CalcularCRC(byte[] DatosAVerificar, ref byte[] CRCRespuesta)
        {
            UInt16 CRC = 0xFFFF;

            for (int Contador = 0; Contador < DatosAVerificar.Length - 2; Contador++)
            {
                CRC ^= DatosAVerificar[Contador];

                for (int i = 0; i < 8; i++)
                {
                    UInt16 LSB = (UInt16)(CRC & 0x0001);
                    CRC = (UInt16)((CRC >> 1) & 0x7FFF);

                    if (LSB == 1)
                    {
                        CRC = (UInt16)(CRC ^ 0xA001);
                    }
                }
            }
            CRCRespuesta[1] = (byte)((CRC >> 8) & 0xFF);
            CRCRespuesta[0] = (byte)(CRC & 0xFF);
        }


        /// <summary>
        /// Computes the same CRC over buf[dir] to buf[dir + len - 1] and returns it byte-swapped,
        /// so a CRC of 0x4B37 comes back as 0x374B.
        /// </summary>
        public UInt16 ModRTU_CRC(byte[] buf, int dir, int len)
        {
            UInt16 crc = 0xFFFF;

            for (int pos = dir; pos < dir + len; pos++)
            {
                crc ^= buf[pos];        // XOR byte into least sig. byte of crc

                for (int i = 8; i != 0; i--)
                {    // Loop over each bit
                    if ((crc & 0x0001) != 0)
                    {      // If the LSB is set
                        crc >>= 1;                    // Shift right and XOR 0xA001
                        crc ^= 0xA001;
                    }
                    else                            // Else LSB is not set
                        crc >>= 1;                    // Just shift right
                }
            }

            // Note, this number has low and high bytes swapped, so use it accordingly (or swap bytes)
            return (UInt16)(((crc & 0xff00) >> 8) | ((crc & 0x00ff) << 8));
        }
    }
}
