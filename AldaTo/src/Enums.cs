namespace AldaTo
{
    #region Enums for all connections

    /// <summary>
    /// DIsconnect action with card
    /// </summary>
    public enum DISCONNECT
    {
        /// <summary>
        /// The values 0 to 3 are passed to the service as disposition codes, so the members must
        /// keep this order.
        /// </summary>
        Leave, // Leave card as is
        Reset, // Card reset
        Unpower, // Power down the card
        Eject, //Have the card ejected
    }

    /// <summary>
    /// Scope for the smart card manager
    /// </summary>
    public enum SCOPE
    {
        /// <summary> USER_TYPE. We can only have access to this user </summary>
        User,
        /// <summary> TERMINAL_TYPE. Window terminal can access the smart card </summary>
        Terminal,
        /// <summary> SYSTEM_TYPE. System user can access the  smart card </summary>
        System,
    }
										
    /// <summary>
    /// Prefer protocol
    /// </summary>
    public enum PROTOCOL
    {
        /// <summary>
        /// The values are bit flags that the service combines, so T0orT1 is T0 | T1 (1 | 2 = 3).
        /// </summary>
        Undefined = 0, // Protocole not set, or not usable
        /// <summary> T0 </summary>
        T0 = 1, // T=0 Protocol (ISO 7816)
        /// <summary> T1 </summary>
        T1 = 2, // T=1 Protocol (ISO 7816)
        /// <summary> RAW </summary>
        Raw = 0x10000, // Raw Protocol, no protocol set
        /// <summary>
        /// Unchecked so the high bit can be set in an int-based enum. The value is negative as an
        /// int.
        /// </summary>
        Default = unchecked((int)0x80000000), // Use implicit PTS
        /// <summary> T0 or T1 </summary>
        T0orT1 = 3, // T=0 or T=1 can be used
    }

    /// <summary>
    /// Share mode
    /// </summary>
    public enum SHARE
    {
        /// <summary>
        /// Starts at 1 because the service numbers share modes from 1. Shared and Direct follow as
        /// 2 and 3.
        /// </summary>
        Exclusive = 1, // Exclusive mode only
        Shared, // Shared mode only
        Direct, // Raw mode only
    }

    /// <summary>
    /// State of the card in the reader
    /// </summary>
    public enum STATE
    {
        /// <summary>
        /// Members take the values 0 to 6 in order, matching the state numbers the card status call
        /// reports, so they must not be reordered.
        /// </summary>
        SCARD_UNKNOWN, // Unknown state
        SCARD_ABSENT, // No card in the reader
        SCARD_PRESENT, // Card present but not in position for use
        SCARD_SWALLOWED, // Card in position but not powered
        SCARD_POWERED, // Card powered but not reset
        SCARD_NEGOTIABLE, // Card reset and waiting for protocol negotiation
        SCARD_SPECIFIC, // Card reset and a protocol has been set
    }

    /// <summary>
    /// The layout must stay protocol first and then structure length, matching the protocol control
    /// structure the service reads.
    /// </summary>
    public struct SCard_IO_Request
    {
        public uint  m_dwProtocol;
        /// <summary>
        /// The size in bytes of this header plus any protocol data that follows it.
        /// </summary>
        public uint m_cbPciLength;
    }
    #endregion
}
