/*
 * Describes a connection setting: a byte IdConfig, a ConnJson.Tipo_Conn kind, and string Nombre
 * and Ayuda.
 */
using System.Net.Sockets;
using System.IO.Ports;
using Newtonsoft.Json;

namespace Pesar.Comunicacion
{
    public interface IConnjson
    {
        byte IdConfig { get; set; }
        ConnJson.Tipo_Conn Tipo { get; set; }
        string Nombre { get; set; }
        string Ayuda { get; set; }
    }
}
