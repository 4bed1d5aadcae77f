/*
 * Checks that the technical-service password encoder turns two sample passwords into fixed codes.
 */
using Pesar.AccesoST;
using Xunit;

namespace Pesar.Tests
{
    public class ClaveTests
    {
        [Fact]
        public void CodificaLaClaveDeServicioTecnico()
        {
            Assert.Equal("GDYBYXLQTC", EncoderServicioTecnico.Instancia.getPasswordEncoded("1234"));
            Assert.Equal("HCSCUHXVZR", EncoderServicioTecnico.Instancia.getPasswordEncoded("servicio"));
        }
    }
}
