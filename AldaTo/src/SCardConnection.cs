/*
 * Wraps one PC/SC card handle, opened through the platform smart card API on a context the caller
 * supplies. Connect must succeed before the status, transmit, control and transaction calls, since
 * they all use the handle it stores. Disconnect clears that handle, after which Disconnect and
 * Reconnect do nothing. Native results are kept in m_nLastError, and any result other than
 * WinSCardError.NoError is raised as SCardException. The protocol set by Connect or Reconnect
 * decides which protocol control information Transmit and TransmitEx pass.
 */
using System;
using System.Runtime.InteropServices;

namespace AldaTo
{
    public class SCardConnection : ISCardConnection
    {
        /// <summary>
        /// Context owned by the caller; this class uses it only to free the reader-name memory
        /// allocated during GetStatus.
        /// </summary>
        private IntPtr m_hContext;
        private IntPtr m_hCard;
        private int m_nLastError = 0;
        /// <summary>
        /// Assumed to be T0 until Connect or Reconnect stores the protocol actually negotiated.
        /// </summary>
        private uint m_nProtocol = WinSCardNative.SCARD_PROTOCOL_T0;
        private bool m_connected;
        private string m_reader = "";

        public SCardConnection(IntPtr hContext, string reader)
        {
            m_hContext = hContext;
            m_reader = reader;
            m_connected = false;
        }

        /// <summary>
        /// Native out-parameters arrive through unmanaged slots sized for a handle and a protocol
        /// word, which are freed in finally on success and failure alike. The handle, protocol and
        /// Connected flag change only after SCardConnect succeeds, so a failed Connect leaves the
        /// object as it was.
        /// </summary>
        public void Connect(SHARE ShareMode, PROTOCOL PreferredProtocols)
        {
            IntPtr phCard = IntPtr.Zero;
            IntPtr pdwActiveProtocol = IntPtr.Zero;
            try
            {
                phCard = Marshal.AllocHGlobal(Marshal.SizeOf(m_hCard));
                pdwActiveProtocol = Marshal.AllocHGlobal(Marshal.SizeOf(m_nProtocol));

                m_nLastError = WinSCardNative._SCardConnect(m_hContext, m_reader, (uint)ShareMode,
                    (uint)PreferredProtocols, phCard, pdwActiveProtocol);
                if (m_nLastError != WinSCardError.NoError)
                {
                    throw new SCardException(m_nLastError);
                }

                m_hCard = Marshal.ReadIntPtr(phCard);
                m_nProtocol = (uint)Marshal.ReadInt32(pdwActiveProtocol);
                // i.e. Status = Connected
                m_connected = true;
            }
            catch
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(phCard);
                Marshal.FreeHGlobal(pdwActiveProtocol);
            }
        }

        /// <summary>
        /// Does nothing when no handle is held, so repeated calls are harmless. On failure the
        /// handle and flag are kept and SCardException is raised.
        /// </summary>
        public void Disconnect(DISCONNECT Disposition)
        {
            if (m_hCard != 0)
            {
                m_nLastError = WinSCardNative._SCardDisconnect(m_hCard, (uint)Disposition);
                if (m_nLastError != WinSCardError.NoError)
                {
                    throw new SCardException(m_nLastError);
                }
                // i.e. Status = Disconnected
                m_connected = false;
                m_hCard = 0;
            }
        }


