using System;

namespace AldaTo
{
    /// <summary>
    /// Exception for the smart card
    /// </summary>
    public class SCardException : Exception
    {
        /// <summary>
        /// The unchecked cast to int and the widening to long make this negative (0x80100001
        /// becomes -2146435071). That matches the int status codes from the native calls after they
        /// widen to long, so switch cases and comparisons line up.
        /// </summary>
        public const long SCARD_F_INTERNAL_ERROR = ((long) unchecked((int)0x80100001));

        /// <summary>
        /// The action was cancelled by an SCardCancel request.
        /// </summary>>
        public const long SCARD_E_CANCELLED = ((long) unchecked((int)0x80100002));

        /// <summary>
        /// The supplied handle was invalid.
        /// </summary>>
        public const long SCARD_E_INVALID_HANDLE = ((long) unchecked((int)0x80100003));

        /// <summary>
        /// One or more of the supplied parameters could not be properly interpreted.
        /// </summary>>
        public const long SCARD_E_INVALID_PARAMETER = ((long) unchecked((int)0x80100004));

        /// <summary>
        /// Registry startup information is missing or invalid.
        /// </summary>>
        public const long SCARD_E_INVALID_TARGET = ((long) unchecked((int)0x80100005));

        /// <summary>
        ///  Not enough memory available to complete this command.
        /// </summary>>
        public const long SCARD_E_NO_MEMORY = ((long) unchecked((int)0x80100006));

        /// <summary>
        /// An internal consistency timer has expired.
        /// </summary>>
        public const long SCARD_F_WAITED_TOO_LONG = ((long) unchecked((int)0x80100007));

        /// <summary>
        /// The data buffer to receive returned data is too small for the returned data.
        /// </summary>>
        public const long SCARD_E_INSUFFICIENT_BUFFER = ((long) unchecked((int)0x80100008));

        /// <summary>
        /// The specified reader name is not recognized.
        /// </summary>>
        public const long SCARD_E_UNKNOWN_READER = ((long) unchecked((int)0x80100009));

        /// <summary>
        /// The user-specified timeout value has expired.
        /// </summary>>
        public const long SCARD_E_TIMEOUT = ((long) unchecked((int)0x8010000A));

        /// <summary>
        /// The smart card cannot be accessed because of other connections outstanding.
        ///</summary>>
        public const long SCARD_E_SHARING_VIOLATION = ((long) unchecked((int)0x8010000B));

        /// <summary>
        /// The operation requires a Smart Card, but no Smart Card is currently in the device.
        ///</summary>>
        public const long SCARD_E_NO_SMARTCARD = ((long) unchecked((int)0x8010000C));

        /// <summary>
        /// The specified smart card name is not recognized.
        ///</summary>>
        public const long SCARD_E_UNKNOWN_CARD = ((long) unchecked((int)0x8010000D));

        /// <summary>
        /// The system could not dispose of the media in the requested manner.
        ///</summary>>
        public const long SCARD_E_CANT_DISPOSE = ((long) unchecked((int)0x8010000E));

        /// <summary>
        /// The requested protocols are incompatible with the protocol currently in use with the smart card.
        ///</summary>>
        public const long SCARD_E_PROTO_MISMATCH = ((long) unchecked((int)0x8010000F));

        /// <summary>
        /// The reader or smart card is not ready to accept commands.
        ///</summary>>
        public const long SCARD_E_NOT_READY = ((long) unchecked((int)0x80100010));

        /// <summary>
        /// One or more of the supplied parameters values could not be properly interpreted.
        ///</summary>>
        public const long SCARD_E_INVALID_VALUE = ((long) unchecked((int)0x80100011));

        /// <summary>
        /// The action was cancelled by the system, presumably to log off or shut down.
        ///</summary>>
        public const long SCARD_E_SYSTEM_CANCELLED = ((long) unchecked((int)0x80100012));

        /// <summary>
        /// An internal communications error has been detected.
        ///</summary>>
        public const long SCARD_F_COMM_ERROR = ((long) unchecked((int)0x80100013));

        /// <summary>
        /// An internal error has been detected, but the source is unknown.
        ///</summary>>
        public const long SCARD_F_UNKNOWN_ERROR = ((long) unchecked((int)0x80100014));

        /// <summary>
        /// An ATR obtained from the registry is not a valid ATR string.
        ///</summary>>
        public const long SCARD_E_INVALID_ATR = ((long) unchecked((int)0x80100015));

