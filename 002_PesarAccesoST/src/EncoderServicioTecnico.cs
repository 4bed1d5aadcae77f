/*
 * Turns a password into a ten-character code through one shared instance. The password's UTF-8
 * bytes are hashed with MD5 and Base64-encoded, then cut and uppercased, and each digit or symbol
 * is replaced by a capital letter.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Pesar.AccesoST
{
    public class EncoderServicioTecnico
    {
        public static EncoderServicioTecnico Instancia
        {
            get
            {
                return _adaptador;
            }
        }
        private static readonly EncoderServicioTecnico _adaptador = new EncoderServicioTecnico();
        private EncoderServicioTecnico()
        {

        }
        public string getPasswordEncoded(string password)
        {
            UTF8Encoding code = new UTF8Encoding();
            var valores = code.GetBytes(password);
            var aux = MD5.Create();
            var hashAux = aux.ComputeHash(valores);

            // A 16-byte MD5 hash always encodes to 24 Base64 characters, so taking the first 10
            // never runs short.
            var hash64 = Convert.ToBase64String(hashAux).Substring(0, 10).ToUpper();
            return this.estandarizar(hash64);
        }
        private string estandarizar(String hash)
        {
            string hashOut = "";
            for (int i = 0; i < hash.Length; i++)
            {
                char valor = hash.ElementAt(i);
                if (!char.IsLetter(valor))
                {
                    // Maps a non-letter to 'A'..'Z' by its character code modulo 26; for example,
                    // '+' (43) gives 43 % 26 = 17, and 17 + 65 = 82, which is 'R'.
                    char c = (char)(((int)(valor % 26) + 65));
                    hashOut += c;
                }
                else
                {
                    hashOut += valor;
                }
            }
            return hashOut;
        }
    }
}
