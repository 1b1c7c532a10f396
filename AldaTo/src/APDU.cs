namespace AldaTo
{
    /// <summary>
    /// Class for commands to smart cards
    /// </summary>
    public struct APDU
    {
        /// <summary>
        /// The fields follow the ISO 7816 command header order: CLA, INS, P1, P2 and then P3.
        /// </summary>
        public byte bCla;
        public byte bIns;
        public byte bP1;
        public byte bP2;
        /// <summary>
        /// P3 carries the length byte of the command, either the data length sent or the length
        /// expected back.
        /// </summary>
        public byte bP3;
    }
}
