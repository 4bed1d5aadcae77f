/*
 * One reading: gross, net and tare weight, whether the scale was moving, and the id of the
 * indicator it came from.
 */
namespace Pesar.Comunicacion
{
    public class Weights
    {
        public float Neto {

            get; set; 
        }
        public float Bruto
        {
            get; set;
        }
        public float Tara
        {
            get; set;
        }
        public bool Movimiento
        {
            get; set;
        }

        public byte IdEquipo
        {
            get;
            set;
        }
    }
}
