/*
 * Declares a contract exposing one settable Peso property of type Weights.
 */
namespace Pesar.Comunicacion
{
    public interface IIndicador
    {

        Weights Peso { get; set; }
    }
}
