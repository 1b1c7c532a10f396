namespace AldaTo
{
    /// <summary>
    /// Results of the reader's native control library
    /// </summary>
    public class CyviraRDR_Error
    {
        /// <summary>
        /// Every native call returns this on success; any other value is an error code.
        /// </summary>
        public const int NoError = 0;
    }

    /// <summary>
    /// Sizes of the reader's native control library
    /// </summary>
    public class CyviraRDR_Constant
    {
        /// <summary>
        /// Length in bytes of a serial number, padded with zero bytes.
        /// </summary>
        public const int MAX_SERIAL_NUMBER = 32;

        /// <summary>
        /// Most readers that RDR_ListReaders reports at once.
        /// </summary>
        public const int MAX_DEVICES = 5;
    }
}