        /// <summary>
        /// An attempt was made to end a non-existent transaction.
        ///</summary>>
        public const long SCARD_E_NOT_TRANSACTED = ((long) unchecked((int)0x80100016));

        /// <summary>
        /// The specified reader is not currently available for use.
        ///</summary>>
        public const long SCARD_E_READER_UNAVAILABLE = ((long) unchecked((int)0x80100017));

        /// <summary>
        /// The operation has been aborted to allow the server application to exit.
        ///</summary>>
        public const long SCARD_P_SHUTDOWN = ((long) unchecked((int)0x80100018));

        /// <summary>
        /// The PCI Receive buffer was too small.
        ///</summary>>
        public const long SCARD_E_PCI_TOO_SMALL = ((long) unchecked((int)0x80100019));

        /// <summary>
        /// The reader driver does not meet minimal requirements for support.
        ///</summary>>
        public const long SCARD_E_READER_UNSUPPORTED = ((long) unchecked((int)0x8010001A));

        /// <summary>
        /// The reader driver did not produce a unique reader name.
        ///</summary>>
        public const long SCARD_E_DUPLICATE_READER = ((long) unchecked((int)0x8010001B));

        /// <summary>
        /// The smart card does not meet minimal requirements for support.
        ///</summary>>
        public const long SCARD_E_CARD_UNSUPPORTED = ((long) unchecked((int)0x8010001C));

        /// <summary>
        /// The Smart card resource manager is not running.
        ///</summary>>
        public const long SCARD_E_NO_SERVICE = ((long) unchecked((int)0x8010001D));

        /// <summary>
        /// The Smart card resource manager has shut down.
        ///</summary>>
        public const long SCARD_E_SERVICE_STOPPED = ((long) unchecked((int)0x8010001E));

        /// <summary>
        /// An unexpected card error has occurred.
        ///</summary>>
        public const long SCARD_E_UNEXPECTED = ((long) unchecked((int)0x8010001F));

        /// <summary>
        /// No Primary Provider can be found for the smart card.
        ///</summary>>
        public const long SCARD_E_ICC_INSTALLATION = ((long) unchecked((int)0x80100020));

        /// <summary>
        /// The requested order of object creation is not supported.
        ///</summary>>
        public const long SCARD_E_ICC_CREATEORDER = ((long) unchecked((int)0x80100021));

        /// <summary>
        /// This smart card does not support the requested feature.
        ///</summary>>
        public const long SCARD_E_UNSUPPORTED_FEATURE = ((long) unchecked((int)0x80100022));

        /// <summary>
        /// The identified directory does not exist in the smart card.
        ///</summary>>
        public const long SCARD_E_DIR_NOT_FOUND = ((long) unchecked((int)0x80100023));

        /// <summary>
        /// The identified file does not exist in the smart card.
        ///</summary>>
        public const long SCARD_E_FILE_NOT_FOUND = ((long) unchecked((int)0x80100024));

        /// <summary>
        /// The supplied path does not represent a smart card directory.
        ///</summary>>
        public const long SCARD_E_NO_DIR = ((long) unchecked((int)0x80100025));

        /// <summary>
        /// The supplied path does not represent a smart card file.
        ///</summary>>
        public const long SCARD_E_NO_FILE = ((long) unchecked((int)0x80100026));

        /// <summary>
        /// Access is denied to this file.
        ///</summary>>
        public const long SCARD_E_NO_ACCESS = ((long) unchecked((int)0x80100027));

        /// <summary>
        /// The smartcard does not have enough memory to store the information.
        ///</summary>>
        public const long SCARD_E_WRITE_TOO_MANY = ((long) unchecked((int)0x80100028));

        /// <summary>
        /// There was an error trying to set the smart card file object pointer.
        ///</summary>>
        public const long SCARD_E_BAD_SEEK = ((long) unchecked((int)0x80100029));

        /// <summary>
        /// The supplied PIN is incorrect.
        ///</summary>>
        public const long SCARD_E_INVALID_CHV = ((long) unchecked((int)0x8010002A));

        /// <summary>
        /// An unrecognized error code was returned from a layered component.
        ///</summary>>
        public const long SCARD_E_UNKNOWN_RES_MNG = ((long) unchecked((int)0x8010002B));

        /// <summary>
        /// The requested certificate does not exist.
        ///</summary>>
        public const long SCARD_E_NO_SUCH_CERTIFICATE = ((long) unchecked((int)0x8010002C));

