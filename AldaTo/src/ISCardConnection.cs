using System;

namespace AldaTo
{
    /// <summary>
    /// Connection to Smart card
    /// </summary>
    public interface ISCardConnection
    {
        /// <summary>
        /// Connect to reader
        /// </summary>
        /// <param name="ShareMode">Mode to share</param>
        /// <param name="PreferredProtocols">Array of Preferred Protocols</param>
        void Connect(SHARE ShareMode, PROTOCOL PreferredProtocols);

        /// <summary>
        /// Close connection with the reader
        /// </summary>
        /// <param name="Disposition">Disposition</param>
        void Disconnect(DISCONNECT Disposition);

        /// <summary>
        /// Reconnect SCardConnection
        /// </summary>
        /// <param name="ShareMode">Mode of share</param>
        /// <param name="PreferredProtocols">Protocols</param>
        /// <param name="Initialization">Disconnect</param>
        void Reconnect(SHARE ShareMode, PROTOCOL PreferredProtocols, DISCONNECT Initialization);

        /// <summary>
        /// Return true if we are conected.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Get Sacard status
        /// </summary>
        /// <param name="szReaderName">Reader name</param>
        /// <param name="State">State connection</param>
        /// <param name="Protocol">Protocol used</param>
        /// <returns>Return state received. To ATR less than 32bytes</returns>
        byte[] GetStatus(out string[] szReaderName, out STATE State, out PROTOCOL Protocol);

        /// <summary>
        /// Send to smart card information
        /// </summary>
        /// <param name="abSendBuffer">Array with the bytes to send</param>
        /// <param name="cbSendLength">lenght of information send</param>
        /// <returns>information</returns>
        byte[] Transmit(byte[] abSendBuffer, uint cbSendLength);

        /// <summary>
        /// Send to card information and receive pcbRecvLength bytes
        /// </summary>
        /// <param name="abSendBuffer">Array with the bytes to send</param>
        /// <param name="cbSendLength">lenght of information send</param>
        /// <param name="pcbRecvLength">return array length</param>
        /// <returns>information</returns>
        byte[] TransmitEx(byte[] abSendBuffer, uint cbSendLength, uint pcbRecvLength);

        /// <summary>
        /// Call this function to obtain control of smart card with dwControlCode.
        /// </summary>
        /// <param name="dwControlCode">dwControlCode</param>
        /// <param name="lpInBuffer">lpInBuffer</param>
        /// <param name="nInBufferSize">nInBufferSize</param>
        /// <param name="nOutBufferSize">nOutBufferSize</param>
        /// <returns>The data returned from smart card</returns>
        byte[] Control(uint dwControlCode, byte[] lpInBuffer, uint nInBufferSize, uint nOutBufferSize);

        /// <summary>
        /// Begin transaction to smart card
        /// </summary>
        void BeginTransaction();

        /// <summary>
        /// End Transaction to smart card
        /// </summary>
        /// <param name="Disposition">Disposition</param>
        void EndTransaction(DISCONNECT Disposition);

    }
}
