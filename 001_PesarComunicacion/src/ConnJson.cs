/*
 * Reads and writes indicator connection settings stored as JSON arrays in a "Conexion" folder
 * under the application base directory. Every array element holds IdConfig, a numeric Tipo, Nombre
 * and Ayuda, and the Tipo value decides which class the other fields are read into. There are two
 * parsers: the basic one fills ConnStringJson or ConnModbusJson, and the extended one fills
 * ConnStringJsonCompleto and skips Modbus entries. getConn, ObtenerConexiones and
 * ObtenerConexionesCompleta scan each .json file in that folder and pass its text to one of the
 * two parsers. GuardarEjemplo writes a sample file and parses it back, and a single shared
 * instance is reached through Instancia.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pesar.Comunicacion
{
    public class ConnJson
    {

        #region ENUMS
        /// <summary>
        /// Both parsers read the "Tipo" field as an integer and cast it to this enum, so the member
        /// order fixes the numbers stored in files (String 0, Modbus 1). Reordering or inserting
        /// members changes how existing files are read.
        /// </summary>
        public enum Tipo_Conn {
            String,
            Modbus,
        }

        #endregion

        #region PATRON SINGLETON
        /// <summary>
        /// Created once, when the type is first used. The private constructor below stops other
        /// code from making more instances, so every caller of Instancia shares this object.
        /// </summary>
        private static readonly ConnJson _adaptador = new ConnJson();

        public static ConnJson Instancia
        {
            get
            {
                return _adaptador;
            }
        }
        private ConnJson()
        {
            


        }

        #endregion

        /// <summary>
        /// Ejemplo de configuracion en Json de indicadores compatibles con venum y con modbus
        /// </summary>
        public void GuardarEjemplo()
        {
            // Holds one entry of each connection type, so the written file shows both shapes.
            List<IConnjson> equiposPrueba = new List<IConnjson>();
            // Sample string-protocol entry; its numbers are placeholders that show the shape of
            // each field. It carries the extended fields too, so both parsers read it.
            equiposPrueba.Add(new ConnStringJsonCompleto{
                IdConfig = 2,
                Nombre = "String",
                Tipo = Tipo_Conn.String,
                Car_Fin = 2,
                Car_Inic = 3,
                Car_Mov = 4,
                Long_Bruto = 10,
                Long_Neto = 11,
                Long_Cadena = 12,
                Long_Tara = 13,
                Long_Estado = 15,
                LongVariable = false,
                Mov = 1,
                Pos_Bruto = 10,
                Pos_Estado = 11,
                Pos_Neto = 12,
                Pos_Tara = 15

            });

            // IdConfig is not set here, so this entry is saved with IdConfig 0.
            equiposPrueba.Add(new ConnModbusJson
            {
                Nombre = "Modbus",
                Tipo = Tipo_Conn.Modbus,

                Dir_Bruto = 1,
                Dir_Estado = 1,
                Dir_Neto = 1,
                Dir_Tara = 1,
                Flag_Mov = true,
                Leer_Bruto = true,
                Leer_Estado = true,
                Leer_Neto = true,
                Leer_Tara = true
                
            });



            // Newtonsoft writes each object with all the public properties of its runtime type.
            // The extended entry therefore also writes Ayuda as null and estadoBinario, Sig,
            // Pos_Signo and CadenaConPuntoDec at their defaults, and Tipo is written as its
            // number.
            var json2 = JsonConvert.SerializeObject(equiposPrueba);

            // This is the same folder path that getConn, ObtenerConexiones and
            // ObtenerConexionesCompleta scan.
            var dir = AppDomain.CurrentDomain.BaseDirectory + "Conexion" + Path.DirectorySeparatorChar;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Replaces serializado.json on each call. Because it has the .json extension, later
            // folder scans read it like any other connection file.
            File.WriteAllText(dir + "serializado.json", json2);

            // The parsed list is discarded. The call only reads the written text back through the
            // basic parser, which throws if a required field cannot be converted.
            getConexionesFromTexto(json2);


          
        }

        /// <summary>
        /// Creacion de un objeto Json de la coneccion STRING | Modbus
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        private object[] getPropiedades(IConnjson con)
        {



            // Builds JSON properties for one connection. The same cast is repeated for each field,
            // so con's runtime class must match its Tipo: ConnModbusJson for Modbus,
            // ConnStringJson for String or any other value. Any other pairing makes the cast
            // throw. Ayuda is not among the written properties.
            object[] propiedades;




            switch (con.Tipo)
            {
                case Tipo_Conn.String:
                // Tipo values other than String and Modbus are treated as String here, the same
                // way the basic parser treats them.
                default:

                    propiedades = new object[]
                            {
                    
                    //Comunes a todas las conexiones
                    new JProperty("IdConfig", ((ConnStringJson)con).IdConfig),
                    new JProperty("Tipo", ((ConnStringJson)con).Tipo),
                    new JProperty("Nombre", ((ConnStringJson)con).Nombre),

                    //Especificas para ConnString

                 new JProperty("LongVariable", ((ConnStringJson)con).LongVariable),
                 new JProperty("Car_Inic", ((ConnStringJson)con).Car_Inic),
                 new JProperty("Car_Fin", ((ConnStringJson)con).Car_Fin),
                 new JProperty("Car_Mov", ((ConnStringJson)con).Car_Mov),
                 new JProperty("Pos_Neto", ((ConnStringJson)con).Pos_Neto),
                 new JProperty("Long_Neto", ((ConnStringJson)con).Long_Neto),
                 new JProperty("Pos_Bruto", ((ConnStringJson)con).Pos_Bruto),
                 new JProperty("Long_Bruto", ((ConnStringJson)con).Long_Bruto),
                 new JProperty("Pos_Tara", ((ConnStringJson)con).Pos_Tara),
                 new JProperty("Long_Tara", ((ConnStringJson)con).Long_Tara),
                 new JProperty("Long_Cadena", ((ConnStringJson)con).Long_Cadena),
                 new JProperty("Long_Estado", ((ConnStringJson)con).Long_Estado),
                 new JProperty("Pos_Estado", ((ConnStringJson)con).Pos_Estado),
                 new JProperty("Mov", ((ConnStringJson)con).Mov),


                };
                    break;


                case  Tipo_Conn.Modbus:

                    propiedades = new object[]
                            {
                    
                    //Comunes a todas las conexiones
                    new JProperty("IdConfig", ((ConnModbusJson)con).IdConfig),
                    new JProperty("Tipo", ((ConnModbusJson)con).Tipo),
                    new JProperty("Nombre", ((ConnModbusJson)con).Nombre),
                    //Especificas para COnnModBus

                 new JProperty("Dir_Bruto", ((ConnModbusJson)con).Dir_Bruto),
                 new JProperty("Leer_Bruto",((ConnModbusJson)con).Leer_Bruto),
                 new JProperty("Dir_Tara", ((ConnModbusJson)con).Dir_Tara),
                 new JProperty("Leer_Tara", ((ConnModbusJson)con).Leer_Tara),
                 new JProperty("Dir_Neto", ((ConnModbusJson)con).Dir_Neto),
                 new JProperty("Leer_Neto", ((ConnModbusJson)con).Leer_Neto),
                 new JProperty("Dir_Estado", ((ConnModbusJson)con).Dir_Estado), 
                 new JProperty("Leer_Estado", ((ConnModbusJson)con).Leer_Estado), 
                 new JProperty("Flag_Mov", ((ConnModbusJson)con).Flag_Mov),
 

                };
                    break;

            }

            return propiedades;

        }

        /// <summary>
        /// Obtiene la configuracion para el indicador de los archivos json que se encuentra en el folder de conexiones
        /// </summary>
        /// <param name="idBalanza"></param>
        /// <param name="tipo"></param>
        /// <returns></returns>
        public IConnjson getConn(byte idBalanza, Tipo_Conn tipo)
        {
          
            // Unlike ObtenerConexiones, a missing folder is not created; the method just returns
            // null.
            var dir = AppDomain.CurrentDomain.BaseDirectory + "Conexion" + Path.DirectorySeparatorChar;
            if (!Directory.Exists(dir))
            {
                return null;
            }

            // The extension is lower-cased before the comparison, so ".JSON" files match as well.
            // Only files directly in the folder are listed, not those in subfolders.
            var archivos = Directory.EnumerateFiles(dir).Where(arc => Path.GetExtension(arc).ToLower().Equals(".json")).ToArray();

            foreach (var item in archivos)
            {
                // Each file is parsed in full with the basic parser. A file that fails to parse
                // throws before any later file is checked.
                var conexiones = getConexionesFromTexto(File.ReadAllText(item));

              // The first entry in each file with this id and this type is taken.
              var conex =   conexiones.FirstOrDefault(con => con.IdConfig == idBalanza && con.Tipo == tipo);

                // Returns on the first file that has a match. When two files hold the same id and
                // type, the result depends on the order in which the file system lists them.
                if (conex != null)
                {
                    return conex;
                }

               
            }

           return null;




        }

        /// <summary>
        /// Obtiene un lista de las conexiones de un texto formato json
        /// </summary>
        /// <param name="texto"></param>
        /// <returns></returns>
        public List<IConnjson> getConexionesFromTexto(string texto)
        {
            List<IConnjson> conns = new List<IConnjson>();
            // DeserializeObject without a target type returns a token, so the text must be a
            // top-level JSON array. A single object makes this cast throw.
            var deserializado = (JArray)JsonConvert.DeserializeObject(texto);

            for (int i = 0; i < deserializado.Count; i++)
            {
                //Propiedades comunes de todos los objetos del json

               IConnjson conn;

               // IdConfig must fit in a byte (0 to 255). Ayuda may be missing or null, in which
               // case it reads as null; the cast to string does not fail.
               var idConfig = (byte)deserializado[i]["IdConfig"];
               // Tipo must be a JSON number. An integer that matches no enum member still casts
               // and falls into the default branch below.
               var tipo = (Tipo_Conn)(int)deserializado[i]["Tipo"];
               var nombre = (string)deserializado[i]["Nombre"];
               var ayuda = (string)deserializado[i]["Ayuda"];

                switch (tipo)
                {
                       
                    case Tipo_Conn.String:
                    // Any Tipo other than Modbus builds a ConnStringJson and keeps the Tipo as
                    // read. For example, Tipo 5 gives a ConnStringJson whose Tipo is 5.
                    default:

                       // Each of the string-protocol fields below is read with a non-nullable
                       // cast, so a file lacking any of them fails for the whole text.
                       conn = new ConnStringJson();

                       conn.IdConfig = idConfig;
                       conn.Tipo = tipo;
                       conn.Nombre = nombre;
                       conn.Ayuda = ayuda;

                       ((ConnStringJson)conn).Car_Fin = (byte)deserializado[i]["Car_Fin"];
                       ((ConnStringJson)conn).Car_Inic = (byte)deserializado[i]["Car_Inic"];
                       ((ConnStringJson)conn).Car_Mov = (byte)deserializado[i]["Car_Mov"];
                       ((ConnStringJson)conn).Long_Bruto = (Int32)deserializado[i]["Long_Bruto"];
                       ((ConnStringJson)conn).Long_Cadena = (Int32)deserializado[i]["Long_Cadena"];
                       ((ConnStringJson)conn).Long_Estado = (Int32)deserializado[i]["Long_Estado"];
                       ((ConnStringJson)conn).Long_Neto = (Int32)deserializado[i]["Long_Neto"];
                       ((ConnStringJson)conn).Long_Tara = (Int32)deserializado[i]["Long_Tara"];
                       ((ConnStringJson)conn).LongVariable = (bool)deserializado[i]["LongVariable"];
                       ((ConnStringJson)conn).Mov = (byte)deserializado[i]["Mov"];
                       ((ConnStringJson)conn).Pos_Bruto = (int)deserializado[i]["Pos_Bruto"];
                       ((ConnStringJson)conn).Pos_Estado = (int)deserializado[i]["Pos_Estado"];
                       ((ConnStringJson)conn).Pos_Neto = (int)deserializado[i]["Pos_Neto"];
                       ((ConnStringJson)conn).Pos_Tara = (int)deserializado[i]["Pos_Tara"];

                        break;
                    case Tipo_Conn.Modbus:

                       // The Dir_ fields are read as UInt16, so each address must lie in 0 to
                       // 65535. The Leer_ and Flag_Mov fields must be JSON booleans.
                       conn = new ConnModbusJson();

                       conn.IdConfig = idConfig;
                       conn.Tipo = tipo;
                       conn.Nombre = nombre;
                       conn.Ayuda = ayuda;


                       ((ConnModbusJson)conn).Dir_Bruto = (UInt16)deserializado[i]["Dir_Bruto"];
                       ((ConnModbusJson)conn).Dir_Estado = (UInt16)deserializado[i]["Dir_Estado"];
                       ((ConnModbusJson)conn).Dir_Neto = (UInt16)deserializado[i]["Dir_Neto"];
                       ((ConnModbusJson)conn).Dir_Tara = (UInt16)deserializado[i]["Dir_Tara"];
                       ((ConnModbusJson)conn).Flag_Mov = (bool)deserializado[i]["Flag_Mov"];
                       ((ConnModbusJson)conn).Leer_Bruto = (bool)deserializado[i]["Leer_Bruto"];
                       ((ConnModbusJson)conn).Leer_Estado = (bool)deserializado[i]["Leer_Estado"];
                       ((ConnModbusJson)conn).Leer_Neto = (bool)deserializado[i]["Leer_Neto"];
                       ((ConnModbusJson)conn).Leer_Tara = (bool)deserializado[i]["Leer_Tara"];

                        break;

                }

               // Every array element adds exactly one entry, so the list has as many items as the
               // array, in the same order.
               conns.Add(conn);
            }
            return conns;
        }

        /// <summary>
        /// Obtiene las conexiones de todos los archivos json en la carpeta de conexiones
        /// </summary>
        /// <returns></returns>
        public List<IConnjson> ObtenerConexiones()
        {

            var dir = AppDomain.CurrentDomain.BaseDirectory + "Conexion" + Path.DirectorySeparatorChar;
            if (!Directory.Exists(dir))
            {
                // Creating the missing folder means the first call on a new install returns an
                // empty list.
                Directory.CreateDirectory(dir);
            }

            var result = new List<IConnjson>();

            // Lists only the files directly in the folder.
            var rutas = Directory.GetFiles(dir);

            var archivos = rutas.Where(arc => Path.GetExtension(arc).ToLower() == ".json").ToList();

            foreach (var item in archivos)
            {
                var texto = File.ReadAllText(item);

                var conexiones = getConexionesFromTexto(texto);

                // Entries are appended file by file. Duplicate IdConfig and Tipo pairs across
                // files are all kept.
                result.AddRange(conexiones);
            }

            return result;
        }


        #region Configuracion Venum compatibles con json

        /// <summary>
        /// Obtiene un lista de las conexiones de un texto formato json
        /// </summary>
        /// <param name="texto"></param>
        /// <returns></returns>
        public List<IConnjson> getConexionesFromTextoCompleta(string texto)
        {
            List<IConnjson> conns = new List<IConnjson>();
            // Has the same array requirement as the basic parser, but the output shape differs.
            // Only String entries become ConnStringJsonCompleto, and every other Tipo is dropped.
            var deserializado = (JArray)JsonConvert.DeserializeObject(texto);

            for (int i = 0; i < deserializado.Count; i++)
            {
                //Propiedades comunes de todos los objetos del json

                IConnjson conn;

                var idConfig = (byte)deserializado[i]["IdConfig"];
                var tipo = (Tipo_Conn)(int)deserializado[i]["Tipo"];
                var nombre = (string)deserializado[i]["Nombre"];
                var ayuda = (string)deserializado[i]["Ayuda"];

                switch (tipo)
                {

                    case Tipo_Conn.String:

                        // Besides the basic fields, this branch also requires estadoBinario, Sig,
                        // Pos_Signo and CadenaConPuntoDec. An entry that has only the basic string
                        // fields fails here even though getConexionesFromTexto accepts it.
                        conn = new ConnStringJsonCompleto();

                        conn.IdConfig = idConfig;
                        conn.Tipo = tipo;
                        conn.Nombre = nombre;
                        conn.Ayuda = ayuda;

                        ((ConnStringJsonCompleto)conn).LongVariable = (bool)deserializado[i]["LongVariable"];
                        ((ConnStringJsonCompleto)conn).Car_Inic = (byte)deserializado[i]["Car_Inic"];
                        ((ConnStringJsonCompleto)conn).Car_Fin = (byte)deserializado[i]["Car_Fin"];
                        ((ConnStringJsonCompleto)conn).Long_Cadena = (Int32)deserializado[i]["Long_Cadena"];
                        ((ConnStringJsonCompleto)conn).estadoBinario = (bool)deserializado[i]["estadoBinario"];
                        ((ConnStringJsonCompleto)conn).Long_Estado = (Int32)deserializado[i]["Long_Estado"];

                        ((ConnStringJsonCompleto)conn).Pos_Estado = (int)deserializado[i]["Pos_Estado"];
                        ((ConnStringJsonCompleto)conn).Mov = (byte)deserializado[i]["Mov"];
                        ((ConnStringJsonCompleto)conn).Car_Mov = (byte)deserializado[i]["Car_Mov"];
                        ((ConnStringJsonCompleto)conn).Sig = (int)deserializado[i]["Sig"];
                        
                        ((ConnStringJsonCompleto)conn).Pos_Signo = (int)deserializado[i]["Pos_Signo"];
                        ((ConnStringJsonCompleto)conn).Long_Neto = (Int32)deserializado[i]["Long_Neto"];
                        ((ConnStringJsonCompleto)conn).Pos_Neto = (int)deserializado[i]["Pos_Neto"];
                        ((ConnStringJsonCompleto)conn).Long_Bruto = (Int32)deserializado[i]["Long_Bruto"];
                        ((ConnStringJsonCompleto)conn).Pos_Bruto = (int)deserializado[i]["Pos_Bruto"];
                        ((ConnStringJsonCompleto)conn).Long_Tara = (Int32)deserializado[i]["Long_Tara"];
                        ((ConnStringJsonCompleto)conn).Pos_Tara = (int)deserializado[i]["Pos_Tara"];
                        ((ConnStringJsonCompleto)conn).CadenaConPuntoDec = (bool)deserializado[i]["CadenaConPuntoDec"];

                        // The entry is added inside this case, so the returned list can be shorter
                        // than the array. An array of three entries with one Modbus entry yields
                        // two items.
                        conns.Add(conn);

                        break;
                    // Modbus entries are read for their common fields and then discarded.
                    case Tipo_Conn.Modbus:


                        //no regresa nada en modbus
                    
                        break;
                    // Unknown Tipo values are also discarded; the basic parser instead treats them
                    // as String.
                    default:

                        

                        break;

                }
            }
            return conns;
        }

        /// <summary>
        /// Obtiene las conexiones de todos los archivos json en la carpeta de conexiones
        /// </summary>
        /// <returns></returns>
        public List<IConnjson> ObtenerConexionesCompleta()
        {

            // Scans the folder the same way as ObtenerConexiones but uses the extended parser, so
            // files that hold only Modbus entries add nothing.
            var dir = AppDomain.CurrentDomain.BaseDirectory + "Conexion" + Path.DirectorySeparatorChar;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var result = new List<IConnjson>();

            // Only top-level files are read; subfolders are ignored.
            var rutas = Directory.GetFiles(dir);

            var archivos = rutas.Where(arc => Path.GetExtension(arc).ToLower() == ".json").ToList();

            foreach (var item in archivos)
            {
                var texto = File.ReadAllText(item);

                // A file whose string entries lack any extended field throws here and stops the
                // whole scan.
                var conexiones = getConexionesFromTextoCompleta(texto);

                result.AddRange(conexiones);
            }

            return result;
        }


        #endregion

    }

    /// <summary>
    /// Holds the string-protocol settings read by getConexionesFromTexto and written by
    /// getPropiedades. It is a separate class from ConnStringJsonCompleto, not a base class, so
    /// casting one to the other throws.
    /// </summary>
    public class ConnStringJson: IConnjson
    {

        #region DATA ELEMEN


        public byte IdConfig { get; set; }

        /// <summary>
        /// Kept as read from the file, so it may hold a number that matches no enum member.
        /// </summary>
        public ConnJson.Tipo_Conn Tipo { get; set; }
        public string Nombre { get; set; }
        public string Ayuda { get; set; }
        public bool LongVariable { get; set; }
        public byte Car_Inic { get; set; }
        public byte Car_Fin { get; set; }
        public byte Car_Mov { get; set; }
        public Int32 Long_Neto { get; set; }
        public int Pos_Neto { get; set; }
        public Int32 Long_Bruto { get; set; }
        public int Pos_Bruto { get; set; }
        public Int32 Long_Tara { get; set; }
        public int Pos_Tara { get; set; }
        public Int32 Long_Cadena { get; set; }
        public Int32 Long_Estado { get; set; }
        public int Pos_Estado    {get; set;}

        public byte Mov { get; set; }

        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Both parsers create the object with this empty constructor and then set each property
        /// one by one.
        /// </summary>
        public ConnStringJson()
        {

        }

        #endregion

    }

    /// <summary>
    /// Holds the extended string-protocol settings. They are the basic fields plus estadoBinario,
    /// Sig, Pos_Signo and CadenaConPuntoDec, and only getConexionesFromTextoCompleta fills them.
    /// </summary>
    public class ConnStringJsonCompleto : IConnjson
    {

        #region DATA ELEMEN


        public byte IdConfig { get; set; }

        public ConnJson.Tipo_Conn Tipo { get; set; }
        public string Nombre { get; set; }
        public string Ayuda { get; set; }
        public bool LongVariable { get; set; }
        public byte Car_Inic { get; set; }
        public byte Car_Fin { get; set; }
        public Int32 Long_Cadena { get; set; }

        public bool estadoBinario { get; set; }
        public Int32 Long_Estado { get; set; }
        public int Pos_Estado { get; set; }

        public byte Mov { get; set; }
        public byte Car_Mov { get; set; }
        /// <summary>
        /// Read from the JSON key "Sig", while the position beside it uses the key "Pos_Signo". The
        /// property names and the keys must stay in step with the parser.
        /// </summary>
        public int Sig { get; set; }
        public int Pos_Signo { get; set; }
        public Int32 Long_Neto { get; set; }
        public int Pos_Neto { get; set; }
        public Int32 Long_Bruto { get; set; }
        public int Pos_Bruto { get; set; }
        public Int32 Long_Tara { get; set; }
        public int Pos_Tara { get; set; }
        public bool CadenaConPuntoDec { get; set; }


        #endregion

        #region CONSTRUCTOR

        public ConnStringJsonCompleto()
        {

        }

        #endregion

    }
    /// <summary>
    /// Holds the Modbus settings: each Dir_ address pairs with a Leer_ flag, and Flag_Mov is a
    /// boolean. Only Tipo Modbus entries in the basic parser produce this class.
    /// </summary>
    public class ConnModbusJson : IConnjson
    {

        #region DATA ELEMEN


        public byte IdConfig { get; set; }

        public ConnJson.Tipo_Conn Tipo { get; set; }
        public string Nombre { get; set; }
        public string Ayuda { get; set; }
        /// <summary>
        /// The addresses are 16-bit unsigned values, matching the UInt16 casts used when parsing.
        /// </summary>
        public UInt16 Dir_Bruto { get; set; }
        public bool Leer_Bruto { get; set; }
        public UInt16 Dir_Tara { get; set; }
        public bool Leer_Tara { get; set; }
        public UInt16 Dir_Neto { get; set; }
        public bool Leer_Neto { get; set; }
        public bool Flag_Mov { get; set; }
        public UInt16 Dir_Estado { get; set; }
        public bool Leer_Estado{get; set;}


        #endregion

        #region CONSTRUCTOR

        public ConnModbusJson()
        {

        }

        #endregion

    }
}
