using System;
using System.Collections.Generic;

namespace AldaTo
{
    /// <summary>
    /// Interface to work with Smart card
    /// </summary>
    public interface ISCardManager
    {
        /// <summary>
        /// Use this function to establish the resource manager context
        /// </summary>
        /// <param name="Scope">Scope</param>
        void EstablishContext(SCOPE Scope);

        /// <summary>
        /// Release the resource manager context
        /// </summary>
        void ReleaseContext();

        /// <summary>
        /// Retrieve the list of readers
        /// </summary>
        /// <returns>List of readers</returns>
        string[] ListReaders();

        /// <summary>
        /// Create a new connection to a smart card reader
        /// </summary>
        /// <param name="reader">Smart Card reader name</param>
        /// <returns>Connection</returns>
        SCardConnection CreateConnection(string reader);

        /// <summary>
        /// Cancel all actions on the smart card
        /// </summary>
        void Cancel();

        /// <summary>
        /// Change in the status of the reader(removed, inserted, locked, ...)
        /// </summary>
        /// <param name="dwTimeout">Number of milliseconds until Timeout, or INFINITE to wait without limit</param>
        /// <param name="rgReaderStates">Array of struct with the status.This function returns when a change in any of the conditions.</param>
        /// <returns></returns>
        long GetStatusChange(int dwTimeout, SCARD_READERSTATE[] rgReaderStates);
    }
}