        /// <summary>
        /// Renegotiates on the existing handle; without one it returns without a call and changes
        /// nothing. Only the protocol and flag are updated, because the handle stays the same.
        /// </summary>
        public void Reconnect(SHARE ShareMode, PROTOCOL PreferredProtocols, DISCONNECT Initialization)
        {
            IntPtr pdwActiveProtocol = IntPtr.Zero;
            try
            {
                if (m_hCard != 0)
                {
                    pdwActiveProtocol = Marshal.AllocHGlobal(Marshal.SizeOf(m_nProtocol));

                    m_nLastError = WinSCardNative._SCardReconnect(m_hCard, (uint)ShareMode,
                        (uint)PreferredProtocols, (uint)Initialization, pdwActiveProtocol);
                    if (m_nLastError != WinSCardError.NoError)
                    {
                        throw new SCardException(m_nLastError);
                    }

                    m_nProtocol = (uint)Marshal.ReadInt32(pdwActiveProtocol);
                    // i.e. Status = Connected
                    m_connected = true;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(pdwActiveProtocol);
            }
        }

        public byte[] GetStatus(out string[] sListReaders, out STATE State, out PROTOCOL Protocol)
        {
            // uint.MaxValue is the PC/SC auto-allocate value, so the native side allocates the
            // reader-name buffer and returns its pointer. The buffer is released below with
            // SCardFreeMemory on the stored context.
            uint pcchReaderLen = uint.MaxValue;
            IntPtr pmszReaderNames = IntPtr.Zero;
            // 33 bytes holds the longest ATR; the actual length comes back in pcbAtrLen.
            byte[] pbAtr = new byte[33];
            uint pcbAtrLen = 33;

            uint pdwState, pdwProtocol;
            m_nLastError = WinSCardNative._SCardStatus(m_hCard,
                out pmszReaderNames, ref pcchReaderLen, out pdwState, out pdwProtocol,
                    pbAtr, out pcbAtrLen);

            if (m_nLastError != WinSCardError.NoError)
            {
                throw new SCardException(m_nLastError);
            }

            State = (STATE)pdwState;
            Protocol = (PROTOCOL)pdwProtocol;

            // get the string array from the native memory
            string readerNames = Marshal.PtrToStringUni(pmszReaderNames, (int)pcchReaderLen - 2);

            WinSCardNative._SCardFreeMemory(m_hContext, pmszReaderNames);

            char[] sep = new char[1];
            sep[0] = Convert.ToChar(0);
            sListReaders = readerNames.Split(sep);
            // Sorted, so the returned order does not depend on how the service lists the names.
            Array.Sort(sListReaders);

            // return byte array
            byte[] bArray = new byte[pcbAtrLen];
            // Only the pcbAtrLen bytes written are returned, so a zero length yields an empty
            // array, which _testConnection treats as no card.
            Array.Copy(pbAtr, bArray, (int)pcbAtrLen);

            return bArray;
        }

        /// <summary>
        /// Uses a fixed 258-byte receive buffer, room for 256 data bytes plus the two status bytes.
        /// cbBufferLen goes in as that capacity and comes back as the reply length, which trims the
        /// returned copy. cbSendLength is passed as given rather than taken from the array.
        /// </summary>
        public byte[] Transmit(byte[] baSendBuffer, uint cbSendLength)
        {
            IntPtr PCI;
            byte[] baRecvBuffer = new byte[258];
            uint cbBufferLen = (uint)baRecvBuffer.Length;
            // The protocol control information follows the protocol stored at connect time: T0 or
            // T1, and raw for anything else.
            if (m_nProtocol == WinSCardNative.SCARD_PROTOCOL_T0)
            {
                PCI = WinSCardNative.SCARD_PCI_T0;
            }
            else if (m_nProtocol == WinSCardNative.SCARD_PROTOCOL_T1)
            {
                PCI = WinSCardNative.SCARD_PCI_T1;
            }
            else
            {
                PCI = WinSCardNative.SCARD_PCI_RAW;
            }

            m_nLastError = WinSCardNative._SCardTransmit(m_hCard,
                PCI, baSendBuffer, cbSendLength, IntPtr.Zero, baRecvBuffer, ref cbBufferLen);

            if (m_nLastError != WinSCardError.NoError)
            {
                throw new SCardException(m_nLastError);
            }

            byte[] bArray = new byte[cbBufferLen];
            Array.Copy(baRecvBuffer, bArray, (int)cbBufferLen);
            return bArray;
        }

        /// <summary>
        /// Works like Transmit, but the caller sets the receive capacity in pcbRecvLength; the
        /// native call overwrites it with the reply length, which trims the result.
        /// </summary>
        public byte[] TransmitEx(byte[] baSendBuffer, uint cbSendLength, uint pcbRecvLength)
        {
            IntPtr PCI;
            byte[] baRecvBuffer = new byte[pcbRecvLength];
            if (m_nProtocol == WinSCardNative.SCARD_PROTOCOL_T0)
            {
                PCI = WinSCardNative.SCARD_PCI_T0;
            }
            else if (m_nProtocol == WinSCardNative.SCARD_PROTOCOL_T1)
            {
                PCI = WinSCardNative.SCARD_PCI_T1;
            }
            else
            {
                PCI = WinSCardNative.SCARD_PCI_RAW;
            }

            m_nLastError = WinSCardNative._SCardTransmit(m_hCard,
                PCI, baSendBuffer, cbSendLength, IntPtr.Zero, baRecvBuffer, ref pcbRecvLength);

            if (m_nLastError != WinSCardError.NoError)
            {
                throw new SCardException(m_nLastError);
            }

            byte[] bArray = new byte[pcbRecvLength];
            Array.Copy(baRecvBuffer, bArray, (int)pcbRecvLength);
            return bArray;
        }

        /// <summary>
        /// An unmanaged output buffer is allocated only when nOutBufferSize is positive, and it is
        /// freed in finally even on failure. Returns null rather than an empty array when the
        /// reader sends nothing back, so callers must check for null.
        /// </summary>
        public byte[] Control(uint dwControlCode, byte[] lpInBuffer, uint nInBufferSize, uint nOutBufferSize)
        {
            uint lpBytesReturned;
            byte[] lpOutBuffer = null;
            IntPtr pOutBuffer = IntPtr.Zero;
            try
            {
                if (nOutBufferSize > 0)
                    pOutBuffer = Marshal.AllocHGlobal((int)nOutBufferSize);

                m_nLastError = WinSCardNative._SCardControl(m_hCard, dwControlCode, lpInBuffer,
                                    nInBufferSize, pOutBuffer, nOutBufferSize, out lpBytesReturned);

                if (m_nLastError != WinSCardError.NoError)
                {
                    throw new SCardException(m_nLastError);
                }

                // a not tx/rx command
                if (lpBytesReturned > 0)
                {
                    lpOutBuffer = new byte[lpBytesReturned];
                    Marshal.Copy(pOutBuffer, lpOutBuffer, 0, (int)lpBytesReturned);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(pOutBuffer);
            }
            return lpOutBuffer;
        }

        /// <summary>
        /// Gains exclusive access to the card through this handle until EndTransaction releases it,
        /// applying the disposition given there.
        /// </summary>
        public void BeginTransaction()
        {
            m_nLastError = WinSCardNative._SCardBeginTransaction(m_hCard);
            if (m_nLastError != WinSCardError.NoError)
            {
                throw new SCardException(m_nLastError);
            }
        }

        public void EndTransaction(DISCONNECT Disposition)
        {
            m_nLastError = WinSCardNative._SCardEndTransaction(m_hCard, (uint)Disposition);
            if (m_nLastError != WinSCardError.NoError)
            {
                throw new SCardException(m_nLastError);
            }
        }

        // property
        public bool Connected
        {
            // True from a successful Connect or Reconnect until a successful Disconnect.
            get { return m_connected; }
        }
    }
}