        /// <summary>
        /// The requested certificate could not be obtained.
        ///</summary>>
        public const long SCARD_E_CERTIFICATE_UNAVAILABLE = ((long) unchecked((int)0x8010002D));

        /// <summary>
        /// Cannot find a smart card reader.
        ///</summary>>
        public const long SCARD_E_NO_READERS_AVAILABLE = ((long) unchecked((int)0x8010002E));

        /// <summary>
        /// A communications error with the smart card has been detected.  Retry the operation.
        ///</summary>>
        public const long SCARD_E_COMM_DATA_LOST = ((long) unchecked((int)0x8010002F));

        /// <summary>
        /// The requested key container does not exist on the smart card.
        ///</summary>>
        public const long SCARD_E_NO_KEY_CONTAINER = ((long) unchecked((int)0x80100030));

        /// <summary>
        /// The Smart card resource manager is too busy to complete this operation.
        ///</summary>>
        public const long SCARD_E_SERVER_TOO_BUSY = ((long) unchecked((int)0x80100031));

        /// <summary>
        /// The reader cannot communicate with the smart card, due to ATR configuration conflicts.
        ///</summary>>
        public const long SCARD_W_UNSUPPORTED_CARD = ((long) unchecked((int)0x80100065));

        /// <summary>
        /// The smart card is not responding to a reset.
        ///</summary>>
        public const long SCARD_W_UNRESPONSIVE_CARD = ((long) unchecked((int)0x80100066));

        /// <summary>
        /// Power has been removed from the smart card, so that further communication is not possible.
        ///</summary>>
        public const long SCARD_W_UNPOWERED_CARD = ((long) unchecked((int)0x80100067));

        /// <summary>
        /// The smart card has been reset, so any shared state information is invalid.
        ///</summary>>
        public const long SCARD_W_RESET_CARD = ((long) unchecked((int)0x80100068));

        /// <summary>
        /// The smart card has been removed, so that further communication is not possible.
        ///</summary>>
        public const long SCARD_W_REMOVED_CARD = ((long) unchecked((int)0x80100069));

        /// <summary>
        /// Access was denied because of a security violation.
        ///</summary>>
        public const long SCARD_W_SECURITY_VIOLATION = ((long) unchecked((int)0x8010006A));

        /// <summary>
        /// The card cannot be accessed because the wrong PIN was presented.
        ///</summary>>
        public const long SCARD_W_WRONG_CHV = ((long) unchecked((int)0x8010006B));

        /// <summary>
        /// The card cannot be accessed because the maximum number of PIN entry attempts has been reached.
        ///</summary>>
        public const long SCARD_W_CHV_BLOCKED = ((long) unchecked((int)0x8010006C));

        /// <summary>
        /// The end of the smart card file has been reached.
        ///</summary>>
        public const long SCARD_W_EOF = ((long) unchecked((int)0x8010006D));

        /// <summary>
        /// The action was cancelled by the user.
        ///</summary>>
        public const long SCARD_W_CANCELLED_BY_USER = ((long) unchecked((int)0x8010006E));

        /// <summary>
        /// No PIN was presented to the smart card.
        ///</summary>>
        public const long SCARD_W_CARD_NOT_AUTHENTICATED = ((long) unchecked((int)0x8010006F));

        /// <summary>
        /// Holds the raw service status, kept as given even when it is outside the known SCARD
        /// range.
        /// </summary>
        private long m_errCode; // Exception Code
        /// <summary>
        /// Exception Err Code
        /// </summary>
        public long ErrCode { get { return m_errCode; } }

