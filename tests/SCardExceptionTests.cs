/*
 * Checks that SCardException turns known codes into their text and unknown ones into "Error code:
 * N". A given message goes before the known text with CRLF, but stays alone when the code is
 * unknown, such as 5.
 */
using AldaTo;
using Xunit;

namespace Tests
{
    public class SCardExceptionTests
    {
        [Fact]
        public void TurnsCodesIntoText()
        {
            const string timeout = "The user-specified timeout value has expired.";
            Assert.Equal(timeout, SCardException.getSCardMessageException(SCardException.SCARD_E_TIMEOUT));
            Assert.Equal("Error code: 5", SCardException.getSCardMessageException(5));
            Assert.Equal(timeout, new SCardException(SCardException.SCARD_E_TIMEOUT).Message);
            Assert.Equal("Wait\r\n" + timeout, new SCardException("Wait", SCardException.SCARD_E_TIMEOUT).Message);
            Assert.Equal("Wait", new SCardException("Wait", 5).Message);
        }
    }
}
