using System.Runtime.InteropServices;

namespace AldaTo
{
	/// <summary>
	/// SCard Reader status
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	public struct SCARD_READERSTATE
	{
		/// <summary>
		/// Name of the card reader from Reader Manager
		///</summary>
		[MarshalAs(UnmanagedType.LPTStr)]
		public string	szReader;

		/// <summary>
		/// To send data to protocol
		///</summary>
		public System.IntPtr pvUserData;

		/// <summary>
		/// Current status of the card reader, Current State is SCARD_STATE
		/// </summary>
        public uint dwCurrentState;

        /// <summary>
        /// New status of the card reader, updated by the Smart Card Reader
        /// </summary>
        public uint dwEventState;

        /// <summary>
        /// ATR of inserted card, Length of the ATR
        /// </summary>
        public uint cbAtr;

        /// <summary>
        /// ATR of the card
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;
	}
    /// <summary>
    /// Flag values for dwCurrentState and dwEventState in SCARD_READERSTATE. They are combined with
    /// bitwise or.
    /// </summary>
    public enum SCARD_STATE : int
    {
        /// <summary>
        /// With zero as the current state, GetStatusChange returns at once with the present state,
        /// which gives a starting value for later waits.
        /// </summary>
        SCARD_STATE_UNAWARE = 0X0000, // App wants status
        /// <summary>
        /// A reader marked with this flag is skipped by the wait and does not cause it to return.
        /// </summary>
        SCARD_STATE_IGNORE = 0x0001, // Ignore reader
        /// <summary>
        /// Set by the service only in dwEventState. The caller copies dwEventState into
        /// dwCurrentState before waiting again, otherwise the call keeps returning at once.
        /// </summary>
        SCARD_STATE_CHANGED = 0x0002, // State has changed
        SCARD_STATE_UNKNOWN = 0x0004, // Reader unknown
        SCARD_STATE_UNAVAILABLE =	0x0008, // The reader is unavailable.
        /// <summary>
        /// EMPTY and PRESENT are mutually exclusive in a reported state.
        /// </summary>
        SCARD_STATE_EMPTY	= 0x0010,// There is no card in the reader.
        SCARD_STATE_PRESENT	= 0x0020,// There is a card in the reader. 
        SCARD_STATE_ATRMATCH = 0x0040,// The ATR of the card in the reader matches a target card.
        SCARD_STATE_EXCLUSIVE =	0x0080,// The card in the reader is locked.
        SCARD_STATE_INUSE =	0x0100,// The card in the reader is being accessed
        SCARD_STATE_MUTE =	0x0200, // The card in the reader is unresponsive.
        SCARD_STATE_UNPOWERED =	0x0400, // Unpowered card in the reader.
    }

}
