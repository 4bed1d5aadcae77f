using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;

namespace Pesar.Comunicacion
{
    /// <summary>
    /// Clase para realizar las opercoines de comunicacion utilizando el protocolo ModBus.
    /// </summary>
    public class ConnModbus: IConexion
    {
        #region VARIABLES

        /// <summary>
        /// lista de indicadores ModBus seleccionados.
        /// </summary>
      public List<IndicadorModbus> Indicadores { get; set; }  //la lista de los equipos Modbus que se van a leer

      /// <summary>
      /// Manages the serial port; opened in iniciarCaptura and closed in terminarCaptura.
      /// </summary>
      private ProtocoloModBus Modcom = new ProtocoloModBus(); //instancia de la clase ProtocoloModBus para realizar la comunicacion.
      private System.Timers.Timer timer1 = new System.Timers.Timer(100); //Temporizador para realizar la lectura de los puertos.
      private bool newWeightToRead = false; //booleano para indicar si hay datos nuevos o no.
      private bool detenido = false; //terminarCaptura ya detuvo el temporizador.
      private object bloqueo = new object(); //protege los valores leidos entre el temporizador y GetWeights.
      public PortProperties properties = new PortProperties(); //Propiedades de la comunicacion de puerto
      /// <summary>
      /// Index into Indicadores for round-robin polling; each timer tick reads one indicator and
      /// then advances.
      /// </summary>
      private int numEqui=0; //numero de equipo a leer en la lista Indicadores
      private float neto; //variable que tiene el valor del peso neto
      private float bruto; //variable que tiene el valor del peso bruto
      private float tara; //variable que tiene el valor del peso tara
      private bool movimiento; //variable que tene si el indicador esta en movimeinto

      private byte IdEquipo; //Slave del equipo conectado en el puerto RS
      #endregion

        /// <summary>
        /// variable del intervalo de milisegundos que el timer estara en run(activo) Default 100.
        /// </summary>
        private int interval = 100;
        public int Interval
        {
            get { return interval; }
            set { interval = value; }
        }  

         /// <summary>
      /// Constructor por default.
         /// </summary>
      /// <param name="equipos"></param>
        public ConnModbus(List<IndicadorModbus> equipos)
        {

            // The list is kept by reference; an empty list makes ElementAt throw on the first
            // tick.
            Indicadores = equipos; //guarda la lista en la variable Indicadores
        }

        /// <summary>
        /// Metodo encargado de iniciar la comunicacion en el puerto
        /// </summary>
        /// <returns></returns>
        private  bool iniciarCaptura()
        {
            // On a failed open, GetWeights marks the work cancelled and returns without starting
            // the timer.
            if (Modcom.open(properties.com, properties.baudrate, properties.parity, properties.dataBits, properties.stopBits))//Si logró iniciar el puerto Serial
            {
                
                SetTimer(); //se realiza la activaion del temporizador
                return true;
            }

            else //errores al iniciar el puerto serial.
            {
                return false;
            }
        }
        /// <summary>
        /// Metodo encargado de detener la comunicacion con el puerto.
        /// </summary>
        /// <returns></returns>
        private bool  terminarCaptura()
        {

            // Waits for an Elapsed call in progress, so none uses the port while it is being closed,
            // and marks the timer stopped so no later call turns it back on.
            lock (bloqueo)
            {
                detenido = true;
                timer1.Stop();
            }
            return Modcom.close();
        }

        /// <summary>
        /// Inicaliza el Timer1 (temporizador)
        /// </summary>
        private void SetTimer()
        {
            detenido = false; //una nueva captura vuelve a leer
            // Create a new instance of the Timer class
            timer1 = new System.Timers.Timer(interval);
            // Configure the Elapsed call-back
            timer1.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            // Enable automatic reset
            timer1.AutoReset = true;
            // Start the Timer
            timer1.Enabled = true;
        }

