using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AldaTo
{
    /// <summary>
    /// Class to manager the smart card context
    /// </summary>
    public class SCardManager : ISCardManager
    {
        /// <summary>
        /// Zero means no context is held. ReleaseContext uses this to skip the native call.
        /// </summary>
        private IntPtr m_hContext; // Handle of context
        /// <summary>
        /// Kept as int because the native calls return int. It is widened to long when passed to
        /// SCardException so it matches the constants.
        /// </summary>
        private int m_nLastError; // Last error

        // Constructor Smart card manager
        public SCardManager()
        {

        }

        /// <summary>
        /// Establish the context of smart card
        /// </summary>
        /// <param name="dwScope">Scope of the SCard. SCOPE.User, SCOPE.Terminal or SCOPE.System</param>
        public void EstablishContext(SCOPE dwScope)
        {
            // Starts as zero so the finally block can free it even if the allocation throws.
            // Freeing a zero pointer does nothing.
            IntPtr hContextPtr = IntPtr.Zero;

            // Unmanaged memory of the handle's size receives the new context, which is then copied
            // into m_hContext.
            try
            {
                // Allocate hContext input and output parameter
                hContextPtr = Marshal.AllocHGlobal(Marshal.SizeOf(m_hContext));
                // call smart card
                m_nLastError = WinSCardNative._SCardEstablishContext((uint) dwScope,IntPtr.Zero, IntPtr.Zero, hContextPtr);

                // On failure m_hContext keeps its earlier value and the new handle is not read.
                if(m_nLastError != WinSCardError.NoError)
                {
                    // if is not 0 there is an error
                    throw new SCardException("SCardEstablishContext error: " + m_nLastError, m_nLastError);
                }
                // Read pointer to m_hContext
                m_hContext = Marshal.ReadIntPtr(hContextPtr);
            }catch
            {
                // Rethrows unchanged. The only purpose of the try is the finally that frees the
                // buffer.
                throw;
            }finally
            {
                // Free memory allocated
                Marshal.FreeHGlobal(hContextPtr);
            }
        }

        /// <summary>
        /// Release the context, must do atfer close list readers
        /// </summary>
        public void ReleaseContext()
        {
            // Calling this twice, or before EstablishContext, does nothing because the handle is
            // zero.
            if (m_hContext != 0)
            {
                // if m_hContext is not 0 must be released

                // call release context
                m_nLastError = WinSCardNative._SCardReleaseContext(m_hContext);
                // On failure the handle is not cleared, so the same context can be released again
                // later.
                if (m_nLastError != WinSCardError.NoError)
                {
                    // if error is different of 0 , exit with error
                    throw new SCardException("SCardReleaseContext error: " + m_nLastError,m_nLastError);
                }
                // clear hContext
                m_hContext = 0;
            }
        }

        /// <summary>
        /// List all readers
        /// </summary>
        public string[] ListReaders()
        {
            // Stays null if the second listing call fails. In that case null is returned instead
            // of an exception.
            string[] readerNames = null;

            // variable to store the pcchReaders length
            uint pcchReaders = 0;

            // variable to store the mszReader
            IntPtr mszReaders = IntPtr.Zero;

            // call to get all size of readres stored
            m_nLastError = WinSCardNative._SCardListReaders(m_hContext,IntPtr.Zero,mszReaders,ref pcchReaders);

            // The first call passes a null buffer and only fills pcchReaders with the length
            // needed for the multi-string.
            if (m_nLastError != WinSCardError.NoError)
            {
                // error call
                throw new SCardException("SCardListReaders error: " + m_nLastError,m_nLastError);
            }
            // if no error
            try
            {
                // Allocate global the size of the returned array
                mszReaders = Marshal.AllocHGlobal((int)pcchReaders * 2);

                // call to have the readers
                m_nLastError = WinSCardNative._SCardListReaders(m_hContext, IntPtr.Zero,mszReaders,ref pcchReaders);

                // The data is a list of names, each ended by NUL, with one more NUL at the end.
                // Dropping the last two characters removes both terminators before splitting. For
                // example, "A\0B\0\0" has length 5, reading 3 characters gives "A\0B", and the
                // split gives ["A","B"].
                if (m_nLastError == WinSCardError.NoError)
                {
                    // if no error , make the split and sort array
                    readerNames = Marshal.PtrToStringAnsi(mszReaders,(int)(pcchReaders-2)).Split(Convert.ToChar(0));
                    // Sorted with the default string comparer, so callers get readers in a stable
                    // order rather than the order the service lists them.
                    Array.Sort(readerNames);
                }
            }catch
            {
                throw;
            }finally
            {
                // free the allocate space
                Marshal.FreeHGlobal(mszReaders);
            }

            // return list readers
            return readerNames;
        }

        /// <summary>
        /// Create connection
        /// </summary>
        /// <param name="reader">To create a conecction must specify the reader</param>
        /// <returns></returns>
        public SCardConnection CreateConnection(string reader)
        {
            // The connection gets this manager's context handle, so the context must stay
            // established for as long as the connection is used.
            return new SCardConnection(m_hContext, reader);
        }

        /// <summary>
        /// Cancel all operations that are currently blocked or will be blocked otherwise.
        /// </summary>
        public void Cancel()
        {
            // A GetStatusChange blocked on the same context then returns SCARD_E_CANCELLED, which
            // that method throws as an SCardException.
            m_nLastError = WinSCardNative._SCardCancel(m_hContext);

            if(m_nLastError != WinSCardError.NoError)
            {
                throw new SCardException("SCardCancel error: " + m_nLastError,m_nLastError);
            }
        }

        /// <summary>
        /// Monitor all status change in readers
        /// </summary>
        /// <param name="dwTimeout">Timeout in milliseconds, or INFINITE to wait without limit</param>
        /// <param name="readersState">Status of readers</param>
        /// <returns></returns>
        public long GetStatusChange(int dwTimeout, SCARD_READERSTATE[] readersState)
        {
            // Zero until the allocation succeeds, so the finally block is harmless if Length or
            // SizeOf throws first.
            IntPtr srPtr = IntPtr.Zero;

            try
            {
                // reader length
                uint readersLen = (uint)readersState.Length;

                // struct pointer size
                int structPtrSize = Marshal.SizeOf(readersState[0]);

                // allocate global space
                srPtr = Marshal.AllocHGlobal(readersState.Length*structPtrSize);

                // auxiliary index
                long auxSrPtr = (long)srPtr;

                // introduce struct with reader status
                for (int i = 0; i < readersLen; i++)
                {
                    // fDeleteOld is false because the block comes straight from AllocHGlobal and
                    // holds no earlier structure to free.
                    Marshal.StructureToPtr(readersState[i], (IntPtr)auxSrPtr, false);
                    auxSrPtr += structPtrSize;
                }
                // call to detect reader status change
                m_nLastError = WinSCardNative._SCardGetStatusChange(m_hContext, (uint)dwTimeout, srPtr, readersLen);

                // A timeout is returned as a value, not thrown, so a polling loop can call again.
                // In this case readersState is not updated.
                if(m_nLastError == AldaTo.SCardException.SCARD_E_TIMEOUT)
                {
                    // if timeout return SCARD_E_TIMEOUT
                    return m_nLastError;
                }

                // No readers available is not treated as an error. The states are still copied
                // back and 0 is returned.
                if(m_nLastError != WinSCardError.NoError && m_nLastError != AldaTo.SCardException.SCARD_E_NO_READERS_AVAILABLE)
                {
                    // Check different of 0 or No readers available. Error 
                    throw new AldaTo.SCardException("SCardGetStatusChange error: " + m_nLastError,m_nLastError);
                }

                // read struct memory and write in reader state
                auxSrPtr = (long)srPtr;
                // Copies the service's updated fields back into the caller's array. This is how
                // dwEventState and the ATR reach the caller.
                for (int i = 0; i < readersLen; i++)
                {
                    // Convert pointer in struct and set position of reader state
                    readersState[i] = (SCARD_READERSTATE)Marshal.PtrToStructure((IntPtr)auxSrPtr, typeof(SCARD_READERSTATE));
                    auxSrPtr += structPtrSize;
                }
            }catch
            {
                throw;
            }finally
            {
                // Free memory allocated
                Marshal.FreeHGlobal(srPtr);
            }

            // 0 means either a state change or no readers available. Only a timeout produces a
            // different return value.
            return 0;
        }
    }
}
