/*
 * Defines a contract for reading weights on a BackgroundWorker thread.
 */
using System.ComponentModel;

namespace Pesar.Comunicacion
{
    public interface IConexion
    {
        void GetWeights(BackgroundWorker worker, DoWorkEventArgs e);
    }
}