        /// <summary>
        /// Maps a service status to the fixed text for that code. Any value not listed, including
        /// the gap between 0x80100031 and 0x80100065, gets "Error code: " plus the decimal value,
        /// so it never returns null.
        /// </summary>
        public static string getSCardMessageException(long errorCode)
        {
            string message;

            // The case labels are long constants, so an int status from the native calls must be
            // widened to long to match. The widening keeps the sign, so the negative values line
            // up.
            switch (errorCode)
            {
                case SCARD_F_INTERNAL_ERROR:
                    message = "An internal consistency check failed."; break;
                case SCARD_E_CANCELLED:
                    message = "The action was cancelled by an SCardCancel request."; break;
                case SCARD_E_INVALID_HANDLE:
                    message = "The supplied handle was invalid."; break;
                case SCARD_E_INVALID_PARAMETER:
                    message = "One or more of the supplied parameters could not be properly interpreted."; break;
                case SCARD_E_INVALID_TARGET:
                    message = "Registry startup information is missing or invalid."; break;
                case SCARD_E_NO_MEMORY:
                    message = "Not enough memory available to complete this command."; break;
                case SCARD_F_WAITED_TOO_LONG:
                    message = "An internal consistency timer has expired."; break;
                case SCARD_E_INSUFFICIENT_BUFFER:
                    message = "The data buffer to receive returned data is too small for the returned data."; break;
                case SCARD_E_UNKNOWN_READER:
                    message = "The specified reader name is not recognized."; break;
                case SCARD_E_TIMEOUT:
                    message = "The user-specified timeout value has expired."; break;
                case SCARD_E_SHARING_VIOLATION:
                    message = "The smart card cannot be accessed because of other connections outstanding."; break;
                case SCARD_E_NO_SMARTCARD:
                    message = "The operation requires a Smart Card, but no Smart Card is currently in the device."; break;
                case SCARD_E_UNKNOWN_CARD:
                    message = "The specified smart card name is not recognized."; break;
                case SCARD_E_CANT_DISPOSE:
                    message = "The system could not dispose of the media in the requested manner."; break;
                case SCARD_E_PROTO_MISMATCH:
                    message = "The requested protocols are incompatible with the protocol currently in use with the smart card."; break;
                case SCARD_E_NOT_READY:
                    message = "The reader or smart card is not ready to accept commands."; break;
                case SCARD_E_INVALID_VALUE:
                    message = "One or more of the supplied parameters values could not be properly interpreted."; break;
                case SCARD_E_SYSTEM_CANCELLED:
                    message = "The action was cancelled by the system, presumably to log off or shut down."; break;
                case SCARD_F_COMM_ERROR:
                    message = "An internal communications error has been detected."; break;
                case SCARD_F_UNKNOWN_ERROR:
                    message = "An internal error has been detected, but the source is unknown."; break;
                case SCARD_E_INVALID_ATR:
                    message = "An ATR obtained from the registry is not a valid ATR string."; break;
                case SCARD_E_NOT_TRANSACTED:
                    message = "An attempt was made to end a non-existent transaction."; break;
                case SCARD_E_READER_UNAVAILABLE:
                    message = "The specified reader is not currently available for use."; break;
                case SCARD_P_SHUTDOWN:
                    message = "The operation has been aborted to allow the server application to exit."; break;
                case SCARD_E_PCI_TOO_SMALL:
                    message = "The PCI Receive buffer was too small."; break;
                case SCARD_E_READER_UNSUPPORTED:
                    message = "The reader driver does not meet minimal requirements for support."; break;
                case SCARD_E_DUPLICATE_READER:
                    message = "The reader driver did not produce a unique reader name."; break;
                case SCARD_E_CARD_UNSUPPORTED:
                    message = "The smart card does not meet minimal requirements for support."; break;
                case SCARD_E_NO_SERVICE:
                    message = "The Smart card resource manager is not running."; break;
                case SCARD_E_SERVICE_STOPPED:
                    message = "The Smart card resource manager has shut down."; break;
                case SCARD_E_UNEXPECTED:
                    message = "An unexpected card error has occurred."; break;
                case SCARD_E_ICC_INSTALLATION:
                    message = "No Primary Provider can be found for the smart card."; break;
                case SCARD_E_ICC_CREATEORDER:
                    message = "The requested order of object creation is not supported."; break;
                case SCARD_E_UNSUPPORTED_FEATURE:
                    message = "This smart card does not support the requested feature."; break;
                case SCARD_E_DIR_NOT_FOUND:
                    message = "The identified directory does not exist in the smart card."; break;
                case SCARD_E_FILE_NOT_FOUND:
                    message = "The identified file does not exist in the smart card."; break;
                case SCARD_E_NO_DIR:
                    message = "The supplied path does not represent a smart card directory."; break;
                case SCARD_E_NO_FILE:
                    message = "The supplied path does not represent a smart card file."; break;
                case SCARD_E_NO_ACCESS:
                    message = "Access is denied to this file."; break;
                case SCARD_E_WRITE_TOO_MANY:
                    message = "The smartcard does not have enough memory to store the information."; break;
                case SCARD_E_BAD_SEEK:
                    message = "There was an error trying to set the smart card file object pointer."; break;
                case SCARD_E_INVALID_CHV:
                    message = "The supplied PIN is incorrect."; break;
                case SCARD_E_UNKNOWN_RES_MNG:
                    message = "An unrecognized error code was returned from a layered component."; break;
                case SCARD_E_NO_SUCH_CERTIFICATE:
                    message = "The requested certificate does not exist."; break;
                case SCARD_E_CERTIFICATE_UNAVAILABLE:
                    message = "The requested certificate could not be obtained."; break;
                case SCARD_E_NO_READERS_AVAILABLE:
                    message = "Cannot find a smart card reader."; break;
                case SCARD_E_COMM_DATA_LOST:
                    message = "A communications error with the smart card has been detected.  Retry the operation."; break;
                case SCARD_E_NO_KEY_CONTAINER:
                    message = "The requested key container does not exist on the smart card."; break;
                case SCARD_E_SERVER_TOO_BUSY:
                    message = "The Smart card resource manager is too busy to complete this operation."; break;
                case SCARD_W_UNSUPPORTED_CARD:
                    message = "The reader cannot communicate with the smart card, due to ATR configuration conflicts."; break;
                case SCARD_W_UNRESPONSIVE_CARD:
                    message = "The smart card is not responding to a reset."; break;
                case SCARD_W_UNPOWERED_CARD:
                    message = "Power has been removed from the smart card, so that further communication is not possible."; break;
                case SCARD_W_RESET_CARD:
                    message = "The smart card has been reset, so any shared state information is invalid."; break;
                case SCARD_W_REMOVED_CARD:
                    message = "The smart card has been removed, so that further communication is not possible."; break;
                case SCARD_W_SECURITY_VIOLATION:
                    message = "Access was denied because of a security violation."; break;
                case SCARD_W_WRONG_CHV:
                    message = "The card cannot be accessed because the wrong PIN was presented."; break;
                case SCARD_W_CHV_BLOCKED:
                    message = "The card cannot be accessed because the maximum number of PIN entry attempts has been reached."; break;
                case SCARD_W_EOF:
                    message = "The end of the smart card file has been reached."; break;
                case SCARD_W_CANCELLED_BY_USER:
                    message = "The action was cancelled by the user."; break;
                case SCARD_W_CARD_NOT_AUTHENTICATED:
                    message = "No PIN was presented to the smart card."; break;
                // Unknown codes, success (0) and positive values all land here. The number is
                // printed as a signed decimal, for example -2146435022.
                default:
                    message = "Error code: " + errorCode; break;
            }

            return message;
        }

