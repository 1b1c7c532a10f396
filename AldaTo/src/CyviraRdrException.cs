/*
 * Carries a native reader error code in ErrCode; the code-only constructor keeps the base default
 * message, while the other constructor also sets a message.
 */
using System;

namespace AldaTo
{
    public class CyviraRDRException : Exception
    {
        long m_errCode;

        public long ErrCode
        {
            get
            {
                return m_errCode;
            }
        }

        public CyviraRDRException(long errorCode) : base()
        {
            m_errCode = errorCode;
        }

        public CyviraRDRException(string msg, long errorCode)
            : base(msg)
        {
            m_errCode = errorCode;
        }
    }
}