        /// <summary>
        /// Metodo encargadoi de leer los datos : peso bruto,tara,neto y si esta en movimeinto
        /// </summary>
        /// <returns></returns>
        private bool leerValores()
        {
            //variables auxiliares para almacenar los valores que se reciben del indicador.
            short[] resultados =new short[2] ; //variable auxiliar para almacenar el valor del peso en formato de entero.
            Int32 num = 0; //variable auxiliar para almacenar el valor del peso en formato de enter.
            // Bit mask of the weights read on this pass: 1 for gross, 2 for tare, 4 for net; the
            // switch below derives the missing ones.
            byte check = 0; //variable auxiliar para realizar un comprobación.

            IdEquipo = Indicadores.ElementAt(numEqui).Slave; //se obtiene el slave del equipo para fijar la propiedad Indicador            
            
            //verifica si se va a leer el valor del bruto
            if (Indicadores.ElementAt(numEqui).HabilitBruto)
            {
                
                if (Modcom.SendFc3(Indicadores.ElementAt(numEqui).Slave, Indicadores.ElementAt(numEqui).DirBruto, 2, ref resultados))
                {
                    // Two 16-bit registers are combined with the low word first; masking the low
                    // word prevents sign extension, e.g. regs [0x0001, 0x0002] give 0x00020001 =
                    // 131073.
                    num = (resultados[1] << 16) | (resultados[0] & 0xffff); //se convierte la variable short en una variable Int.
                    // PuntoDec is the number of decimal places: raw 12345 with PuntoDec 2 becomes
                    // 123.45.
                    bruto = num / (float)Math.Pow(10, Indicadores.ElementAt(numEqui).PuntoDec); //se convier de Int a Float y se guarda en la variable leida
                   check = (byte)(check | 0x01); //se agrega a indicar la variable check.

                }
                else //si no se leyó preciso
                {
                    // Any failed read aborts the whole indicator for this tick, leaving fields
                    // partly updated but not reported.
                    return false;
                }
            }
            
            //verifica si se va a leer el valor de la tara
            if (Indicadores.ElementAt(numEqui).HabilitTara)
            {
                
                if (Modcom.SendFc3(Indicadores.ElementAt(numEqui).Slave, Indicadores.ElementAt(numEqui).DirTara, 2, ref resultados))
                {
                    num = (resultados[1] << 16) | (resultados[0] & 0xffff);//se convierte la variable short en una variable Int.
                    tara = num / (float)Math.Pow(10, Indicadores.ElementAt(numEqui).PuntoDec); //se convier de Int a Float y se guarda en la variable leida
                    check = (byte)(check | 0x02);//se agrega a indicar la variable check.

                }
                else //si no se leyó preciso
                {
                    return false;
                }
            }

            //verifica si se va a leer el valor del neto
            if (Indicadores.ElementAt(numEqui).HabilitNeto)
            {

                
                if (Modcom.SendFc3(Indicadores.ElementAt(numEqui).Slave, Indicadores.ElementAt(numEqui).DirNeto, 2, ref resultados))
                {
                    num= (resultados[1] << 16) | (resultados[0] & 0xffff);
                    this.neto = num / (float)Math.Pow(10, Indicadores.ElementAt(numEqui).PuntoDec);
                    check = (byte)(check | 0x04);

                }
                else //si no se leyó preciso
                {
                    return false;
                }
            }
            
            movimiento = false; //sin leer el estado no queda el movimiento del indicador anterior
            //verifica si se va a leer el valor del estado de la balanza
            if (Indicadores.ElementAt(numEqui).HabilitEstado)
            {
                
                // The status is a single register; FlagMov is a bit mask, and any set bit it
                // selects means motion.
                if (Modcom.SendFc3(Indicadores.ElementAt(numEqui).Slave, Indicadores.ElementAt(numEqui).DirEstado, 1, ref resultados))
                {

                    //si el flag es distinto de 0 se indica que hay movimeinto en el equipo
                    if ((resultados[0] & Indicadores.ElementAt(numEqui).FlagMov) != 0)
                    {
                        this.movimiento = true;

                    }

                    else
                    {
                        movimiento = false;
                    }
                }
                else //si no se leyó preciso
                {
                    return false;
                }
            }

            

            //Solo se presenta el Bruto y la Tara como lecturas validas, por lo cual se calcula el neto o Tara en caso necesario.
            switch (check)
            {
                case 0://si no se realizo ninguna lectura 
                    return false;
                case 0x01://solo se leyó el valor Bruto
                    this.tara = 0;
                    this.neto = this.bruto;
                    break;
                case 0x02://solo se leyó la tara
                    // Tare alone cannot give gross or net, so this is not reported.
                    return false;
                case 0x03://se leyó el bruto y la tara
                    this.neto = this.bruto - this.tara;
                    break;
                case 0x04://solo se leyó el neto
                    this.tara = 0;
                    this.bruto = this.neto;
                    break;
                case 0x05://se leyó el bruto y el neto
                    // Tare is derived: gross 500 and net 420 give tare 80.
                    this.tara = this.bruto - this.neto;
                    break;
                case 0x06://se leyó la tara y el neto
                    this.bruto = this.neto + this.tara;
                    break;
                case 0x07://se leyó el bruto, la tara y neto
                    break;
                default://no se puede resolver si falta otra variable para el calculo de bruto,tara y neto
                   
                    return false;

            }


            return true; //se indica que se terminaron  de leer los valores preciso.
        }
       /// <summary>
       /// metodo que se ejecuta cada vez que se cumple el intervalo del Temporizador
       /// </summary>
       /// <param name="source"></param>
       /// <param name="e"></param>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {

