namespace AldaTo
{
    /// <summary>
    /// Results of the smart card service
    /// </summary>
    public class WinSCardError
    {
        /// <summary>
        /// SCARD_S_SUCCESS. Every other result is one of the SCardException codes.
        /// </summary>
        public const int NoError = 0;
    }
}
