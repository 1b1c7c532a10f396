/*
 * Gives managed code access to the reader's native control library. Private extern declarations
 * bind each entry point of CyviraRdrControl.dll, and public static wrappers size the buffers, call
 * the native function and check its status code. Callers such as CyviraRDRAntennaSelect open the
 * reader with RDR_OpenComm, make polling, RF and parameter calls, and finish with RDR_CloseComm.
 * Serial numbers travel as fixed-width ASCII blocks of MAX_SERIAL_NUMBER bytes, and RF parameter
 * blocks are 128 bytes in both directions. The class keeps no state of its own.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace AldaTo
{
    /// <summary>
    /// Static wrappers over the reader's native control library. Every nonzero native result is
    /// raised as a CyviraRDRException, except in RDR_CloseComm.
    /// </summary>
    public class CyviraRDRControl
    {
        /// <summary>
        /// Capacity of the reply buffer that RDR_SendCommand allocates and reports to the native
        /// call.
        /// </summary>
        internal const int MAX_CCID_DATA_SIZE = 254;

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_OpenComm")]
        internal static extern int _RDR_OpenComm();
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_CloseComm")]
        internal static extern int _RDR_CloseComm();
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SendCommand")]
        internal static extern int _RDR_SendCommand(byte byMessageType, byte bySlot,
                byte[] lpInputBuffer, uint nInBufferSize,
                byte[] lpOutputBuffer, ref uint lpBytesReturned);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetFirmwareVersion")]
        internal static extern int _RDR_GetFirmwareVersion(ref byte byMajor, ref byte byMinor);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetSerialNumber")]
        internal static extern int _RDR_GetSerialNumber(byte[] lpSerialNumber);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetRF")]
        internal static extern int _RDR_SetRF(bool bActive);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_StopPolling")]
        internal static extern int _RDR_StopPolling();
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_StartPolling")]
        internal static extern int _RDR_StartPolling();
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetStaticRFParams")]
        internal static extern int _RDR_GetStaticRFParams(
                byte[] lpRFParams,
                ref uint dwRFParamsSize);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetStaticRFParams")]
        internal static extern int _RDR_SetStaticRFParams(
                byte[] lpNewRFParams,
                uint dwNewRFParamsSize);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetDynamicRFParams")]
        internal static extern int _RDR_GetDynamicRFParams(
                byte[] lpRFParams,
                ref uint dwRFParamsSize);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetDynamicRFParams")]
        internal static extern int _RDR_SetDynamicRFParams(
                byte[] lpNewRFParams,
                uint dwNewRFParamsSize);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_ReadCTLRegister")]
        internal static extern int _RDR_ReadCTLRegister(
                byte byAddress,
                ref byte pbyValue);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_WriteCTLRegister")]
        internal static extern int _RDR_WriteCTLRegister(
                byte byAddress,
                byte byValue);
        /// <summary>
        /// SizeConst gives the marshaller a list size of MAX_DEVICES slots of MAX_SERIAL_NUMBER
        /// bytes each, matching the buffer RDR_ListReaders allocates.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_ListReaders")]
        internal static extern int _RDR_ListReaders(
                [MarshalAs(UnmanagedType.LPArray, SizeConst = CyviraRDR_Constant.MAX_SERIAL_NUMBER * CyviraRDR_Constant.MAX_DEVICES)]
                byte[] lpSNList,
                ref uint lpSNListSize);
        /// <summary>
        /// The serial number goes across as a raw byte array; the wrapper checks that it is exactly
        /// MAX_SERIAL_NUMBER bytes long.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_OpenCommEx")]
        internal static extern int _RDR_OpenCommEx(
                [MarshalAs(UnmanagedType.LPArray, SizeConst = CyviraRDR_Constant.MAX_SERIAL_NUMBER)]
                byte[] lpSN);
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetContactNegotiationSpeed")]
        internal static extern int _RDR_SetContactNegotiationSpeed(
                byte byFD);

        /// <summary>
        /// Opens communication without naming a reader; the overload taking a serial number opens
        /// one reader through RDR_OpenCommEx.
        /// </summary>
        public static void RDR_OpenComm()
        {
            int res = _RDR_OpenComm();
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }

        /// <summary>
        /// Since a native failure cannot make it throw, it fits in a finally block after other
        /// reader calls.
        /// </summary>
        public static void RDR_CloseComm()
        {
            _RDR_CloseComm();
        }

        /// <summary>
        /// Sends lpInputBuffer with the given message type and slot and returns the whole 254-byte
        /// output buffer. The native call fills nBytesReturned, but the result is not trimmed to
        /// it, so callers locate the reply by offset; bytes the native side did not write stay
        /// zero. A null lpInputBuffer throws NullReferenceException at .Length before any native
        /// call.
        /// </summary>
        public static byte[] RDR_SendCommand(byte byMessageType, byte bySlot,
                byte[] lpInputBuffer)
        {
            byte[] lpOutputBuffer = new byte[MAX_CCID_DATA_SIZE];
            uint nBytesReturned = MAX_CCID_DATA_SIZE;

            int res = _RDR_SendCommand(byMessageType, bySlot,
                lpInputBuffer, (uint)lpInputBuffer.Length,
                lpOutputBuffer, ref nBytesReturned);

            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);

            return lpOutputBuffer;
        }

        public static void RDR_GetFirmwareVersion(ref byte byMajor, ref byte byMinor)
        {
            int res = _RDR_GetFirmwareVersion(ref byMajor, ref byMinor);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }

        /// <summary>
        /// Decodes all MAX_SERIAL_NUMBER bytes, so trailing padding such as NUL characters stays in
        /// the string; RDR_OpenComm(string) needs that same fixed width back.
        /// </summary>
        public static string RDR_GetSerialNumber()
        {
            byte[] lpSerialNumber = new byte[CyviraRDR_Constant.MAX_SERIAL_NUMBER];

            int res = _RDR_GetSerialNumber(lpSerialNumber);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);

            return Encoding.ASCII.GetString(lpSerialNumber, 0, CyviraRDR_Constant.MAX_SERIAL_NUMBER);
        }

        public static void RDR_SetRF(bool bActive)
        {
            int res = _RDR_SetRF(bActive);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }

        public static void RDR_StopPolling()
        {
            int res = _RDR_StopPolling();
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }


        public static void RDR_StartPolling()
        {
            int res = _RDR_StartPolling();
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }

        /// <summary>
        /// The size goes in as the buffer capacity and comes back as the count written. Any count
        /// other than 128 is rejected with SCARD_F_UNKNOWN_ERROR as the error code.
        /// </summary>
        public static byte[] RDR_GetStaticRFParams()
        {
            byte[] lpRFParams = new byte[128];
            uint dwRFParamsSize = (uint)lpRFParams.Length;

            int res = _RDR_GetStaticRFParams(lpRFParams, ref dwRFParamsSize);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);

            if (dwRFParamsSize != 128)
                throw new CyviraRDRException("Unexpected byte array size!", 
                        SCardException.SCARD_F_UNKNOWN_ERROR);

            return lpRFParams;
        }

        /// <summary>
        /// Sends the array with its own length; this side does no size check.
        /// </summary>
        public static void RDR_SetStaticRFParams(byte[] RFParams)
        {
            int res = _RDR_SetStaticRFParams(RFParams, (uint)RFParams.Length);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }

        /// <summary>
        /// Returns exactly 128 bytes or throws. The length checks in CyviraRDRAntennaSelect can
        /// only fail if this rule changes.
        /// </summary>
        public static byte[] RDR_GetDynamicRFParams()
        {
            byte[] lpRFParams = new byte[128];
            uint dwRFParamsSize = (uint)lpRFParams.Length;

            // dwRFParamsSize goes in as the capacity 128 and comes back as the number of bytes
            // written.
            int res = _RDR_GetDynamicRFParams(lpRFParams, ref dwRFParamsSize);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);

            if (dwRFParamsSize != 128)
                throw new CyviraRDRException("Unexpected byte array size!", 
                        SCardException.SCARD_F_UNKNOWN_ERROR);

            return lpRFParams;
        }

        /// <summary>
        /// Writes the array back with its own length; CyviraRDRAntennaSelect passes only its cache,
        /// which it keeps at 128 bytes.
        /// </summary>
        public static void RDR_SetDynamicRFParams(byte[] RFParams)
        {
            int res = _RDR_SetDynamicRFParams(RFParams, (uint)RFParams.Length);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }

        /// <summary>
        /// findCount goes in as the capacity MAX_DEVICES and comes back as the number of serial
        /// numbers found. Each entry is decoded from its fixed-width slot; with findCount 2, the
        /// strings start at offsets 0 and MAX_SERIAL_NUMBER. With no readers the result is an empty
        /// array. Each string keeps the full slot width, so it can go straight to
        /// RDR_OpenComm(string).
        /// </summary>
        public static string[] RDR_ListReaders()
        {
            uint findCount = CyviraRDR_Constant.MAX_DEVICES;
            byte[] lpSNList = new byte[CyviraRDR_Constant.MAX_SERIAL_NUMBER * CyviraRDR_Constant.MAX_DEVICES];

            int res = _RDR_ListReaders(lpSNList, ref findCount);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);

            // shrink 32 * 5 to 32 * find count
            string[] snList = new string[findCount];

            for (int i = 0; i < findCount; i++)
                snList[i] = Encoding.ASCII.GetString(lpSNList,
                    (i * CyviraRDR_Constant.MAX_SERIAL_NUMBER),
                    CyviraRDR_Constant.MAX_SERIAL_NUMBER);

            return snList;
        }

        /// <summary>
        /// Encoding.ASCII turns each character into one byte, with non-ASCII characters becoming
        /// '?', so the length check counts characters. A trimmed or padded serial of the wrong
        /// length fails with FormatException before any native call, and a null strSN throws
        /// ArgumentNullException from GetBytes.
        /// </summary>
        public static void RDR_OpenComm(string strSN)
        {
            byte[] abySN = Encoding.ASCII.GetBytes(strSN);
            if (abySN == null || abySN.Length != CyviraRDR_Constant.MAX_SERIAL_NUMBER)
            {
                throw new FormatException("The format of the serial number is incorrect.");
            }

            int res = _RDR_OpenCommEx(abySN);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }

        /// <summary>
        /// Passes byFD unchanged to the native call.
        /// </summary>
        public static void RDR_SetContactNegotiationSpeed(byte byFD)
        {
            int res = _RDR_SetContactNegotiationSpeed(byFD);
            if (res != CyviraRDR_Error.NoError)
                throw new CyviraRDRException(res);
        }
    }
}