            // Disabled during the serial exchange so ticks cannot overlap on the port.
            timer1.Enabled = false;

            lock (bloqueo)
            {
                if (detenido) //ya se termino la captura: no se usa el puerto ni se vuelve a activar
                {
                    return;
                }
                // Una lectura nueva reemplaza a la que no se informo, aunque falle: sus valores ya
                // no son los de esa lectura.
                newWeightToRead = false;
                if (leerValores())
                {

                    this.dispararLectura();  // si se obtuvo los datos leidos
                }
                // The index advances even after a failed read, so a faulty indicator does not block
                // the others.
                numEqui++;
                if (numEqui >= Indicadores.Count)
                {
                    numEqui = 0;
                }
            


                timer1.Enabled = true;
            }



        }

        /// <summary>
        /// metodo para activar el flag de newWeightToRead
        /// </summary>
        private void dispararLectura()
        {
            newWeightToRead = true;
        }

        /// <summary>
        /// Metodo principal de la clase encargado de realizar toda la lectura y comunicaciones.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="e"></param>
        public void GetWeights(BackgroundWorker worker, DoWorkEventArgs e)
        {
            if (!iniciarCaptura()) //si no se logro Iniciar la comunicacion con el puerto serial
            {
                e.Cancel = true;
                return;
            }

            do
            {
                //Se espera 20 milisegundos cada lectura
                System.Threading.Thread.Sleep(20);

                lock (bloqueo)
                {
                    if (newWeightToRead) //si se leyeron datos
                    {
                        // A new instance is made for every report, so a receiver keeps each reading
                        // as it was.
                        Weights wei = new Weights();
                        wei.Bruto = bruto; //se obtiene el valor de la variable bruto
                        wei.Neto = neto;//se obtiene el valor de la variable neto
                        wei.Tara = tara;//se obtiene el valor de la variable tara
                        wei.Movimiento = movimiento;//se obtiene el valor de la variable movimiento
                        wei.IdEquipo = IdEquipo;//se obtiene el Slave  del indicador

                        //se reporta a undelefate de la aplicacion y se  envian los valores leidos.
                        worker.ReportProgress(0, wei);
                        newWeightToRead = false;

                    }
                }


            } while (!worker.CancellationPending);//Si Se mudificó el estado de cancelacion
            // Always marked cancelled, since the loop ends only when cancellation is requested.
            e.Cancel = true;
            terminarCaptura();
        }
  
  
  }

 
}
