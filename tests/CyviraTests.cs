/*
 * Exercises CyviraRDRControl's static reader session and CyviraRDRAntennaSelect under readers
 * configured with StandIn.Settings. In the ".cyvira" text, the first line is the firmware version,
 * read back as major 1 and minor 2, and each following line is a serial. The session is shared
 * process-wide: RDR_OpenComm opens it, and most calls throw CyviraRDRException until it is open.
 * Dispose closes it after every test, so each test starts closed.
 */
using System;
using AldaTo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Puts this class in the same xUnit collection as the other classes that call
    /// StandIn.Settings, so xUnit runs them one after another instead of in parallel.
    /// </summary>
    [Collection("Stand-in")]
    public class CyviraTests : IDisposable
    {
        /// <summary>
        /// Serials are listed and accepted only as 32-character strings. "CY0000000001" has 12
        /// characters, so PadRight adds 20 NUL characters.
        /// </summary>
        private static readonly string First = "CY0000000001".PadRight(32, '\0');
        private static readonly string Second = "CY0000000002".PadRight(32, '\0');

        public CyviraTests()
        {
            StandIn.Settings(".cyvira", "1.2\nCY0000000001\nCY0000000002\n", "Reader", "3B00 BACK");
        }

        public void Dispose()
        {
            CyviraRDRControl.RDR_CloseComm();
        }

        [Fact]
        public void ListsAndOpensReaders()
        {
            Assert.Equal(new[] { First, Second }, CyviraRDRControl.RDR_ListReaders());
            CyviraRDRControl.RDR_OpenComm(Second);
            Assert.Equal(Second, CyviraRDRControl.RDR_GetSerialNumber());
            // Without a serial, OpenComm opens the first listed reader.
            CyviraRDRControl.RDR_OpenComm();
            Assert.Equal(First, CyviraRDRControl.RDR_GetSerialNumber());

            // An unpadded serial throws FormatException. A padded but unknown one throws
            // CyviraRDRException with an error code other than NoError.
            Assert.Throws<FormatException>(() => CyviraRDRControl.RDR_OpenComm("CY0000000003"));
            CyviraRDRException unknown = Assert.Throws<CyviraRDRException>(
                () => CyviraRDRControl.RDR_OpenComm("CY0000000003".PadRight(32, '\0')));
            Assert.NotEqual(CyviraRDR_Error.NoError, unknown.ErrCode);

            // With empty settings, no serial is listed, and opening without a serial fails.
            StandIn.Settings();
            Assert.Empty(CyviraRDRControl.RDR_ListReaders());
            Assert.Throws<CyviraRDRException>(() => CyviraRDRControl.RDR_OpenComm());
        }

        [Fact]
        public void ReadsIdentityOnlyWhileOpen()
        {
            byte major = 0, minor = 0;
            Assert.Throws<CyviraRDRException>(() => CyviraRDRControl.RDR_GetSerialNumber());
            Assert.Throws<CyviraRDRException>(() => CyviraRDRControl.RDR_SetContactNegotiationSpeed(0x96));
            CyviraRDRControl.RDR_OpenComm();
            CyviraRDRControl.RDR_GetFirmwareVersion(ref major, ref minor);
            Assert.Equal(1, major);
            Assert.Equal(2, minor);
            CyviraRDRControl.RDR_SetContactNegotiationSpeed(0x96);
            CyviraRDRControl.RDR_CloseComm();
            Assert.Throws<CyviraRDRException>(() => CyviraRDRControl.RDR_GetFirmwareVersion(ref major, ref minor));
        }

        [Fact]
        public void SwitchesAntennaAndPollingThatDecideWhetherPcscReachesCard()
        {
            SCardManager manager = new SCardManager();
            manager.EstablishContext(SCOPE.User);
            try
            {
                CyviraRDRControl.RDR_OpenComm();
                CyviraRDRControl.RDR_SetRF(true);
                // Only the expected length of each reply is compared. A known command comes back
                // echoed with 9000 appended, while the two unknown bytes come back with 6D00.
                byte[] reply = CyviraRDRControl.RDR_SendCommand(111, 0, new byte[] { 0xFF, 0x00, 0x00, 0x00, 0x03, 0x13, 0x15, 0x01 });
                Assert.Equal("FF000000031315019000", Convert.ToHexString(reply, 0, 10));
                reply = CyviraRDRControl.RDR_SendCommand(111, 0, new byte[] { 0x12, 0x34 });
                Assert.Equal("12346D00", Convert.ToHexString(reply, 0, 4));

                // While polling is stopped, a PC/SC connect to "Reader" fails even though a card
                // is configured. After StartPolling the same connect succeeds.
                CyviraRDRControl.RDR_StopPolling();
                Assert.Throws<SCardException>(() => manager.CreateConnection("Reader").Connect(SHARE.Shared, PROTOCOL.T0orT1));
                CyviraRDRControl.RDR_StartPolling();
                manager.CreateConnection("Reader").Connect(SHARE.Shared, PROTOCOL.T0orT1);
            }
            finally
            {
                manager.ReleaseContext();
            }
        }

        [Fact]
        public void WritesAndReadsRFParams()
        {
            byte[] staticParams = new byte[128];
            byte[] dynamicParams = new byte[128];
            staticParams[0] = 0x11;
            dynamicParams[127] = 0x22;
            CyviraRDRControl.RDR_OpenComm();
            CyviraRDRControl.RDR_SetStaticRFParams(staticParams);
            CyviraRDRControl.RDR_SetDynamicRFParams(dynamicParams);
            Assert.Equal(staticParams, CyviraRDRControl.RDR_GetStaticRFParams());
            Assert.Equal(dynamicParams, CyviraRDRControl.RDR_GetDynamicRFParams());
            // Both parameter blocks are 128 bytes, and a 127-byte block is refused.
            Assert.Throws<CyviraRDRException>(() => CyviraRDRControl.RDR_SetDynamicRFParams(new byte[127]));
        }

        [Theory]
        [InlineData("3B00 BACK", CyviraRDRAntennaSelect.ANTENNA.BACK, 0x0A)]
        [InlineData("3B00 FRONT", CyviraRDRAntennaSelect.ANTENNA.FRONT, 0x3f)]
        [InlineData("", CyviraRDRAntennaSelect.ANTENNA.NONE, 0x3f)]
        public void SelectsAntennaThatReachesCard(string card, CyviraRDRAntennaSelect.ANTENNA expected, byte firstParam)
        {
            StandIn.Settings(".cyvira", "1.2\nCY0000000001\n", "Reader", card);
            SCardManager manager = new SCardManager();
            manager.EstablishContext(SCOPE.User);
            try
            {
                Assert.Equal(expected, new CyviraRDRAntennaSelect(manager).select(First, "Reader"));
            }
            finally
            {
                manager.ReleaseContext();
            }

            // select leaves the session closed when it returns, yet the parameters it wrote can
            // still be read after reopening.
            Assert.Throws<CyviraRDRException>(() => CyviraRDRControl.RDR_GetDynamicRFParams());
            CyviraRDRControl.RDR_OpenComm();
            byte[] rfParams = CyviraRDRControl.RDR_GetDynamicRFParams();
            // The range 3..6 covers bytes 3, 4 and 5.
            Assert.Equal(new byte[] { firstParam, 0x88, 0x73 }, rfParams[3..6]);
        }
    }
}
