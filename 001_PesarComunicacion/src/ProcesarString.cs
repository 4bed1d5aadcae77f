/*
 * Finds one weight frame in a receive buffer, parses it and removes it. recuperarPeso locates the
 * frame by start byte, end byte or fixed length, as FormatoString says. It shifts the frame to
 * index 0, lowering indice by the bytes dropped, and hands it to the fixed-offset or
 * variable-length parser, which writes into valores. Only a parsed frame returns true, and bytes
 * after it stay for the next call. Both connection classes call it under their lock, because their
 * reporting thread reads valores.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Pesar.Comunicacion
{
    public static class ProcesarString
    {
        /// <summary>
        /// Changes buffer in place, and indice tracks how many bytes it holds. On false, valores
        /// may be partly updated.
        /// </summary>
        public static bool recuperarPeso(ref byte[] buffer, ref int indice, FormatoString formato, ref Weights valores)
        {
            int inicio = -1;
            int fin = -1;
            // Fixed frame with no start byte: the frame is the LargoCadena bytes that end at the
            // first end byte.
            if (formato.Char_inic == 0 && !formato.LongVariable)
            {
                fin = Array.IndexOf(buffer, formato.Char_fin, 0);
                if (fin < 0)
                {
                    return false;
                }
                if (fin < formato.LargoCadena - 1)//no puede haber un fin de cadena antes del largo estipulado
                {
                    //retengo en buffer hasta fin
                    Array.Copy(buffer, fin + 1, buffer, 0, buffer.Length - (fin + 1));
                    Array.Clear(buffer, buffer.Length - (fin + 1), fin + 1);
                    indice -= fin + 1;
                    if (indice < 0)
                    {
                        indice = 0;
                    }
                    return false;
                }
                
                // Shifts the frame to 0. With LargoCadena 62 and the end at 70, nine bytes are
                // dropped and the end moves to 61, where the search below finds it again.
                Array.Copy(buffer, fin + 1 - formato.LargoCadena, buffer, 0, buffer.Length - (fin + 1 - formato.LargoCadena));
                Array.Clear(buffer, buffer.Length - (fin + 1 - formato.LargoCadena), fin + 1 - formato.LargoCadena);
                indice -= fin + 1 - formato.LargoCadena;
                if (indice < 0)
                {
                    indice = 0;
                }
                fin = Array.IndexOf(buffer, formato.Char_fin, 0);
               
            }
            
            else if (formato.Char_fin == 0)
            {
                // End byte 0: the frame runs from one start byte to the next one.
                inicio = Array.IndexOf(buffer, formato.Char_inic);
                if (inicio == -1)
                {
                    // With no start byte anywhere, all held bytes are discarded.
                    indice = 0;
                    Array.Clear(buffer, 0, buffer.Length);
                    return false;
                }
                //descarto sobrante antes de buscar fin de cadena
                if (inicio > 0)
                {
                    Array.Copy(buffer, inicio, buffer, 0, buffer.Length - inicio);
                    Array.Clear(buffer, buffer.Length - inicio, inicio);
                    indice -= inicio;
                    if (indice < 0)
                    {
                        indice = 0;
                    }
                }
                //leo fin de cadena apenas al comienzo del string luego del inicio
                fin = Array.IndexOf(buffer, formato.Char_inic, 1);
                // Until a second start byte arrives, the frame is incomplete and is kept.
                if (fin == -1)
                {
                    return false;
                }
                
            }
            else
            {
                // Sin caracter de inicio, la trama empieza en el primer byte que queda: los ya leidos
                // quedan en 0.
                inicio = formato.Char_inic == 0 ? Array.FindIndex(buffer, b => b != 0) : Array.IndexOf(buffer, formato.Char_inic);
                if (inicio == -1)
                {
                    indice = 0;
                    Array.Clear(buffer, 0, buffer.Length);
                    return false;
                }
                //descarto sobrante antes de buscar fin de cadena
                if (inicio > 0)
                {
                    Array.Copy(buffer, inicio, buffer, 0, buffer.Length - inicio);
                    Array.Clear(buffer, buffer.Length - inicio, inicio);
                    indice -= inicio;
                    if (indice < 0)
                    {
                        indice = 0;
                    }
                }
                //leo fin de cadena
                fin = Array.IndexOf(buffer, formato.Char_fin);
                // With no end byte yet, the partial frame stays at 0 to wait for more bytes.
                if (fin == -1)
                {
                    return false;
                }
                
            }
            
            // A variable frame is only cleared up to its end, and indice is not reduced. A fixed
            // frame is shifted out by LargoCadena. Without an end character, fin is the start of the
            // next frame, which stays.
            int largo = formato.Char_fin == 0 ? fin : fin + 1;
            // If the parser fails, nothing is removed and false is returned.
            if (formato.LongVariable)
            {
                if (analizaLongitudVariable(fin, formato, ref buffer,ref valores))
                {
                    Array.Clear(buffer, 0, largo);
                    return true;
                }
            }
            else
            {
                if (analizaLongituFija(fin, formato, ref buffer, ref valores))
                {
                    Array.Copy(buffer, largo, buffer, 0, buffer.Length - largo);
                    Array.Clear(buffer, buffer.Length - largo, largo);
                    indice -= largo;
                    if (indice < 0)
                    {
                        indice = 0;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses a frame aligned at 0 whose end byte is at LargoCadena - 1, and rejects any other
        /// end position. Status is read before the weights, so motion is already set when a weight
        /// fails to parse.
        /// </summary>
        private static bool analizaLongituFija(int fin, FormatoString formato, ref byte[] buffer, ref Weights valores)
        {
            float fTemp = 0;
            int bTemp = -1;
            byte  pesosLeidos = 0;
            bool negativo = false;
            
            
            if (fin != formato.LargoCadena - 1)
            {
                return false;
            }
            // Motion is found in one of three ways: a bit mask on a status byte, a bit mask on a
            // text number, or Char_mov at InicEstado.
            if (formato.EstadoBinario)
            {
                byte estado = buffer[formato.InicEstado];
                if (formato.LogicaEquilibrio)
                {
                    valores.Movimiento = ((estado & (byte)formato.PalabraMov) == 0);
                }
                else
                {
                    valores.Movimiento = ((estado & (byte)formato.PalabraMov) != 0);
                }
            }
            else if (formato.LargoEstado != 0)
            {
                // The text status is parsed as an integer, with spaces and a sign allowed.
                // "0000000004" gives 4, and with the default mask 4 & 0x04 sets motion.
                if (!int.TryParse(Encoding.UTF8.GetString(buffer, formato.InicEstado, formato.LargoEstado), NumberStyles.Any, CultureInfo.InvariantCulture, out bTemp))
                {
                    valores.Neto = valores.Tara = valores.Bruto = 0;
                    valores.Movimiento = false;
                    return false;
                }
                valores.Movimiento = ((bTemp & formato.PalabraMov) != 0);
                if (formato.LogicaEquilibrio)
                {
                    valores.Movimiento = !valores.Movimiento;
                }
            }
            else
            {
                // Motion is set only if the first Char_mov in the whole buffer sits exactly at
                // InicEstado; an earlier occurrence hides it.
                bTemp = Array.IndexOf<byte>(buffer, formato.Char_mov);
                if (bTemp == formato.InicEstado)
                {
                    valores.Movimiento = true;
                }
                else
                {
                    valores.Movimiento = false;
                }

                if (formato.LogicaEquilibrio)
                {
                    valores.Movimiento = !valores.Movimiento;
                }
            }
            if (formato.EstadoBinario)
            {
                // The sign comes from a flag byte and is applied only to net.
                negativo = (buffer[formato.InicioSigno] & (byte)formato.PalabraSigno) != 0; 
            }

            if (formato.LargoBruto != 0)
            {
                // Each field must lie within the buffer, because GetString throws past its end. A
                // comma becomes the invariant point, so " 00012,50" parses to 12.5. Any failed
                // field zeroes all three weights and rejects the frame.
                if(!float.TryParse(Encoding.UTF8.GetString(buffer, formato.InicBruto, formato.LargoBruto).Replace(',',CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator[0]), NumberStyles.Any, CultureInfo.InvariantCulture, out fTemp))
                {
                    valores.Neto = valores.Tara = valores.Bruto = 0;
                    return false;
                }
                valores.Bruto = fTemp;
                pesosLeidos |= 0x01;
            }
            if (formato.LargoTara != 0)
            {
                if (!float.TryParse(Encoding.UTF8.GetString(buffer, formato.InicTara, formato.LargoTara).Replace(',', CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator[0]), NumberStyles.Any, CultureInfo.InvariantCulture, out fTemp))
                {
                    valores.Neto = valores.Tara = valores.Bruto = 0;
                    return false;
                }
                valores.Tara = fTemp;
                pesosLeidos |= 0x02;
            }
            if (formato.LargoNeto != 0)
            {
                if (!float.TryParse(Encoding.UTF8.GetString(buffer, formato.InicNeto, formato.LargoNeto).Replace(',', CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator[0]), NumberStyles.Any, CultureInfo.InvariantCulture, out fTemp))
                {
                    valores.Neto = valores.Tara = valores.Bruto = 0;
                    return false;
                }
                valores.Neto = fTemp;
                pesosLeidos |= 0x04;
                if (negativo)
                {
                    valores.Neto *= -1;
                }
            }
            // Derives the weights not sent: gross 150 and tare 20 (0x03) give net 130, and gross
            // with net (0x05) gives tare. With 0x02 only tare changes, and gross and net keep
            // earlier values.
            switch (pesosLeidos)
            {
                case 0x00:
                    break;
                case 0x01:
                    valores.Tara = 0;
                    valores.Neto = valores.Bruto;
                    break;
                case 0x02:
                    break;
                case 0x03:
                    valores.Neto = valores.Bruto - valores.Tara;
                    break;
                case 0x04:
                    valores.Tara = 0;
                    valores.Bruto = valores.Neto;
                    break;
                case 0x05:
                    valores.Tara = valores.Bruto - valores.Neto;           
                    break;
                case 0x06:
                    valores.Bruto = valores.Tara + valores.Neto;
                    break;
                case 0x07:
                    break;
                default:
                    return false;
            }
            // Applied after the derivation, so all three weights share one scale: gross text 1500
            // with PuntoDecimal 1 becomes 150.
            if (!formato.CadenaConPuntoDec && formato.PuntoDecimal > 0)
            {
                float divisor = (float)Math.Pow(10, formato.PuntoDecimal);
                valores.Tara /= divisor;
                valores.Neto /= divisor;
                valores.Bruto /= divisor;
            }
            return true;
        }

        /// <summary>
        /// Gathers every digit, '.' and '-' before the end character into a single number, taken as
        /// both gross and net with tare 0. Motion is detected if Char_mov appears in the frame,
        /// before the end character.
        /// </summary>
        private static bool analizaLongitudVariable(int fin, FormatoString formato, ref byte[] buffer, ref Weights valores)
        {
            float fTemp =0;
            string sTemp = "";
            byte[] digitos = new byte[100];
            if (Array.IndexOf(buffer, formato.Char_mov, 0, fin) != -1)
            {
                valores.Movimiento = true;
            }
            else
            {
                valores.Movimiento = false;
            }

            if (formato.LogicaEquilibrio)
            {
                valores.Movimiento = !valores.Movimiento;
            }

            int indDigitos = 0;
            for (int i = 0; i < fin; i++)
            {
                // Digits from every field are joined, and '+', spaces and letters are skipped. "W
                // +12.50 kg" gives 12.50, while "S1 12.5" gives 112.5.
                if ((buffer[i] < 0x3a && buffer[i] > 0x2f)||(buffer[i] == 0x2e)||(buffer[i] == 0x2d))
                {
                    digitos[indDigitos] = buffer[i];
                    indDigitos++;
                }
            }
            sTemp += Encoding.UTF8.GetString(digitos, 0, indDigitos);
            // With no digits the string is empty and fails to parse, so the weights are zeroed and
            // false is returned.
            if ((float.TryParse(sTemp, NumberStyles.Any, CultureInfo.InvariantCulture, out fTemp)))
            {
                valores.Tara = 0;
                valores.Bruto = valores.Neto = fTemp;
                if (!formato.CadenaConPuntoDec && formato.PuntoDecimal > 0)
                {
                    float divisor = (float)Math.Pow(10, formato.PuntoDecimal);
                    valores.Neto /= divisor;
                    valores.Bruto /= divisor;
                }
                return true;
            }
            else
            {
                valores.Neto = valores.Tara = valores.Bruto = 0;
                return false;
            }
        }
    }
}
