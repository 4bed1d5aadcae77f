using System;
using System.ComponentModel;
using System.Threading;
using System.Timers;

namespace Pesar.Comunicacion
{
    /// <summary>
    /// Clase que proporciona datos simulados, utilizado para entrenamiento
    /// </summary>
    public class ConnEntrenamiento: IIndicador, IConexion
    {
        /// <summary>
        /// Replaced by a new timer in SetTimer before any reading starts, so this initial 500 ms
        /// instance is never started.
        /// </summary>
        private System.Timers.Timer timer1 = new System.Timers.Timer(500);
        private volatile bool newWeightToRead = false;
        private object bloqueo = new object(); //protege los valores entre el temporizador y GetWeights
        public PortProperties properties = new PortProperties();
        private float valorRnd = 0; //variable que tiene un valor aleatorio
        private int lecturas = 0; //variable auxiliar para le cantidad de veces que se leen los datos
        private float neto; //variable que tiene el valor del peso neto
        private float bruto; //variable que tiene el valor del peso bruto
        private float tara; //variable que tiene el valor del peso tara
        private bool movimiento; //variable que tene si el indicador esta en movimeinto

        private byte IdEquipo; //variable que tiene el slave del indicador en el que esta conectado.
        ///<summary>
        ///variable que contiene lso valores leidos del indicador
        ///</summary>
        public Weights Peso
        {
            get { return valores; }
            set { valores = value; }
        }
        private Weights valores = new Weights(); //variable para los valores obtenidos de los pesos se guarda en una instancia de Weights
        private System.Random rnd1 = new System.Random();

        //propiedad para el intervalo para obtener los datos 
        private int interval = 500;
        /// <summary>
        /// Takes effect only when SetTimer runs, at the start of GetWeights; changing it during
        /// capture has no effect on the running timer.
        /// </summary>
        public int Interval
        {
            get { return interval; }
            set { interval = value; }
              
        }
        /// <summary>
        /// Metodo encargado de iniciar la lectura de los datos
        /// </summary>
        /// <returns></returns>
        private bool iniciarCaptura()
        {
            SetTimer();
            
            return true;
        }
         /// <summary>
         /// Metodo que detiene la captura de datos derealimentacion 
         /// </summary>
         /// <returns></returns>
        private bool terminarCaptura()
        {
            timer1.Stop();
            timer1.Dispose();
            return true;
        }

         /// <summary>
         /// Metodo que inicializa el temporidador timer1
         /// </summary>
        private void SetTimer()
        {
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
         /// Metodo encargado de leer los datos : peso bruto,tara,neto y si esta en movimeinto
         /// </summary>
         /// <returns></returns>
        private bool leerValores()
        {
            lecturas++; //incremento de la variable de las lecturas

            // A new random weight is drawn only on the first read of each cycle and reported as in
            // motion; the following reads repeat it as stable.
            if (lecturas == 1)
            {
                // Next(100000) gives 0 to 99999, so dividing by 100 yields 0.00 to 999.99 in steps
                // of 0.01.
                valorRnd = rnd1.Next(100000) / 100f;  //se obtiene un valor  aleatorio de 0  a 1000
                movimiento = true;  // se indica que esta en movimeinto
            }
            else
            {
                movimiento = false; //se indica que no hay movimeinto
            }

            this.bruto = valorRnd; //se coloca el valor aleatorio en el Valor.
            // Tare is always a quarter of gross, so for gross 400 the tare is 100 and net is 300.
            this.tara = valorRnd / 4f; //se divide el peso por cuatro y se obtiene la tara ficticia
            this.neto = this.bruto - this.tara; //se calcula el neto a partir del bruto y la tara.

            // The counter goes 1 to 11 and then resets, so a new weight appears every 11 ticks,
            // about 5.5 s with the default 500 ms interval.
            if (lecturas > 10) //caundo se llega a 10 lecturas
                 lecturas = 0; //se vuelve 0
            return true;
        }
        /// <summary>
        /// metodo que se ejecuta cada vez que se cumple el intervalo del Temporizador
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
          
            // The timer is disabled while reading so a slow tick cannot overlap the next one; it
            // is re-enabled afterwards.
            timer1.Enabled = false;
            lock (bloqueo)
            {
                if (leerValores())
                {
                    dispararLectura(); // si lobtuvo los datos leidos
                }
            }
            timer1.Enabled = true;
        }
        /// <summary>
        /// metodo para activar el flag de newWeightToRead
        /// </summary>
        private void dispararLectura()
        {
          // Only a flag is set here; the values stay in the fields, and GetWeights copies them on
          // its own thread.
          newWeightToRead=true;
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
            }
            // The loop runs without a pause, checking the flag continuously until cancellation is
            // requested.
            do
            {
                if (newWeightToRead) //si se leyeron datos
                {
                    lock (bloqueo)
                    {
                        // A new Weights instance is made for every report, so a receiver keeps each
                        // reading as it was.
                        Weights wei = new Weights();
                        wei.Bruto = bruto; //se obtiene el valor de la variable bruto
                        wei.Neto = neto; //se obtiene el valor de la variable neto
                        wei.Tara = tara; //se obtiene el valor de la variable tara
                        wei.Movimiento = movimiento; //se obtiene el valor de la variable movimiento
                        wei.IdEquipo = IdEquipo; //se obtiene el Slave  del indicador
                    
                        //se reporta a undelefate de la aplicacion y se  envian los valores leidos.
                        worker.ReportProgress(0, wei);
                        // The flag is cleared after reporting, so each timer tick is reported at most
                        // once.
                        newWeightToRead = false; //se invalida el valor de newWeightToRead
                    }
                }


            } while (!worker.CancellationPending);
            // Marks the work as cancelled on every exit, since the loop ends only on a
            // cancellation request.
            e.Cancel = true;
            terminarCaptura();
        }

    }
}
