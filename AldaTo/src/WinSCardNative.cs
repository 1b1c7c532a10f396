using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AldaTo
{
    /// <summary>
    /// Import functions from all smart library. External c# dosen't support extern stdcall const byte* as char*
    /// </summary>
    public class WinSCardNative
    {
        /// <summary>
        /// Constant for Auto allocate
        /// </summary>
        internal const uint SCARD_AUTOALLOCATE= unchecked((uint)(-1));  // Do not use this one, use Marshal to allocate memory

        /// <summary>
        /// Active protocol T=0, as PROTOCOL.T0
        /// </summary>
        internal const uint SCARD_PROTOCOL_T0 = 1;

        /// <summary>
        /// Active protocol T=1, as PROTOCOL.T1
        /// </summary>
        internal const uint SCARD_PROTOCOL_T1 = 2;

        /// <summary>
        /// Used only to get a module handle, so the exported PCI structures below can be looked up
        /// by name.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto)]
        public static extern IntPtr _LoadLibrary(String lpLibFileName);

        /// <summary>
        /// Set to ANSI because GetProcAddress accepts export names only as narrow strings.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        public static extern IntPtr _GetProcAddress(IntPtr hModule, String lpProcName);

        /// <summary>
        /// List readers connected
        /// </summary>
        /// <param name="hContext">Context of smart card manager</param>
        /// <param name="nNotUsed1">Used to exampe by VS, must be NULL</param>
        /// <param name="mszReaders">Pointer to store all readers connected</param>
        /// <param name="pcchReaders">Length of array of readers</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardListReaders")]
        internal static extern int _SCardListReaders(IntPtr hContext, IntPtr nNotUsed1, IntPtr mszReaders, ref uint pcchReaders);

        /// <summary>
        /// Function to stablish new context of SCard Manager
        /// </summary>
        /// <param name="dwScope">All scope of smart card</param>
        /// <param name="nNotUsed1">Used to exampe by VS, must be NULL</param>
        /// <param name="nNotUsed2">Used to exampe by VS, must be NULL</param>
        /// <param name="phContext">Handle of context</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardEstablishContext")]
        internal static extern int _SCardEstablishContext(uint dwScope, IntPtr nNotUsed1, IntPtr nNotUsed2, IntPtr phContext);

        /// <summary>
        /// Function to release context of SCard Manager
        /// </summary>
        /// <param name="hContext">Context of smart card manager</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardReleaseContext")]
        internal static extern int _SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// Function to cancel all actions on the smart card
        /// </summary>
        /// <param name="hContext">Context of smart card manager</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardCancel")]
        internal static extern int _SCardCancel(IntPtr hContext);

        /// <summary>
        /// Function to free memory from smart card
        /// </summary>
        /// <param name="hContext">All structures and mszReaders memory on the resource manager must be freed using this function</param>
        /// <param name="pvMem">Pointer of memory to free</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardFreeMemory")]
        internal static extern int _SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        /// <summary>
        /// Function to create a connection between the computer and smart card reader
        /// </summary>
        /// <param name="hContext">Context of smart card manager</param>
        /// <param name="szReader">Smart card reader to connect</param>
        /// <param name="dwShareMode">Share mode</param>
        /// <param name="dwPreferredProtocols">Preferred protocol, combinatin of SCARD_PROTOCOL(T0 of T1)</param>
        /// <param name="phCard">Handle to the smart card</param>
        /// <param name="pdwActiveProtocol">Return active protocol</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardConnect", CharSet = CharSet.Auto)]
        internal static extern int _SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, IntPtr phCard, IntPtr pdwActiveProtocol);

        /// <summary>
        /// Function to close connection between application and card
        /// </summary>
        /// <param name="hCard">Handle of card connection</param>
        /// <param name="dwDisposition">Action on the smart card disconnect from get control of the card</param>
        /// <returns></returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardDisconnect")]
        internal static extern int _SCardDisconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// Function to reconnect card
        /// </summary>
        /// <param name="hCard">Handle of card connection</param>
        /// <param name="dwShareMode">Share mode</param>
        /// <param name="dwPreferredProtocols">Preferred protocol, combinatin of SCARD_PROTOCOL(T0 of T1)</param>
        /// <param name="dwInitialization">Action on the smart card when reconnect</param>
        /// <param name="pdwActiveProtocol">Return active protocol</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardReconnect")]
        internal static extern int _SCardReconnect(IntPtr hCard, uint dwShareMode, uint dwPreferredProtocols, uint dwInitialization, IntPtr pdwActiveProtocol);

        /// <summary>
        /// Function to get information about the connection and smart card
        /// </summary>
        /// <param name="hCard">Handle of card connection</param>
        /// <param name="mszReaders">Null-terminated array with the reader</param>
        /// <param name="pcchReaderLen">Reader length</param>
        /// <param name="pdwState">Return a combination of SCARD_STATE</param>
        /// <param name="pdwProtocol">Get the actual transmision protocol</param>
        /// <param name="pbAtr">Return the ATR of card. To ATR less than 32 bytes</param>
        /// <param name="pbcAtrLen">Return ATR length</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardStatus")]
        internal static extern int _SCardStatus(IntPtr hCard, out IntPtr mszReaders, ref uint pcchReaderLen, out uint pdwState,  
            out uint pdwProtocol, byte[] pbAtr, out uint pbcAtrLen);

        /// <summary>
        /// Function to send an APDU to smart card
        /// </summary>
        /// <param name="hCard">Handle of card connection</param>
        /// <param name="pioSendPci">Protocol control information of this we don't use</param>
        /// <param name="pbSendBuffer">Buffer to send to smart card</param>
        /// <param name="cbSendLength">Length of buffer to send to smart card</param>
        /// <param name="pioRecvPci">Protocol control information of this we don't use</param>
        /// <param name="pbRecvBuffer">Buffer to receive from smart card</param>
        /// <param name="pcbRecvLength">Receive buffer length</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardTransmit")]
        internal static extern int _SCardTransmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, uint cbSendLength, IntPtr pioRecvPci, 
            byte[] pbRecvBuffer, ref uint pcbRecvLength);

        /// <summary>
        /// Function to begin a transaction. All calls to smart card must be made by this function so they doen't conflit
        /// </summary>
        /// <param name="hCard">Handle of card connection</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardBeginTransaction")]
        internal static extern int _SCardBeginTransaction(IntPtr hCard);

        /// <summary>
        /// Function to end a transaction
        /// </summary>
        /// <param name="hCard">Handle of card connection</param>
        /// <param name="dwDisposition">Action on the smart card</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardEndTransaction")]
        internal static extern int _SCardEndTransaction(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// Call with the hCard all data from buffer
        /// </summary>
        /// <param name="hCard">Handle of card connection</param>
        /// <param name="dwControlCode">Contorl code</param>
        /// <param name="lpInBuffer">Buffer with the data</param>
        /// <param name="nInBufferSize">InBuffer length</param>
        /// <param name="lpOutBuffer">Buffer with the out data </param>
        /// <param name="nOutBufferSize">OutBuffer length</param>
        /// <param name="lpBytesReturned">The number of bytes returned</param>
        /// <returns>0 successful</returns>
        [DllImport("WinScard.dll", EntryPoint = "SCardControl")]
        internal static extern int _SCardControl(IntPtr hCard, uint dwControlCode,
            byte[] lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned);

        /// <summary>
        /// Check if there is any status change in readers
        /// </summary>
        /// <param name="hContext">Context of smart card manager</param>
        /// <param name="dwTimeout">Timeout in milliseconds, or INFINITE to wait without limit</param>
        /// <param name="rgReaderState">Reader state</param>
        /// <param name="cReaders">Array Size of rgReaderState</param>
        /// <returns>0 successful. SCARD_E_TIMEOUT if timeout is exceeded</returns>
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChange", CharSet=CharSet.Auto)]
        internal static extern int _SCardGetStatusChange(IntPtr hContext, uint dwTimeout, IntPtr rgReaderState, uint cReaders);

        // ************************************************************Variables from winscard.dll ********************************
        // Config the dll to get the variables exported by "dllimport".
        static IntPtr WinSCardDLLHandle = WinSCardNative._LoadLibrary("WINSCARD.DLL");

        /// <summary>
        /// These static fields are set when the type is first used. Each one points at a protocol
        /// control structure exported by WINSCARD.DLL, of the kind SCardTransmit takes as
        /// pioSendPci. A name that is not found gives IntPtr.Zero.
        /// </summary>
        public static IntPtr SCARD_PCI_T0 = WinSCardNative._GetProcAddress(WinSCardDLLHandle, "g_rgSCardT0Pci");
        /// <summary>
        /// Matches PROTOCOL.T1 and is passed when the active protocol is T=1.
        /// </summary>
        public static IntPtr SCARD_PCI_T1 = WinSCardNative._GetProcAddress(WinSCardDLLHandle, "g_rgSCardT1Pci");
        /// <summary>
        /// Matches PROTOCOL.Raw.
        /// </summary>
        public static IntPtr SCARD_PCI_RAW = WinSCardNative._GetProcAddress(WinSCardDLLHandle, "g_rgSCardRawPci");
    }
}