        /// <summary>
        /// Stays empty unless the message-plus-code constructor sees a code in the known range.
        /// Message only appends text when this is non-empty.
        /// </summary>
        private string m_errMsg = "";

        /// <summary>
        /// exception of class
        /// </summary>
        /// <param name="errorCode">Error code of Exception</param> 
        public SCardException(long errorCode) : base(getSCardMessageException(errorCode))
        {
            // The base message already carries the text for this code, so m_errMsg stays empty and
            // Message does not print the text twice.
            m_errCode = errorCode;
        }

        /// <summary>
        /// exception of class
        /// </summary>
        /// <param name="msg">Message of Exception</param> 
        /// <param name="errorCode">Error code of Exception</param> 
        public SCardException(string msg, long errorCode) : base(msg)
        {
            // The code is stored even when it is outside the known range, so callers can still
            // compare ErrCode against the constants.
            m_errCode = errorCode;

            // The constants are negative, so this range runs from -2146435071 to -2146434961 and
            // covers every code from 0x80100001 to 0x8010006F. Codes in the unlisted gap pass this
            // check and get the generic "Error code" text appended.
            if(errorCode >= SCardException.SCARD_F_INTERNAL_ERROR && errorCode <= SCardException.SCARD_W_CARD_NOT_AUTHENTICATED)
            {
                // If error code are between internal error and not authenticated return message
                m_errMsg = getSCardMessageException(errorCode);
            }
        }

        /// <summary>
        /// Get smart card exception message
        /// </summary>
        public override string Message
        {
            get
            {
                // When a known code was given, the caller's text comes first and the service text
                // follows on a new line.
                if(m_errMsg != "")
                {
                    // If message is not empty return message + errormessage
                    return base.Message+ "\r\n" + m_errMsg;
                }else
                {
                    // Return message
                    return base.Message;
                }
            }
        }
    }
}
